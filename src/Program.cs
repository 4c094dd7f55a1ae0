/*
 * Installs a game release for the current user, or uninstalls it or runs a self-test, depending on
 * the command line that Options parses. For setup, Release.Fetch downloads a signed manifest,
 * checks its Ed25519 signature against Config.Keys and vets every file path. Installer.Run then
 * streams each missing or changed file into one staging file, checking its size and SHA-256, and
 * moves it into place. After all files are in place it writes the install list, copies this
 * program in as Uninstall.exe, and registers the install and its shortcuts. The UI thread and the
 * worker share Installer.Progress and Installer.Cancel, and cancellation only takes effect inside
 * Report.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

/// <summary>
/// Fixed settings and the pt-BR UI text, where I18n.T replaces the placeholders in braces.
/// </summary>
static class Config
{
    public const string Base = "https://download.northwind-studio.example";
    public const string Channel = "windows";
    public const string Exe = "Idle Online.exe";
    public const string ProductName = "Idle WarSeas Online";
    public const string RegKey = "IdleWarSeasOnline";
    public const string SetupVersion = "20261007-fb42d08e";
    public const string UserAgent = "IdleWarSeasOnline-Setup/1 (+https://northwind-studio.example)";
    /// <summary>
    /// The manifest's "key" field names an entry here; a name that isn't listed makes Fetch reject
    /// the manifest before its signature is checked.
    /// </summary>
    public static readonly Dictionary<string, string> Keys = new Dictionary<string, string> { { "k1", "dPDlEE5fra1qdMQwGQArgoGpNoO3kyiBtlXfutsgH2E=" } };
    public static readonly Dictionary<string, string> Text = new Dictionary<string, string>
    {
        { "ui.installer.title", "Instalar {app}" }
      , { "ui.installer.subtitle", "Depois de instalado, o jogo se atualiza sozinho." }
      , { "ui.installer.folder", "Instalar em:" }
      , { "ui.installer.browse", "Procurar…" }
      , { "ui.installer.browseHint", "Escolha a pasta do jogo (ele cria a pasta {app} dentro dela)." }
      , { "ui.installer.space", "Espaço necessário: {need} · livre: {free}" }
      , { "ui.installer.desktopShortcut", "Criar atalho na área de trabalho" }
      , { "ui.installer.install", "Instalar" }
      , { "ui.installer.cancel", "Cancelar" }
      , { "ui.installer.connecting", "Buscando a versão mais nova…" }
      , { "ui.installer.version", "Versão {version}" }
      , { "ui.installer.downloading", "Baixando o jogo…" }
      , { "ui.installer.progress", "{percent} % — {done} de {total}" }
      , { "ui.installer.done", "Pronto! O {app} está instalado." }
      , { "ui.installer.launch", "Abrir o jogo agora" }
      , { "ui.installer.finish", "Concluir" }
      , { "ui.installer.retry", "Tentar de novo" }
      , { "ui.installer.cancelled", "Instalação cancelada. Pode continuar de onde parou." }
      , { "ui.installer.publisher", "Northwind Studio" }
      , { "ui.installer.error.network", "Não deu para falar com o servidor de download. Confira a internet e tente de novo." }
      , { "ui.installer.error.space", "Falta espaço no disco: são precisos {need}." }
      , { "ui.installer.error.folder", "Não dá para gravar nessa pasta. Escolha outra, por exemplo dentro da sua pasta de usuário." }
      , { "ui.installer.error.running", "Feche o jogo antes de continuar." }
      , { "ui.installer.error.bad", "O que veio do servidor não confere. Tente de novo mais tarde." }
      , { "ui.installer.uninstall.title", "Desinstalar {app}" }
      , { "ui.installer.uninstall.confirm", "Desinstalar o {app}? Os arquivos do jogo em {dir} saem; suas configurações ficam." }
      , { "ui.installer.uninstall.done", "O {app} foi desinstalado." }
    };
}

static class Program
{
    /// <summary>
    /// Returns the exit code: SelfTest's for /verify=, the uninstaller's for /uninstall, else 0
    /// once the window closes.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Verify is tested before Uninstall, so a command line with both runs only the self-test;
        // a bare "/verify" without '=' leaves Verify null and so does not select it.
        Options o = new Options(args);
        if (o.Verify != null) return SelfTest.Verify(o.Verify);
        if (o.Uninstall) return Uninstaller.Run(o);
        Application.EnableVisualStyles();
        Application.Run(new SetupForm(o));
        return 0;
    }
}

/// <summary>
/// The command line, as "/name" switches and "/name=value" settings; anything else is ignored.
/// </summary>
class Options
{
    public string Dir;
    public int WaitPid;
    public bool Silent;
    public bool NoShortcuts;
    public bool NoRegistry;
    public bool Uninstall;
    public string Verify;
    public string Base = Config.Base;
    public string Channel = Config.Channel;
    public string ShotPath;
    public string ShotPage;

    public Options(string[] args)
    {
        foreach (string a in args)
        {
            // The text is split at the first '=' only, so "/dir=C:\a=b" gives the name "/dir" and
            // the value "C:\a=b"; names match case-insensitively, and a repeated switch keeps its
            // last value.
            int eq = a.IndexOf('=');
            string value = eq < 0 ? null : a.Substring(eq + 1);
            switch ((eq < 0 ? a : a.Substring(0, eq)).ToLowerInvariant())
            {
                case "/dir": Dir = value; break;
                // A missing or non-numeric value leaves WaitPid at 0, because TryParse sets its
                // out argument to 0 when it fails.
                case "/wait": int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out WaitPid); break;
                case "/silent": Silent = true; break;
                case "/noshortcuts": NoShortcuts = true; break;
                case "/noregistry": NoRegistry = true; break;
                case "/uninstall": Uninstall = true; break;
                case "/verify": Verify = value; break;
                case "/base": Base = value; break;
                case "/channel": Channel = value; break;
                case "/shot": ShotPath = value; break;
                case "/page": ShotPage = value; break;
            }
        }
    }

    /// <summary>
    /// The switches that the temp copy of the uninstaller must get again, each with a leading
    /// space.
    /// </summary>
    public string Passthrough()
    {
        return (Silent ? " /silent" : "") + (NoShortcuts ? " /noshortcuts" : "") + (NoRegistry ? " /noregistry" : "");
    }
}

static class I18n
{
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The text of key with {app} filled in, then each {name} from the name, value pairs.
    /// </summary>
    public static string T(string key, params string[] pairs)
    {
        // An unknown key throws KeyNotFoundException; T("ui.installer.error.space", "need", "37,0
        // MB") gives the error text with "37,0 MB" in place of {need}.
        string text = Config.Text[key].Replace("{app}", Config.ProductName);
        // An odd trailing name without a value is ignored, because the loop needs both i and i + 1
        // to be in range.
        for (int i = 0; i + 1 < pairs.Length; i += 2) text = text.Replace("{" + pairs[i] + "}", pairs[i + 1]);
        return text;
    }

    /// <summary>
    /// A size for people, in steps of 1024 with one decimal: 38797312 is "37,0 MB".
    /// </summary>
    public static string Size(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int u = 0;
        // The value is divided until it drops below 1024 or the units run out, so 512 gives "512
        // B" with no decimal and anything past TB stays in TB.
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return v.ToString(u == 0 ? "0" : "0.0", Culture) + " " + units[u];
    }
}

static class Log
{
    /// <summary>
    /// All runs append to one file in the temp folder, so it holds lines from earlier runs as well.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Path.GetTempPath(), "IdleWarSeasOnline-setup.log");

    /// <summary>
    /// Appends one timestamped line; a log that can't be written is skipped, never thrown.
    /// </summary>
    public static void Write(string text)
    {
        try { File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + text + Environment.NewLine); }
        catch (Exception) { }
    }
}

/// <summary>
/// A failure whose UserText is already fit to show the user as it is.
/// </summary>
class SetupException : Exception
{
    public readonly string UserText;

    public SetupException(string userText) : base(userText)
    {
        UserText = userText;
    }
}

/// <summary>
/// The signed payload of a release; JavaScriptSerializer fills it from
/// {"version": …, "files": [{"path": …, "size": …, "sha256": …}, …]}.
/// </summary>
class Manifest
{
    public string Version { get; set; }
    public List<Entry> Files { get; set; }

    /// <summary>
    /// The sum is computed again on every read; Fetch has already made sure that Files is not null.
    /// </summary>
    public long TotalSize
    {
        get
        {
            long total = 0;
            foreach (Entry f in Files) total += f.Size;
            return total;
        }
    }

    public class Entry
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }
}

static class Release
{
    /// <summary>
    /// Gets {base}/{channel}/manifest.json and checks its signature against Config.Keys. Network
    /// failures pass through; anything wrong with what came back is a SetupException.
    /// </summary>
    public static Manifest Fetch(string baseUrl, string channel)
    {
        string body;
        using (WebClient web = new WebClient())
        {
            web.Headers[HttpRequestHeader.UserAgent] = Config.UserAgent;
            web.Encoding = Encoding.UTF8;
            // Exceptions from this call are outside the try below, so the caller can tell network
            // failures apart from a bad manifest.
            body = web.DownloadString(Address(baseUrl, channel + "/manifest.json"));
        }
        try
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // The outer JSON holds three strings: "payload" in base64, the key name, and
            // "signature" in base64; if any is missing, the KeyNotFoundException is caught below.
            Dictionary<string, string> signed = js.Deserialize<Dictionary<string, string>>(body);
            byte[] payload = Convert.FromBase64String(signed["payload"]);
            string key;
            // The signature is checked over the raw payload bytes before they are parsed, so no
            // field of an unsigned manifest is ever used.
            if (!Config.Keys.TryGetValue(signed["key"], out key)
                || !Ed25519.Verify(Convert.FromBase64String(key), payload, Convert.FromBase64String(signed["signature"])))
                throw new InvalidDataException("assinatura não confere (chave " + signed["key"] + ")");
            Manifest m = js.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
            if (m.Version == null || m.Files == null) throw new InvalidDataException("manifesto incompleto");
            foreach (Manifest.Entry f in m.Files)
                if (!SafePath(f.Path) || f.Sha256 == null) throw new InvalidDataException("arquivo inválido: " + f.Path);
            return m;
        }
        catch (Exception e)
        {
            Log.Write("manifesto: " + e.Message);
            // Whatever the cause, the user sees one generic message; the detail goes only to the
            // log.
            throw new SetupException(I18n.T("ui.installer.error.bad"));
        }
    }

    /// <summary>
    /// A path from a manifest or install list: relative and '/'-separated, with no empty, "." or
    /// ".." part and no ':' or '\'.
    /// </summary>
    public static bool SafePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.IndexOf(':') >= 0 || path.IndexOf('\\') >= 0) return false;
        foreach (string part in path.Split('/'))
            if (part.Length == 0 || part == "." || part == "..") return false;
        return true;
    }

    /// <summary>
    /// {base}/{path}, with each segment of path URL-escaped.
    /// </summary>
    public static string Address(string baseUrl, string path)
    {
        string[] parts = path.Split('/');
        // Segments are escaped one by one so the slashes stay as separators: "1.0 beta/x.exe"
        // becomes "1.0%20beta/x.exe".
        for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
        // Trimming the slash stops a base given as "…/" from producing "//".
        return baseUrl.TrimEnd('/') + "/" + string.Join("/", parts);
    }
}

class Installer
{
    /// <summary>
    /// Called from the worker with the bytes done so far and the release's total.
    /// </summary>
    public Action<long, long> Progress;
    /// <summary>
    /// Set from another thread; Run throws OperationCanceledException at its next progress step.
    /// </summary>
    public volatile bool Cancel;

    private readonly Options o;
    private readonly Manifest m;
    private readonly string dir;
    private readonly bool desktop;

    public Installer(Options o, Manifest m, string dir, bool desktop)
    {
        this.o = o;
        this.m = m;
        this.dir = dir;
        this.desktop = desktop;
    }

    /// <summary>
    /// Downloads into resources/update and moves each checked file into place. A file already in
    /// place with the right SHA-256 is kept, so a run after a cancel goes on where it stopped.
    /// </summary>
    public void Run()
    {
        // The check runs first so that no file of a running game gets replaced.
        if (GameRunning(dir)) throw new SetupException(I18n.T("ui.installer.error.running"));
        string work = Path.Combine(dir, "resources", "update");
        // Creating the staging folder is also the first test that the folder can be written to,
        // and it is reported as a folder error.
        try { Directory.CreateDirectory(work); }
        catch (Exception e)
        {
            Log.Write("pasta: " + e.Message);
            throw new SetupException(I18n.T("ui.installer.error.folder"));
        }
        long total = m.TotalSize;
        // The whole release size is needed free even if most files are already in place.
        if (new DriveInfo(Path.GetPathRoot(dir)).AvailableFreeSpace < total)
            throw new SetupException(I18n.T("ui.installer.error.space", "need", I18n.Size(total)));

        long done = 0;
        Dictionary<string, string> list = new Dictionary<string, string>();
        foreach (Manifest.Entry f in m.Files)
        {
            string target = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            // A file whose hash already matches is skipped; the comparison ignores case because
            // Hex gives lower case.
            if (!File.Exists(target) || !string.Equals(Sha256Of(target), f.Sha256, StringComparison.OrdinalIgnoreCase))
                Download(f, target, Path.Combine(work, "download.part"), done, total);
            // done grows by the file's full size whether it was downloaded or kept, so progress
            // reaches the total in both cases.
            done += f.Size;
            Report(done, total);
            list[f.Path] = f.Sha256;
        }

        // The list is written only after every file has been checked, so a cancelled or failed run
        // leaves the previous build.json as it was.
        File.WriteAllText(Path.Combine(dir, "resources", "build.json"),
            new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "version", m.Version }, { "files", list } }),
            new UTF8Encoding(false));
        File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(dir, "Uninstall.exe"), true);
        Integration.Register(dir, m);
        Integration.CreateShortcuts(dir, desktop);
        Log.Write("instalado em " + dir);
    }

    private void Download(Manifest.Entry f, string target, string part, long done, long total)
    {
        // The file URL is {base}/{channel}/{version}/{path}, escaped segment by segment by
        // Address.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Release.Address(o.Base, o.Channel + "/" + m.Version + "/" + f.Path));
        request.UserAgent = Config.UserAgent;
        long got = 0;
        byte[] hash;
        using (SHA256 sha = SHA256.Create())
        {
            using (WebResponse response = request.GetResponse())
            using (Stream from = response.GetResponseStream())
            using (FileStream to = File.Create(part))
            {
                byte[] buffer = new byte[81920];
                int n;
                // Reading stops at the first chunk that takes got past the manifest size, so an
                // overlong response is never written in full and then fails the size check below.
                while ((n = from.Read(buffer, 0, buffer.Length)) > 0 && (got += n) <= f.Size)
                {
                    // The hash is built as the bytes stream, so the file does not have to be read
                    // a second time.
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    to.Write(buffer, 0, n);
                    // Report can throw OperationCanceledException here; the using blocks still
                    // close the streams, and download.part stays behind.
                    Report(done + got, total);
                }
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            hash = sha.Hash;
        }
        // The size must match exactly and the hash must match in any letter case; if not, the part
        // file is removed.
        if (got != f.Size || !string.Equals(Hex(hash), f.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log.Write("não confere: " + f.Path + " (" + got + " bytes)");
            TryDelete(part);
            throw new SetupException(I18n.T("ui.installer.error.bad"));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // The old file is removed first because File.Move fails when the target exists; if the
        // delete fails, the Move throws.
        TryDelete(target);
        File.Move(part, target);
    }

    private void Report(long done, long total)
    {
        // The callback runs before the cancel check, so the last position is still reported when a
        // cancel stops the run.
        if (Progress != null) Progress(done, total);
        if (Cancel) throw new OperationCanceledException();
    }

    private static string Sha256Of(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream s = File.OpenRead(path))
            return Hex(sha.ComputeHash(s));
    }

    private static string Hex(byte[] bytes)
    {
        // SHA-256 gives 32 bytes, which become 64 lower-case hex digits with BitConverter's dashes
        // removed.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The folder of an earlier install, else the product folder under the user's local
    /// programs folder.
    /// </summary>
    public static string DefaultDir()
    {
        // The earlier folder is read from the per-user uninstall entry's InstallLocation; an empty
        // value falls through to the default.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Integration.UninstallKey))
        {
            string earlier = key == null ? null : key.GetValue("InstallLocation") as string;
            if (!string.IsNullOrEmpty(earlier)) return earlier;
        }
        return WithProductFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"));
    }

    public static string WithProductFolder(string parent)
    {
        return Path.Combine(parent, Config.ProductName);
    }

    public static void Launch(string dir)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, Config.Exe));
            psi.WorkingDirectory = dir;
            // With UseShellExecute off the exe is started directly in its own folder; any failure
            // is only logged and does not reach the caller.
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch (Exception e) { Log.Write("abrir o jogo: " + e.Message); }
    }

    public static void TryDelete(string path)
    {
        // Failures are logged and not thrown, so callers can use this to clean up when they are
        // unsure the file exists.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) { Log.Write("apagar " + path + ": " + e.Message); }
    }

    /// <summary>
    /// The install list resources/build.json, as file name to SHA-256; null when it is missing or
    /// can't be read.
    /// </summary>
    public static Dictionary<string, object> ReadInstalled(string dir)
    {
        try
        {
            Dictionary<string, object> list = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(dir, "resources", "build.json")));
            // Only the "files" object is returned, with manifest paths as keys and hex hashes as
            // values; a missing field or a different shape ends up in the catch and returns null.
            return (Dictionary<string, object>)list["files"];
        }
        catch (Exception e)
        {
            Log.Write("lista de instalação: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// True while a process named like Config.Exe runs from a file in dir.
    /// </summary>
    public static bool GameRunning(string dir)
    {
        // The trailing separator stops a game in "…\Game2\" from counting as inside "…\Game".
        string inside = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.Exe)))
        {
            // MainModule throws for processes this one can't inspect; such processes are skipped
            // and not counted as running.
            try { if (p.MainModule.FileName.StartsWith(inside, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception) { }
        }
        return false;
    }
}
