/*
 * Installer window with three pages in one area, switched by ShowPage: choose a folder, watch the
 * download, then see completion. When the window is shown, LoadManifest fetches the release
 * manifest on a background thread and hands the result to Loaded through BeginInvoke. The Install
 * button retries that fetch until a manifest exists, then StartInstall runs an Installer on
 * another worker thread, whose progress and outcome return the same way. The fields manifest and
 * job are read and written only on the UI thread; workers use values they captured. When options
 * give a screenshot path, Loaded ends by calling Shot, which saves an image and a JSON layout and
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Ventana del instalador. Tres pantallas que se intercambian dentro de la
// misma ventana: elegir, descargar y terminar.
internal sealed class SetupForm : Form
{
    /// <summary>
    /// Options read here: Dir, Base, Channel, ShotPath and ShotPage.
    /// </summary>
    private readonly Options o;
    /// <summary>
    /// DPI factor relative to 96. Every position and size below is written in 96-DPI units and
    /// passed through S or R.
    /// </summary>
    private readonly float scale;

    private readonly Panel choose = new Panel();
    private readonly Panel downloading = new Panel();
    private readonly Panel finished = new Panel();
    private readonly Panel barFill = new Panel();
    private readonly TextBox dirBox = new TextBox();
    private readonly Label space = new Label();
    private readonly Label status = new Label();
    private readonly Label version = new Label();
    private readonly Label progressText = new Label();
    private readonly Label doneDir = new Label();
    private readonly CheckBox desktop = new CheckBox();
    private readonly CheckBox launch = new CheckBox();
    private readonly Button install = new Button();
    private readonly Button browse = new Button();
    private readonly Button cancel = new Button();
    private readonly Button stop = new Button();
    private readonly Button finish = new Button();

    private static readonly Color Back = Color.FromArgb(14, 12, 10);
    private static readonly Color Head = Color.FromArgb(26, 22, 16);
    private static readonly Color Field = Color.FromArgb(34, 30, 24);
    private static readonly Color Ink = Color.FromArgb(232, 228, 216);
    private static readonly Color Dim = Color.FromArgb(150, 144, 126);
    private static readonly Color Gold = Color.FromArgb(255, 214, 107);
    private static readonly Color Brass = Color.FromArgb(201, 162, 74);
    private static readonly Color Wrong = Color.FromArgb(255, 140, 120);

    /// <summary>
    /// Stays null until a fetch succeeds. It decides what the install button does and whether
    /// UpdateSpace shows anything.
    /// </summary>
    private Manifest manifest;
    /// <summary>
    /// Set in StartInstall and cleared in Finished. The stop button and window closing act only
    /// while it is non-null.
    /// </summary>
    private Installer job;
    /// <summary>
    /// Set only after a successful install; the finish button uses it to decide whether to launch.
    /// </summary>
    private string installedDir;

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

    public SetupForm(Options o)
    {
        this.o = o;
        SuspendLayout();
        // Automatic scaling is off because S already scales every bound; otherwise WinForms could
        // scale the controls a second time.
        AutoScaleMode = AutoScaleMode.None;
        using (Graphics g = CreateGraphics())
        {
            // At 144 DPI scale is 1.5, so the 580x330 client becomes 870x495.
            scale = g.DpiX / 96f;
        }
        Font = new Font("Segoe UI", 9f);
        Text = I18n.T("ui.installer.title");
        Icon ico = AppIcon(0);
        if (ico != null) Icon = ico;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(S(580), S(330));
        BackColor = Back;
        ForeColor = Ink;

        // The header is 72 units tall. The pages start at 72 and are 258 tall, so together they
        // fill the 330-unit client height.
        Panel header = new Panel { Bounds = R(0, 0, 580, 72), BackColor = Head };
        PictureBox logo = new PictureBox
        {
            Bounds = R(22, 14, 44, 44),
            SizeMode = PictureBoxSizeMode.CenterImage,
            BackColor = Head
        };
        header.Controls.Add(logo);
        // The logo is rendered at the picture box's client size when the form loads. A null result
        // from Logo leaves the box empty.
        Load += delegate
        {
            logo.Image = Logo(logo.ClientSize);
        };
        header.Controls.Add(Lbl(Config.ProductName, 78, 12, 480, 30, Gold, 15f, true));
        header.Controls.Add(Lbl(I18n.T("ui.installer.subtitle"), 80, 44, 480, 20, Dim, 9f, false));
        Controls.Add(header);

        // All three pages share the same bounds, and ShowPage keeps exactly one of them visible.
        foreach (Panel page in new Panel[] { choose, downloading, finished })
        {
            page.Bounds = R(0, 72, 580, 258);
            page.BackColor = Back;
            page.Visible = false;
            Controls.Add(page);
        }

        choose.Controls.Add(Lbl(I18n.T("ui.installer.folder"), 24, 16, 300, 20, Ink, 9f, false));
        dirBox.Bounds = R(24, 40, 438, 25);
        dirBox.BackColor = Field;
        dirBox.ForeColor = Ink;
        dirBox.BorderStyle = BorderStyle.FixedSingle;
        dirBox.Text = o.Dir ?? Installer.DefaultDir();
        // Every edit recomputes the free-space line for the drive of the typed path.
        dirBox.TextChanged += delegate { UpdateSpace(); };
        choose.Controls.Add(dirBox);
        Style(browse, I18n.T("ui.installer.browse"), 470, 39, 86, 27, false);
        browse.Click += delegate { Browse(); };
        choose.Controls.Add(browse);
        space.Bounds = R(24, 72, 532, 20);
        space.ForeColor = Dim;
        choose.Controls.Add(space);
        desktop.Bounds = R(24, 100, 532, 24);
        desktop.Text = I18n.T("ui.installer.desktopShortcut");
        desktop.Checked = true;
        desktop.ForeColor = Ink;
        choose.Controls.Add(desktop);
        status.Bounds = R(24, 134, 532, 60);
        status.ForeColor = Dim;
        choose.Controls.Add(status);
        version.Bounds = R(24, 220, 300, 20);
        version.ForeColor = Dim;
        choose.Controls.Add(version);
        Style(install, I18n.T("ui.installer.install"), 366, 212, 94, 32, true);
        // One button, two roles: while no manifest is loaded it refetches (its text reads retry
        // after a failure); otherwise it starts the install.
        install.Click += delegate
        {
            if (manifest == null) LoadManifest();
            else StartInstall();
        };
        choose.Controls.Add(install);
        Style(cancel, I18n.T("ui.installer.cancel"), 466, 212, 90, 32, false);
        cancel.Click += delegate { Close(); };
        choose.Controls.Add(cancel);
        AcceptButton = install;

        downloading.Controls.Add(Lbl(I18n.T("ui.installer.downloading"), 24, 26, 532, 26, Ink, 11f, false));
        Panel track = new Panel { Bounds = R(24, 68, 532, 16), BackColor = Field, BorderStyle = BorderStyle.FixedSingle };
        barFill.Bounds = R(0, 0, 0, 16);
        barFill.BackColor = Gold;
        track.Controls.Add(barFill);
        downloading.Controls.Add(track);
        progressText.Bounds = R(24, 94, 532, 20);
        progressText.ForeColor = Dim;
        downloading.Controls.Add(progressText);
        Style(stop, I18n.T("ui.installer.cancel"), 466, 212, 90, 32, false);
        stop.Click += delegate
        {
            // Stop only raises the running installer's cancel flag and disables itself. The page
            // changes later, in Finished, once the worker thread ends.
            if (job != null) { job.Cancel = true; stop.Enabled = false; }
        };
        downloading.Controls.Add(stop);

        finished.Controls.Add(Lbl(I18n.T("ui.installer.done"), 24, 26, 532, 28, Gold, 12f, true));
        doneDir.Bounds = R(24, 60, 532, 20);
        doneDir.ForeColor = Dim;
        finished.Controls.Add(doneDir);
        launch.Bounds = R(24, 96, 532, 24);
        launch.Text = I18n.T("ui.installer.launch");
        launch.Checked = true;
        launch.ForeColor = Ink;
        finished.Controls.Add(launch);
        Style(finish, I18n.T("ui.installer.finish"), 446, 212, 110, 32, true);
        finish.Click += delegate
        {
            // Launches only if the box is ticked and the install succeeded.
            if (launch.Checked && installedDir != null) Installer.Launch(installedDir);
            Close();
        };
        finished.Controls.Add(finish);

        foreach (Button b in new Button[] { install, cancel, browse, stop, finish })
        {
            // Each button goes to the top of its panel's z-order, so it draws above any sibling
            // that overlaps it.
            b.BringToFront();
        }

        ShowPage(choose);
        ResumeLayout(false);
        // The first fetch waits until the window is on screen.
        Shown += delegate { LoadManifest(); };
        FormClosing += delegate
        {
            // Closing the window during an install asks the installer to stop. The worker's later
            // BeginInvoke then fails and is caught.
            if (job != null) job.Cancel = true;
        };
    }

    private static Icon AppIcon(int size)
    {
        try
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
            {
                // A missing resource gives null, and so does any exception, which is also logged.
                if (s == null) return null;
                // Con 0 se carga el icono con todos sus tamaños.
                return size == 0 ? new Icon(s) : new Icon(s, size, size);
            }
        }
        catch (Exception e)
        {
            Log.Write("ícone: " + e.Message);
            return null;
        }
    }

    // Logo tomado del marco más grande del icono y reescalado a la caja.
    private static Image Logo(Size box)
    {
        try
        {
            byte[] all;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
            {
                if (s == null) return null;
                all = new byte[s.Length];
                int at = 0;
                while (at < all.Length) at += s.Read(all, at, all.Length - at);
            }

            // ICO header: the image count is at bytes 4–5, and 16-byte directory entries start at
            // byte 6. The first byte of an entry is the width, with 0 meaning 256. The widest
            // entry wins; on ties the earlier one is kept.
            int count = BitConverter.ToUInt16(all, 4);
            int pick = -1, top = 0;
            for (int i = 0; i < count; i++)
            {
                int side = all[6 + 16 * i] == 0 ? 256 : all[6 + 16 * i];
                if (side > top) { pick = i; top = side; }
            }
            if (pick < 0) return null;

            // Bytes 8–11 of the chosen entry give the image data's length, and bytes 12–15 give
            // its offset in the file.
            int length = (int)BitConverter.ToUInt32(all, 6 + 16 * pick + 8);
            int offset = (int)BitConverter.ToUInt32(all, 6 + 16 * pick + 12);
            // A PNG frame is decoded by GDI+ from the stream; bitmap data has no file header, so
            // that frame is read through Icon instead.
            using (Image art = all[offset] == 0x89 ? Image.FromStream(new MemoryStream(all, offset, length))
                : AppIcon(top).ToBitmap())
            {
                // The chosen frame is drawn, bicubic, into a new bitmap of exactly the box size.
                // Any failure, including AppIcon returning null, reaches the catch below, which
                // logs it and returns null.
                Bitmap shown = new Bitmap(box.Width, box.Height);
                using (Graphics g = Graphics.FromImage(shown))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(art, new Rectangle(0, 0, box.Width, box.Height));
                }
                return shown;
            }
        }
        catch (Exception e)
        {
            Log.Write("logo: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// At 120 DPI the scale is 1.25, so S(580) = 725. Math.Round sends halves to the even
    /// neighbour: S(330) = 412.5 → 412 and S(22) = 27.5 → 28.
    /// </summary>
    private int S(int v) { return (int)Math.Round(v * scale); }

    private Rectangle R(int x, int y, int w, int h)
    {
        return new Rectangle(S(x), S(y), S(w), S(h));
    }

    private Label Lbl(string text, int x, int y, int w, int h, Color color, float size, bool bold)
    {
        return new Label
        {
            Text = text,
            Bounds = R(x, y, w, h),
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular)
        };
    }

    private void Style(Button b, string text, int x, int y, int w, int h, bool primary)
    {
        b.Text = text;
        b.Bounds = R(x, y, w, h);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Brass;
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.BackColor = primary ? Brass : Field;
        b.ForeColor = primary ? Color.FromArgb(20, 16, 10) : Gold;
        b.Font = new Font("Segoe UI", 9f, primary ? FontStyle.Bold : FontStyle.Regular);
        b.Cursor = Cursors.Hand;
    }

    private void ShowPage(Panel page)
    {
        foreach (Panel p in new Panel[] { choose, downloading, finished })
        {
            // Hides every page except the one passed in.
            p.Visible = p == page;
        }
    }

    private void Say(string text, bool error)
    {
        status.Text = text;
        // Errors show in the warning colour, and other messages in the dim text colour.
        status.ForeColor = error ? Wrong : Dim;
    }

    private void LoadManifest()
    {
        // Install stays disabled until Loaded re-enables it, so repeated clicks cannot start
        // overlapping fetches.
        install.Enabled = false;
        Say(I18n.T("ui.installer.connecting"), false);
        new Thread(() =>
        {
            Manifest m = null;
            string error = null;
            try
            {
                // A SetupException already carries text for the user. Any other exception is
                // logged in full and replaced by the generic network message.
                m = Release.Fetch(o.Base, o.Channel);
            }
            catch (SetupException e)
            {
                error = e.UserText;
            }
            catch (Exception e)
            {
                Log.Write("manifesto: " + e);
                error = I18n.T("ui.installer.error.network");
            }
            try
            {
                BeginInvoke((MethodInvoker)delegate { Loaded(m, error); });
            }
            catch (InvalidOperationException)
            {
                // The window was closed meanwhile, so there is nothing left to show the result on.
            }
        }) { IsBackground = true }.Start();
    }

    private void Loaded(Manifest m, string error)
    {
        manifest = m;
        install.Enabled = true;
        // A failed fetch turns the button into retry and shows the error. A successful one shows
        // the version and the space line.
        if (m == null)
        {
            install.Text = I18n.T("ui.installer.retry");
            Say(error, true);
        }
        else
        {
            install.Text = I18n.T("ui.installer.install");
            version.Text = I18n.T("ui.installer.version", "version", m.Version);
            Say("", false);
            UpdateSpace();
        }
        // Puts the caret at the end of the folder text and gives focus to the install button.
        dirBox.Select(dirBox.Text.Length, 0);
        ActiveControl = install;
        // Screenshot mode runs after the first fetch, whether or not it succeeded.
        if (o.ShotPath != null) Shot();
    }

    private void UpdateSpace()
    {
        // The required size comes from the manifest, so the line stays blank until one is loaded.
        if (manifest == null) { space.Text = ""; return; }
        string free = "?";
        try
        {
            // Free space is read for the root of the full path; for example, D:\Games\X uses D:\.
            // An invalid path or unready drive leaves "?".
            string drive = Path.GetPathRoot(Path.GetFullPath(dirBox.Text));
            free = I18n.Size(new DriveInfo(drive).AvailableFreeSpace);
        }
        catch (Exception) { }
        space.Text = I18n.T("ui.installer.space", "need", I18n.Size(manifest.TotalSize), "free", free);
    }

    private void Browse()
    {
        using (FolderBrowserDialog fb = new FolderBrowserDialog())
        {
            fb.Description = I18n.T("ui.installer.browseHint");
            fb.ShowNewFolderButton = true;
            try
            {
                // The dialog opens at the parent of the typed folder if that parent exists;
                // unusable text is ignored.
                string parent = Path.GetDirectoryName(dirBox.Text);
                if (Directory.Exists(parent)) fb.SelectedPath = parent;
            }
            catch (Exception) { }
            if (fb.ShowDialog(this) == DialogResult.OK)
                dirBox.Text = Installer.WithProductFolder(fb.SelectedPath);
        }
    }

    private void StartInstall()
    {
        string dir;
        try
        {
            // Relative text resolves against the current directory. Empty or invalid text throws
            // here, shows the folder error and keeps the choose page.
            dir = Path.GetFullPath(dirBox.Text.Trim());
            if (!Path.IsPathRooted(dir)) throw new ArgumentException();
        }
        catch (Exception)
        {
            Say(I18n.T("ui.installer.error.folder"), true);
            return;
        }

        job = new Installer(o, manifest, dir, desktop.Checked);
        // The installer calls this from its worker thread; BeginInvoke queues the update onto the
        // UI thread.
        job.Progress = delegate(long done, long total)
        {
            BeginInvoke((MethodInvoker)delegate { ShowProgress(done, total); });
        };
        stop.Enabled = true;
        // Resets the bar to empty before the page appears, since barFill keeps the width left by a
        // previous attempt.
        ShowProgress(0, 1);
        ShowPage(downloading);

        // The worker captures its own reference, so clearing job in Finished does not affect the
        // installer this thread runs.
        Installer current = job;
        new Thread(() =>
        {
            string error = null;
            bool cancelled = false;
            try
            {
                current.Run();
            }
            catch (SetupException e)
            {
                error = e.UserText;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported separately from errors.
                cancelled = true;
            }
            catch (Exception e)
            {
                Log.Write("instalação: " + e);
                error = I18n.T("ui.installer.error.network");
            }
            try
            {
                BeginInvoke((MethodInvoker)delegate { Finished(dir, error, cancelled); });
            }
            catch (InvalidOperationException)
            {
                // The window was closed meanwhile, so there is nothing left to show the result on.
            }
        }) { IsBackground = true }.Start();
    }

    private void ShowProgress(long done, long total)
    {
        // The fraction is capped at 1, and a total of zero or less shows a full bar. With Shot's
        // sample, 38797312 of 161480704 is about 0.2403, which floors to 24 percent. At scale 1
        // the track is 532 wide with a one-pixel border each side, so its client width is 530 and
        // the fill is 127 pixels.
        double fraction = total > 0 ? Math.Min(1, (double)done / total) : 1;
        barFill.Width = (int)Math.Round(fraction * barFill.Parent.ClientSize.Width);
        progressText.Text = I18n.T("ui.installer.progress",
            "percent", ((int)Math.Floor(fraction * 100)).ToString(CultureInfo.InvariantCulture),
            "done", I18n.Size(done), "total", I18n.Size(total));
    }

    private void Finished(string dir, string error, bool cancelled)
    {
        // Clearing job makes the stop button and window closing no-ops from here on.
        job = null;
        if (error == null && !cancelled)
        {
            installedDir = dir;
            doneDir.Text = dir;
            ShowPage(finished);
            // After success, Enter triggers the finish button instead of install.
            AcceptButton = finish;
        }
        else
        {
            ShowPage(choose);
            // A cancellation message shows in the dim colour, and a real error in the warning
            // colour.
            Say(cancelled ? I18n.T("ui.installer.cancelled") : error, !cancelled);
        }
    }

    // Captura la ventana tal como se pintó, junto con la posición y el texto
    // de cada control de la pantalla elegida, para revisar el diseño.
    private void Shot()
    {
        // ShotPage "downloading" or "done" selects those pages; any other value captures the
        // choose page.
        Panel page = choose;
        if (o.ShotPage == "downloading")
        {
            page = downloading;
            ShowPage(downloading);
            ShowProgress(38797312, 161480704);
        }
        else if (o.ShotPage == "done")
        {
            page = finished;
            doneDir.Text = dirBox.Text;
            ShowPage(finished);
        }

        // Refresh finishes pending painting so the capture shows the current state.
        Refresh();
        // The bitmap covers the whole window, frame included.
        using (Bitmap bmp = new Bitmap(Width, Height))
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                IntPtr hdc = g.GetHdc();
                try { PrintWindow(Handle, hdc, 2); }
                finally { g.ReleaseHdc(hdc); }
            }
            bmp.Save(o.ShotPath, ImageFormat.Png);
        }

        List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
        // Only visible direct children of the captured page are listed, with bounds in scaled
        // pixels relative to that page.
        foreach (Control c in page.Controls)
        {
            if (!c.Visible) continue;
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["type"] = c.GetType().Name;
            d["text"] = c.Text;
            d["x"] = c.Left;
            d["y"] = c.Top;
            d["w"] = c.Width;
            d["h"] = c.Height;
            items.Add(d);
        }
        Dictionary<string, object> root = new Dictionary<string, object>();
        root["scale"] = scale;
        root["page"] = new int[] { page.Width, page.Height };
        root["controls"] = items;
        // The JSON goes next to the image, named by appending ".json" and written as UTF-8 without
        // a byte-order mark. The window then closes.
        File.WriteAllText(o.ShotPath + ".json",
            new JavaScriptSerializer().Serialize(root), new System.Text.UTF8Encoding(false));
        Close();
    }
}
