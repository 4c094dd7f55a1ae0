/*
 * Runs Setup.exe's screenshot mode in child mono processes and the setup window in this process.
 * Each PNG is then checked, along with the control texts written beside it as png + ".json".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class ShotTests
{
    /// <summary>
    /// Checks the PNG against the window's size and for more than one colour, and returns the
    /// texts of the page's controls from its JSON.
    /// </summary>
    private static List<string> Check(string png)
    {
        Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(png + ".json"));
        double scale = Convert.ToDouble(root["scale"]);
        HashSet<int> colours = new HashSet<int>();
        using (Bitmap b = new Bitmap(png))
        {
            // The image must be at least 580×330 at the window's scale; at scale 1.5 that is
            // 870×495.
            Assert.True(b.Width >= 580 * scale && b.Height >= 330 * scale, b.Width + "x" + b.Height);
            // Every tenth pixel is sampled in each direction, and more than one colour shows the
            // shot is not blank.
            for (int x = 0; x < b.Width; x += 10)
                for (int y = 0; y < b.Height; y += 10) colours.Add(b.GetPixel(x, y).ToArgb());
        }
        Assert.True(colours.Count > 1);
        List<string> texts = new List<string>();
        foreach (Dictionary<string, object> c in (System.Collections.IEnumerable)root["controls"]) texts.Add((string)c["text"]);
        return texts;
    }

    [Fact]
    public void ShotModeCapturesEachPageAndExits()
    {
        using (Served s = new Served())
        {
            // The child process doesn't share this process's Config.Keys, so it doesn't trust the
            // stub's key and the choose page shows the bad-release error.
            Dictionary<string, string[]> pages = new Dictionary<string, string[]>
            {
                { "choose", new[] { I18n.T("ui.installer.error.bad") } },
                { "downloading", new[] { "Baixando o jogo…", "24 % — 37,0 MB de 154,0 MB" } },
                { "done", new[] { "Pronto! O Idle WarSeas Online está instalado." } }
            };
            foreach (KeyValuePair<string, string[]> page in pages)
            {
                string png = Path.Combine(s.Root, page.Key + ".png");
                Assert.True(s.Mono(Path.Combine(Served.Bin, "Setup.exe"), "\"/shot=" + png + "\" /page=" + page.Key + " /base=" + s.Options.Base).WaitForExit(60000));
                List<string> texts = Check(png);
                foreach (string text in page.Value) Assert.Contains(text, texts);
            }
        }
    }

    [Fact]
    public void WindowShowsTheTrustedReleaseAndBrowseAppendsTheProductFolder()
    {
        using (Served s = new Served())
        {
            string png = Path.Combine(s.Root, "choose.png");
            Options o = new Options(new[] { "/base=" + s.Options.Base, "/shot=" + png, "/dir=" + Path.Combine(s.Root, "old") });
            // WinForms needs a single-threaded apartment, hence this STA thread. The Join below
            // expects the /shot form to close by itself, which ends Application.Run and the
            // thread.
            Thread ui = new Thread(() =>
            {
                SetupForm form = new SetupForm(o);
                // "Procurar…" opens the folder dialog at the parent of the current folder; OK takes it.
                System.Windows.Forms.Timer ok = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
                // OpenForms[1] is the folder dialog opened over the main form, and its accept
                // button takes the folder the dialog opened at.
                ok.Tick += delegate { if (Application.OpenForms.Count > 1) Application.OpenForms[1].AcceptButton.PerformClick(); };
                // browse is a private field, so it is reached by reflection and clicked once the
                // form has loaded.
                form.Load += delegate { ((Button)typeof(SetupForm).GetField("browse", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).PerformClick(); };
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(60000));
            List<string> texts = Check(png);
            // Here Config.Keys holds the stub key, so unlike the child runs, the release is
            // trusted.
            Assert.Contains("Versão 1.0.0", texts);
            // Given /dir=Root/old, the dialog opens at Root and the product folder is appended,
            // giving Root/Idle WarSeas Online.
            Assert.Contains(Path.Combine(s.Root, "Idle WarSeas Online"), texts);
            long total = Release.Fetch(s.Options.Base, s.Options.Channel).TotalSize;
            Assert.Contains(texts, t => t.StartsWith("Espaço necessário: " + I18n.Size(total) + " · livre: "));
        }
    }
}
