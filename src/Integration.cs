/*
 * Manages the per-user Windows integration of the installed game and removes it again. Register
 * writes an Add/Remove Programs entry under HKCU, and CreateShortcuts adds Start menu and optional
 * desktop links. Uninstaller.Run works in two phases. The first run asks for confirmation, copies
 * its own exe to %TEMP%, relaunches that copy with /dir and /wait=pid, and exits. The copy waits
 * for that pid, removes shortcuts, the registry entry and the listed files, then has cmd delete
 * the copy after a short delay. SelfTest checks an Ed25519 signature given as one colon-separated
 * argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

static class Integration
{
	/// <summary>
	/// The key is under HKCU, so it is per-user and needs no elevation; Unregister deletes this
	/// same path.
	/// </summary>
	public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Config.RegKey;

	public static void Register(string dir, Manifest m)
	{
		string uninstallExe = Path.Combine(dir, "Uninstall.exe");
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
		{
			key.SetValue("DisplayName", Config.ProductName);
			// Icon index 0 of Uninstall.exe; CreateShortcuts uses the same icon reference.
			key.SetValue("DisplayIcon", uninstallExe + ",0");
			key.SetValue("DisplayVersion", m.Version);
			key.SetValue("Publisher", I18n.T("ui.installer.publisher"));
			key.SetValue("InstallLocation", dir);
			key.SetValue("UninstallString", "\"" + uninstallExe + "\" /uninstall");
			key.SetValue("QuietUninstallString", "\"" + uninstallExe + "\" /uninstall /silent");
			key.SetValue("URLInfoAbout", "https://game-studio.example");
			// NoModify and NoRepair set to DWORD 1 leave Windows showing only an uninstall action.
			key.SetValue("NoModify", 1, RegistryValueKind.DWord);
			key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
			//EstimatedSize vai em KB; satura em int32.MaxValue pra não estourar quando o total da build passa de ~2 TB
			key.SetValue("EstimatedSize", (int) Math.Min(int.MaxValue, m.TotalSize / 1024), RegistryValueKind.DWord);
		}
	}

	public static void Unregister()
	{
		// With false as the second argument, a missing key throws nothing; any other failure is
		// only logged.
		try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); }
		catch (Exception e) { Log.Write("registro: " + e.Message); }
	}

	/// <summary>
	/// Index 0 is the Start menu Programs link and 1 the desktop link; CreateShortcuts relies on
	/// this order, and RemoveShortcuts tries both even when no desktop link was made.
	/// </summary>
	static string[] ShortcutPaths()
	{
		string name = Config.ProductName + ".lnk";
		return new string[]
		{
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name)
		};
	}

	public static void CreateShortcuts(string dir, bool desktop)
	{
		string[] p = ShortcutPaths();
		string target = Path.Combine(dir, Config.Exe);
		string icon = Path.Combine(dir, "Uninstall.exe") + ",0";

		// If the Start menu link fails, the desktop link is skipped; the error is logged, not
		// raised.
		try
		{
			Make(p[0], target, dir, icon);
			if (desktop) Make(p[1], target, dir, icon);
		}
		catch (Exception e) { Log.Write("atalho: " + e.Message); }
	}

	public static void RemoveShortcuts()
	{
		foreach (string p in ShortcutPaths()) Installer.TryDelete(p);
	}

	static void Make(string lnk, string target, string workDir, string icon)
	{
		// Late-bound COM: dynamic resolves CreateShortcut and the link properties at runtime, and
		// Save writes the .lnk file.
		dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
		dynamic sc = shell.CreateShortcut(lnk);
		sc.TargetPath = target;
		sc.WorkingDirectory = workDir;
		sc.IconLocation = icon;
		sc.Description = Config.ProductName;
		sc.Save();
	}
}

static class Uninstaller
{
	//desinstala em três passos: pede confirmação, copia-se pra %TEMP% (pra sair de dentro da pasta que ele apaga) e sai; a cópia espera o processo original morrer de verdade (waitpid) antes de apagar
	public static int Run(Options o)
	{
		string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
		// Without /dir the folder of the running exe is used; the temp copy always receives /dir,
		// since its own folder is %TEMP%.
		string dir = Path.GetFullPath(o.Dir ?? Path.GetDirectoryName(self));

		// Return codes: 2 not installed, 1 cancelled, 3 game running in silent mode, 0 finished or
		// handed off to the copy.
		bool instalado = File.Exists(Path.Combine(dir, Config.Exe)) || Installer.ReadInstalled(dir) != null;
		if (!instalado)
		{
			Log.Write("desinstalar: o jogo não está em " + dir);
			return 2;
		}

		if (o.WaitPid == 0)
		{
			if (!o.Silent && System.Windows.Forms.MessageBox.Show(I18n.T("ui.installer.uninstall.confirm", "dir", dir), I18n.T("ui.installer.uninstall.title"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
				return 1;

			// Eight hex characters from a new GUID keep two uninstall runs from writing the same
			// temp file.
			string tmp = Path.Combine(Path.GetTempPath(), "IdleWarSeasOnline-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
			File.Copy(self, tmp, true);
			var psi = new ProcessStartInfo(tmp, "/uninstall \"/dir=" + dir + "\" /wait=" + Process.GetCurrentProcess().Id + o.Passthrough());
			psi.UseShellExecute = false;
			Process.Start(psi);
			return 0;
		}

		// Waits at most 15 s; ArgumentException means the pid is already gone, so it counts as
		// exited.
		try { Process.GetProcessById(o.WaitPid).WaitForExit(15000); }
		catch (ArgumentException) {}

		// A silent run gives up with 3 instead of prompting; an interactive run asks again until
		// the user picks something other than Retry.
		while (Installer.GameRunning(dir))
		{
			if (o.Silent) return 3;
			if (System.Windows.Forms.MessageBox.Show(I18n.T("ui.installer.error.running"), I18n.T("ui.installer.uninstall.title"), System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Exclamation) != System.Windows.Forms.DialogResult.Retry)
				return 1;
		}

		if (!o.NoShortcuts) Integration.RemoveShortcuts();
		if (!o.NoRegistry) Integration.Unregister();
		DeleteInstalled(dir);

		Log.Write("desinstalado de " + dir);
		if (!o.Silent) System.Windows.Forms.MessageBox.Show(I18n.T("ui.installer.uninstall.done"), I18n.T("ui.installer.uninstall.title"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

		// ping -n 3 gives roughly two seconds of delay, so this process has exited before del
		// removes its own temp exe.
		var bye = new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + self + "\"");
		bye.CreateNoWindow = true;
		bye.UseShellExecute = false;
		Process.Start(bye);
		return 0;
	}

	static void DeleteInstalled(string dir)
	{
		// Only manifest paths accepted by Release.SafePath are deleted, with forward slashes
		// turned into backslashes.
		var files = Installer.ReadInstalled(dir);
		if (files != null)
			foreach (string p in files.Keys)
				if (Release.SafePath(p)) Installer.TryDelete(Path.Combine(dir, p.Replace('/', '\\')));

		Installer.TryDelete(Path.Combine(dir, Config.Exe));
		Installer.TryDelete(Path.Combine(dir, "Uninstall.exe"));
		Installer.TryDelete(Path.Combine(Path.Combine(dir, "resources"), "build.json"));

		//TryDelete só apaga arquivo; a pasta de trabalho resources/update sai inteira
		try
		{
			string work = Path.Combine(Path.Combine(dir, "resources"), "update");
			if (Directory.Exists(work)) Directory.Delete(work, true);
		}
		catch (Exception e) { Log.Write("pasta de trabalho: " + e.Message); }
		RemoveEmptyDirs(dir);
	}

	/// <summary>
	/// Post-order walk: subfolders are removed first, so a folder that only held empty folders is
	/// emptied and removed too, up to the install root; failures are ignored.
	/// </summary>
	static void RemoveEmptyDirs(string dir)
	{
		if (!Directory.Exists(dir)) return;
		foreach (string d in Directory.GetDirectories(dir)) RemoveEmptyDirs(d);
		try { if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); }
		catch (Exception) {}
	}
}

//sai 0 se o Ed25519 confere, 1 se não, 2 se o argumento veio mal formado
static class SelfTest
{
	public static int Verify(string arg)
	{
		// Expects three base64 parts split by colons; a wrong count or bad base64 returns 2.
		string[] parts = arg.Split(':');
		if (parts.Length != 3) return 2;

		try
		{
			// All three parts are decoded before the call, so bad base64 leaves through
			// FormatException as 2, and a false result gives 1.
			bool ok = Ed25519.Verify(Convert.FromBase64String(parts[0]), Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[2]));
			return ok ? 0 : 1;
		}
		catch (FormatException) { return 2; }
	}
}
