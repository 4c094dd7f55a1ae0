using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

/// <summary>
/// Build-time constants for the installer. Everything is const or readonly static, so changing a
/// value means rebuilding the installer.
/// </summary>
static class Config
{
    public const string Base = "https://download.northwind-studio.example";
    public const string Channel = "windows";
    public const string Exe = "Idle Online.exe";
    public const string ProductName = "Idle WarSeas Online";
    /// <summary>
    /// Used as a registry name, so changing it after release leaves earlier installs under the old
    /// name, where this build would not look.
    /// </summary>
    public const string RegKey = "IdleWarSeasOnline";
    public const string SetupVersion = "20261007-fb42d08e";
    public const string UserAgent = "IdleWarSeasOnline-Setup/1 (+https://northwind-studio.example)";
    /// <summary>
    /// The verification keys are looked up by id, and "k1" is the only entry. A payload that names
    /// any other id has no key here to check it against.
    /// </summary>
    public static readonly Dictionary<string, string> Keys = new Dictionary<string, string> { { "k1", "dPDlEE5fra1qdMQwGQArgoGpNoO3kyiBtlXfutsgH2E=" } };
    /// <summary>
    /// Portuguese UI strings, keyed by dotted ids. The {app}, {dir}, {need}, {free}, {version},
    /// {percent}, {done} and {total} markers are placeholders that must survive translation
    /// unchanged.
    /// </summary>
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
