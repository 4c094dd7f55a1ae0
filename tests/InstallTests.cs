/*
 * Tests Release.Fetch and Installer against a fresh Served for each test: a temporary release
 * folder, a stub server on a free loopback port and its key in Config.Keys, all undone by Dispose.
 * Failures are checked through SetupException.UserText against I18n texts, so each check is on the
 * message the user would see.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

public class InstallTests
{
    private static string Bad { get { return I18n.T("ui.installer.error.bad"); } }

    [Fact]
    public void FetchBringsBackTheServedRelease()
    {
        using (Served s = new Served())
        {
            Manifest m = Release.Fetch(s.Options.Base, s.Options.Channel);
            Assert.Equal("1.0.0", m.Version);
            // TotalSize is the sum of the listed file sizes: the game exe plus 13 bytes for "mapa
            // do mundo", whose ASCII characters take one byte each.
            Assert.Equal(new FileInfo(Path.Combine(s.Files, Config.Exe)).Length + "mapa do mundo".Length, m.TotalSize);
        }
    }

    [Fact]
    public void FetchRefusesTamperedOrUnknownManifestsAndPassesNetworkFailures()
    {
        using (Served s = new Served())
        {
            string body = new WebClient().DownloadString(s.Options.Base + "/windows/manifest.json");
            Dictionary<string, string> signed = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(body);
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(signed["payload"]));
            string folder = Path.Combine(s.Root, "file", "windows");
            Directory.CreateDirectory(folder);

            // Keeps the envelope and its signature but swaps in a payload whose version is
            // changed. It is served from a file: URI laid out as {base}/{channel}/manifest.json,
            // so the signature no longer matches the payload bytes.
            File.WriteAllText(Path.Combine(folder, "manifest.json"), body.Replace(signed["payload"],
                Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("1.0.0", "6.6.6")))));
            Assert.Equal(Bad, Assert.Throws<SetupException>(() => Release.Fetch(new Uri(Path.Combine(s.Root, "file")).AbsoluteUri, "windows")).UserText);

            // Once the stub key id is gone from Config.Keys, the untouched manifest must be
            // refused too.
            Config.Keys.Remove("stub");
            Assert.Equal(Bad, Assert.Throws<SetupException>(() => Release.Fetch(s.Options.Base, "windows")).UserText);

            // Nothing is expected to listen on loopback port 9, and the failed connection must
            // come out as some other exception, not as the bad-release error.
            Exception e = Record.Exception(() => Release.Fetch("http://127.0.0.1:9", "windows"));
            Assert.NotNull(e);
            Assert.IsNotType<SetupException>(e);
        }
    }

    [Fact]
    public void SafePathTakesOnlyRelativeSlashPaths()
    {
        Assert.True(Release.SafePath("data/mapa.txt"));
        // These are refused in turn: empty, rooted, an empty segment, a dot segment, a climb out
        // of the folder, a drive-relative path and a backslash.
        foreach (string p in new[] { "", "/etc/passwd", "data//x", "./x", "data/../../x", "C:x", "data\\x" })
            Assert.False(Release.SafePath(p), p);
    }

    [Fact]
    public void InstallPutsFilesListUninstallerAndRegistryInPlace()
    {
        using (Served s = new Served())
        {
            Manifest m = Release.Fetch(s.Options.Base, s.Options.Channel);
            long last = 0;
            Installer job = new Installer(s.Options, m, s.Dir, true);
            // Records the last done count and requires every call to report the manifest's total,
            // so the final call must reach TotalSize.
            job.Progress = delegate(long done, long total) { last = done; Assert.Equal(m.TotalSize, total); };
            job.Run();

            Assert.Equal(m.TotalSize, last);
            Assert.Equal(File.ReadAllBytes(Path.Combine(s.Files, Config.Exe)), File.ReadAllBytes(Path.Combine(s.Dir, Config.Exe)));
            Assert.Equal("mapa do mundo", File.ReadAllText(Path.Combine(s.Dir, "data", "mapa.txt")));
            // The keys are compared as a sequence, so the installed list must also keep this
            // order.
            Assert.Equal(new[] { Config.Exe, "data/mapa.txt" }, Installer.ReadInstalled(s.Dir).Keys);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Served.Bin, "Setup.exe")), File.ReadAllBytes(Path.Combine(s.Dir, "Uninstall.exe")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Integration.UninstallKey))
            {
                Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
                Assert.Equal(s.Dir, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(s.Dir, "Uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
            }
            Assert.Equal(s.Dir, Installer.DefaultDir());
        }
    }

    [Fact]
    public void CancelStopsAndAnotherRunGoesOnWithoutRefetching()
    {
        using (Served s = new Served())
        {
            Manifest m = Release.Fetch(s.Options.Base, s.Options.Channel);
            Installer job = new Installer(s.Options, m, s.Dir, false);
            // Sets Cancel once progress passes the first file's size, so the second file is never
            // finished.
            job.Progress = delegate(long done, long total) { if (done > m.Files[0].Size) job.Cancel = true; };
            Assert.Throws<OperationCanceledException>(() => job.Run());
            Assert.True(File.Exists(Path.Combine(s.Dir, Config.Exe)));
            Assert.False(File.Exists(Path.Combine(s.Dir, "data", "mapa.txt")));

            // The server no longer has the file that is already in place.
            File.Delete(Path.Combine(s.Files, Config.Exe));
            // Reuses the same manifest, and this run succeeds only if the exe already in place is
            // kept rather than downloaded again.
            new Installer(s.Options, m, s.Dir, false).Run();
            Assert.Equal("mapa do mundo", File.ReadAllText(Path.Combine(s.Dir, "data", "mapa.txt")));
        }
    }

    [Fact]
    public void InstallErrorsNameTheirCause()
    {
        using (Served s = new Served())
        {
            Manifest m = Release.Fetch(s.Options.Base, s.Options.Channel);
            // The new text has the same length as the served one, so the size still matches but
            // the SHA-256 does not.
            File.WriteAllText(Path.Combine(s.Files, "data", "mapa.txt"), "mapa do MUNDO");
            Assert.Equal(Bad, Assert.Throws<SetupException>(() => new Installer(s.Options, m, s.Dir, false).Run()).UserText);

            string file = Path.Combine(s.Root, "arquivo");
            File.WriteAllText(file, "");
            // A plain file stands where a parent folder is needed, so the install folder can't be
            // made.
            Assert.Equal(I18n.T("ui.installer.error.folder"),
                Assert.Throws<SetupException>(() => new Installer(s.Options, m, Path.Combine(file, "jogo"), false).Run()).UserText);

            s.FakeGame();
            Assert.Equal(I18n.T("ui.installer.error.running"),
                Assert.Throws<SetupException>(() => new Installer(s.Options, m, s.Dir, false).Run()).UserText);
        }
    }

    [Fact]
    public void LaunchStartsTheInstalledGame()
    {
        using (Served s = new Served())
        {
            s.Install();
            Installer.Launch(s.Dir);
            string log = Path.Combine(s.Dir, "game.log");
            Assert.True(Served.Within(30, () => File.Exists(log) && File.ReadAllText(log).Trim().Length > 0));
            s.Keep(System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(log).Trim())));
        }
    }
}
