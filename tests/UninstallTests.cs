/*
 * Runs the uninstaller in child mono processes through Served.Mono and checks its exit code, the
 * install folder and the registry entry; Exit bounds each wait at 30 seconds.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class UninstallTests
{
    private static bool Registered()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Integration.UninstallKey)) return key != null;
    }

    private static int Exit(Process p)
    {
        Assert.True(p.WaitForExit(30000));
        return p.ExitCode;
    }

    [Fact]
    public void SilentUninstallRemovesEverythingAndItsTempCopy()
    {
        using (Served s = new Served())
        {
            s.Install();
            Assert.Equal(0, Exit(s.Mono(Path.Combine(s.Dir, "Uninstall.exe"), "/uninstall /silent")));
            string tmp = Path.Combine(s.Root, "tmp");
            // Removal finishes after the process exits, so the test polls until the folder, the
            // entry and any .exe left in TMPDIR (Root/tmp) are gone.
            Assert.True(Served.Within(30, () => !Directory.Exists(s.Dir) && !Registered() && Directory.GetFiles(tmp, "*.exe").Length == 0));
        }
    }

    [Fact]
    public void NoRegistryKeepsTheEntry()
    {
        using (Served s = new Served())
        {
            s.Install();
            Assert.Equal(0, Exit(s.Mono(Path.Combine(s.Dir, "Uninstall.exe"), "/uninstall /silent /noregistry")));
            Assert.True(Served.Within(30, () => !Directory.Exists(s.Dir)));
            Assert.True(Registered());
        }
    }

    [Fact]
    public void ExitCodesForNoGameAndGameRunning()
    {
        using (Served s = new Served())
        {
            Directory.CreateDirectory(s.Dir);
            string setup = Path.Combine(Served.Bin, "Setup.exe");
            // An existing but empty folder gives exit code 2.
            Assert.Equal(2, Exit(s.Mono(setup, "/uninstall /silent \"/dir=" + s.Dir + "\"")));

            s.Install();
            s.FakeGame();
            // true exits at once, so /wait names a process that has already ended. The run then
            // finds the fake game and gives 3, leaving the files and the entry in place.
            Process ended = Process.Start("true");
            ended.WaitForExit();
            Assert.Equal(3, Exit(s.Mono(setup, "/uninstall /silent /wait=" + ended.Id + " \"/dir=" + s.Dir + "\"")));
            Assert.True(File.Exists(Path.Combine(s.Dir, Config.Exe)));
            Assert.True(Registered());
        }
    }
}
