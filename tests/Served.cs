using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Registry, Config.Keys and the processes named "Idle Online" are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A release folder of its own (the game stand-in and a file in a subfolder) served by the
/// download-server stand-in, whose key the test trusts; the install folder lies beside it.
/// </summary>
sealed class Served : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Stubs = FindStubs();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    public readonly string Files;
    public readonly string Dir;
    public readonly Options Options;
    private readonly StubServer server;
    private readonly List<Process> started = new List<Process>();

    public Served()
    {
        Files = Path.Combine(Root, "release", "windows", "1.0.0");
        Directory.CreateDirectory(Path.Combine(Files, "data"));
        File.Copy(Path.Combine(Bin, Config.Exe), Path.Combine(Files, Config.Exe));
        File.WriteAllText(Path.Combine(Files, "data", "mapa.txt"), "mapa do mundo");
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new StubServer(Path.Combine(Root, "release"), port);
        Config.Keys["stub"] = server.PublicKey;
        Options = new Options(new[] { "/base=http://127.0.0.1:" + port });
        Dir = Installer.WithProductFolder(Path.Combine(Root, "games"));
    }

    public Manifest Install()
    {
        Manifest m = Release.Fetch(Options.Base, Options.Channel);
        new Installer(Options, m, Dir, false).Run();
        return m;
    }

    /// <summary>
    /// A native process named "Idle Online" run from the install folder (a copy of sleep), as the
    /// game would be seen.
    /// </summary>
    public Process FakeGame()
    {
        Directory.CreateDirectory(Dir);
        string exe = Path.Combine(Dir, "Idle Online");
        File.Copy("/bin/sleep", exe, true);
        return Keep(Process.Start(exe, "60"));
    }

    /// <summary>
    /// Runs a managed exe under mono with the stand-ins on PATH, MONO_IOMAP=all, and TMPDIR in
    /// Root/tmp.
    /// </summary>
    public Process Mono(string exe, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Root, "tmp")).FullName;
        return Keep(Process.Start(psi));
    }

    public Process Keep(Process p)
    {
        started.Add(p);
        return p;
    }

    public static bool Within(int seconds, Func<bool> done)
    {
        for (int i = 0; i < seconds * 10; i++)
        {
            if (done()) return true;
            Thread.Sleep(100);
        }
        return done();
    }

    public void Dispose()
    {
        foreach (Process p in started)
            try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
        server.Dispose();
        Config.Keys.Remove("stub");
        Integration.Unregister();
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }

    private static string FindStubs()
    {
        for (DirectoryInfo d = new DirectoryInfo(Bin); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "cmd.exe"))) return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/");
    }
}
