/*
 * The main window of one package: a header with the package's logo and name, then pages on
 * DPanels chosen by the tab buttons under it. The install page shows the pre-flight media check,
 * collects the choices into Options, runs Installer.Run on a background thread with its progress
 * in a Bar, and offers the restore of the saved backup. The profile and alerts pages live in
 * MainForm.Profile.cs. Colours come from the same Cfg keys and defaults as the launcher, and every
 * other shade is blended from them with Mix. With ShotPath set, the window saves a picture of
 * itself once it is shown and laid out, then closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ObtaRio
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Both flags are meant to be set after construction and are read only in OnLoad, so
        /// setting them later has no effect. StartPlat goes through ShowPlat, which falls back to
        /// Twitch for an unknown name.
        /// </summary>
        public bool StartOnProfile;
        /// <summary>
        /// With ShotPath non-null, OnShown saves a PNG of the client area to this path and then
        /// closes the window.
        /// </summary>
        public string StartPlat, ShotPath;

        private Cfg cfg;
        /// <summary>
        /// Only bg, accent, accent2 and text come from the Cfg. Muted and field are blends of text
        /// and background, and the warning colour is fixed, so a new theme only needs the four
        /// keys.
        /// </summary>
        private Color cBg, cField, cText, cMuted, cA, cB, cWarn;
        private Panel header;
        private Image logo;
        /// <summary>
        /// tabs and pages are parallel lists filled together by Page, so tabs[k] always selects
        /// pages[k]. SetBusy in the profile file also disables these tabs.
        /// </summary>
        private List<Button> tabs = new List<Button>();
        private List<DPanel> pages = new List<DPanel>();

        private Label lblMissing, lblStatus, lblNote, lblBackup;
        private ComboBox cbCam, cbHot, cbQuality;
        private TextBox tbAlerts, tbChat;
        private CheckBox chkTikTok, chkLive;
        private Button btnInstall, btnCancel, btnRestore;
        private LinkLabel lnkLog;
        private Bar bar;
        /// <summary>
        /// Set by the Cancel button and read by Options.Cancel between the install's stages.
        /// </summary>
        private volatile bool cancel;

        /// <summary>
        /// The stream quality choices: the value passed in Options.Quality, then the label.
        /// </summary>
        private static readonly string[][] Qualities =
        {
            new[] { "auto", "تلقائي — حسب جهازك وسرعة النت" }, new[] { "keep", "خلّ إعدادات البث مثل ما هي" },
            new[] { "3000", "3000 kbps" }, new[] { "4500", "4500 kbps" }, new[] { "6000", "6000 kbps" }, new[] { "8000", "8000 kbps" }
        };

        /// <summary>
        /// Declares the native DWM call used in OnHandleCreated to style the window frame; a
        /// non-zero return is an error HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);

        /// <summary>
        /// Linear blend per channel: t = 0 gives a, t = 1 gives b. The cast truncates, and alpha is
        /// not carried, so the result is always opaque. Example: Mix(cText, cBg, 0.45) with red 238
        /// and 7 gives 238 + (7 − 238) × 0.45 = 134.05, stored as 134.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        public MainForm(Cfg cfg)
        {
            this.cfg = cfg;
            cBg = ColorTranslator.FromHtml(cfg.Get("bg", "#07060f"));
            cA = ColorTranslator.FromHtml(cfg.Get("accent", "#22e1ff"));
            cB = ColorTranslator.FromHtml(cfg.Get("accent2", "#8b5cf6"));
            cText = ColorTranslator.FromHtml(cfg.Get("text", "#eef2ff"));
            cMuted = Mix(cText, cBg, 0.45);
            cField = Mix(cBg, cText, 0.07);
            cWarn = Color.FromArgb(255, 196, 92);

            // Layout is suspended while the header and the three pages are built, so controls are
            // not laid out one by one.
            SuspendLayout();
            // Every coordinate in this form is written for 96 DPI, and Dpi scaling resizes them on
            // higher-DPI screens.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "OBTARIO — " + cfg.Name;
            ClientSize = new Size(700, 760);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = cBg;
            ForeColor = cText;
            Font = new Font("Segoe UI", 10);
            // The icon comes from the running executable; any failure leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            logo = Cfg.Logo();
            header = new DPanel();
            header.Bounds = new Rectangle(0, 0, 700, 130);
            header.Paint += PaintHeader;
            Controls.Add(header);

            // The order of these calls fixes the page indices: 0 is install, 1 is profile and 2 is
            // alerts, which OnLoad relies on when it calls ShowPage(1).
            BuildInstall(Page("التركيب على OBS"));
            BuildProfile(Page("البروفايل والمنصات"));
            BuildAlerts(Page("تنبيهات الدونيشن"));
            ShowPage(0);
            ResumeLayout(false);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The frame styling must happen once a window handle exists, which is why it is done
            // here and not in the constructor. Any failure, such as the DLL being absent, is
            // swallowed and the default frame stays.
            try
            {
                int dark = 1;
                // If attribute 20 is refused with a non-zero result, the same value is retried
                // with attribute 19.
                if (DwmSetWindowAttribute(Handle, 20, ref dark, 4) != 0)
                    DwmSetWindowAttribute(Handle, 19, ref dark, 4);
                // Attribute 35 receives the background colour converted to Win32 form, a COLORREF.
                int col = ColorTranslator.ToWin32(cBg);
                DwmSetWindowAttribute(Handle, 35, ref col, 4);
            }
            catch { }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Program.TakeSwitches sets these after the constructor, so they are read here.
            if (StartOnProfile) { ShowPage(1); if (StartPlat != null) ShowPlat(StartPlat); }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Without a screenshot path the window behaves normally.
            if (ShotPath == null) return;
            // The short wait lets the display map and paint the window before it is copied.
            var t = new System.Windows.Forms.Timer { Interval = 700 };
            t.Tick += delegate
            {
                t.Stop();
                // Refresh and DoEvents force any pending paints to finish before the copy.
                Refresh();
                Application.DoEvents();
                using (Bitmap b = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    using (Graphics g = Graphics.FromImage(b))
                        g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                    b.Save(ShotPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                Close();
            };
            t.Start();
        }

        // ---------------- building blocks ----------------

        /// <summary>
        /// Adds a tab button and its page. Pages sit below the header and the tab row and fill the
        /// rest of the window; only the chosen one is visible.
        /// </summary>
        private DPanel Page(string title)
        {
            // i is captured by the click lambda, so each tab keeps its own page index. Tabs run
            // right to left: x is 472, 250 and 28 for the three pages.
            int i = pages.Count;
            Button t = Btn(this, title, 472 - i * 222, 140, 206, 38, false);
            t.Click += (s, e) => ShowPage(i);
            tabs.Add(t);
            DPanel p = new DPanel();
            // Pages start at y 186, below the 130 px header and the tab row at 140, and are 574
            // high to reach the 760 px client bottom.
            p.Bounds = new Rectangle(0, 186, 700, 574);
            p.BackColor = cBg;
            Controls.Add(p);
            pages.Add(p);
            return p;
        }

        private void ShowPage(int i)
        {
            for (int k = 0; k < pages.Count; k++)
            {
                pages[k].Visible = k == i;
                Highlight(tabs[k], k == i);
            }
        }

        /// <summary>
        /// The chosen tab or platform button is tinted with the accent colour.
        /// </summary>
        private void Highlight(Button b, bool on)
        {
            b.BackColor = on ? Mix(cField, cA, 0.3) : cField;
            b.ForeColor = on ? cA : cText;
        }

        /// <summary>
        /// Labels are right-to-left for the Arabic text. Turning off mnemonics keeps an ampersand
        /// in text from being read as an access key.
        /// </summary>
        private Label Lbl(Control parent, string t, int x, int y, int w, int h, Font f, Color c)
        {
            Label l = new Label();
            l.Text = t;
            l.Bounds = new Rectangle(x, y, w, h);
            l.Font = f;
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
            l.RightToLeft = RightToLeft.Yes;
            l.UseMnemonic = false;
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Primary buttons use the accent fill with background-coloured text; the others use the
        /// field colour with an accent2-tinted border.
        /// </summary>
        private Button Btn(Control parent, string t, int x, int y, int w, int h, bool primary)
        {
            Button b = new Button();
            b.Text = t;
            b.Bounds = new Rectangle(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            b.RightToLeft = RightToLeft.Yes;
            b.Font = new Font("Segoe UI", primary ? 13 : 10, FontStyle.Bold);
            b.UseMnemonic = false;
            if (primary)
            {
                b.BackColor = cA;
                b.ForeColor = cBg;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Mix(cA, Color.White, 0.2);
            }
            else
            {
                b.BackColor = cField;
                b.ForeColor = cText;
                b.FlatAppearance.BorderColor = Mix(cB, cBg, 0.3);
                b.FlatAppearance.MouseOverBackColor = Mix(cField, cB, 0.25);
            }
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// A left-to-right text box for links, on the field colour.
        /// </summary>
        private TextBox Box(Control parent, string t, int x, int y, int w)
        {
            TextBox b = new TextBox();
            b.Text = t;
            b.Bounds = new Rectangle(x, y, w, 28);
            b.BackColor = cField;
            b.ForeColor = cText;
            b.BorderStyle = BorderStyle.FixedSingle;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// The list must hold at least one item, since index 0 is selected on creation.
        /// DropDownList keeps the user to the given items, so SelectedIndex stays a valid index
        /// into the source list.
        /// </summary>
        private ComboBox Combo(Control parent, int x, int y, int w, IEnumerable<object> items)
        {
            ComboBox c = new ComboBox();
            c.Bounds = new Rectangle(x, y, w, 28);
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = cField;
            c.ForeColor = cText;
            c.RightToLeft = RightToLeft.Yes;
            c.Items.AddRange(items.ToArray());
            c.SelectedIndex = 0;
            parent.Controls.Add(c);
            return c;
        }

        private CheckBox Check(Control parent, string t, int x, int y, int w)
        {
            CheckBox c = new CheckBox();
            c.Text = t;
            c.Bounds = new Rectangle(x, y, w, 26);
            c.RightToLeft = RightToLeft.Yes;
            c.ForeColor = cText;
            c.BackColor = Color.Transparent;
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Returns true only for Yes. The options make the message box read right to left.
        /// </summary>
        private bool Ask(string q)
        {
            return MessageBox.Show(this, q, "OBTARIO", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.Yes;
        }

        /// <summary>
        /// The Store of this package, which keeps the saved alert links.
        /// </summary>
        private Store Saved() { return new Store(Installer.SafeFile(cfg.Name)); }

        /// <summary>
        /// The saved StreamElements Twitch link, else the Streamlabs widget link.
        /// </summary>
        private static string SavedAlerts(Store st) { return st.Get("se|twitch", "") != "" ? st.Get("se|twitch", "") : st.Get("sl|url", ""); }

        private void PaintHeader(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = header.ClientRectangle;
            // The background gradient runs horizontally (angle 0) from an accent2-tinted shade on
            // the left to the plain background on the right.
            using (LinearGradientBrush bg = new LinearGradientBrush(r, Mix(cBg, cB, 0.35), cBg, 0f)) g.FillRectangle(bg, r);
            // A 2 px accent-to-accent2 strip is drawn along the header's bottom edge.
            using (LinearGradientBrush gl = new LinearGradientBrush(new Rectangle(0, r.Bottom - 3, r.Width, 3), cA, cB, 0f))
                g.FillRectangle(gl, 0, r.Bottom - 2, r.Width, 2);
            // The logo sits in a 96 px square 24 px from the right edge, scaled to fit and centred.
            Rectangle box = new Rectangle(r.Right - 120, 17, 96, 96);
            if (logo != null)
            {
                // k is the smaller of the two fit ratios, so the aspect ratio is kept. Example: a
                // 192×96 logo gives k = 0.5, drawn at 96×48 and moved down 24 px to centre it.
                float k = Math.Min(96f / logo.Width, 96f / logo.Height);
                int w = (int)(logo.Width * k), h = (int)(logo.Height * k);
                g.DrawImage(logo, box.X + (96 - w) / 2, box.Y + (96 - h) / 2, w, h);
            }
            TextFormatFlags f = TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
            using (Font big = new Font("Segoe UI", 24, FontStyle.Bold))
                TextRenderer.DrawText(g, cfg.Name, big, new Rectangle(20, 26, box.X - 40, 48), cText, f);
            using (Font sub = new Font("Segoe UI", 11))
                TextRenderer.DrawText(g, "ركّب الباكج على OBS، وصور قناتك على تويتش وكيك، وتنبيهات الدونيشن",
                    sub, new Rectangle(20, 80, box.X - 40, 26), cA, f | TextFormatFlags.RightToLeft);
        }

        // ---------------- install page ----------------

        private void BuildInstall(DPanel p)
        {
            Font small = new Font("Segoe UI", 9.5f);
            lblMissing = Lbl(p, "", 28, 6, 644, 40, small, cMuted);

            string[] names = { "الكاميرا", "رابط التنبيهات", "رابط الشات", "اختصارات المشاهد", "جودة البث" };
            // Each caption's y (54 + i × 40) lines up with its control at y 50, 90, 130, 170 and
            // 210.
            for (int i = 0; i < names.Length; i++) Lbl(p, names[i], 532, 54 + i * 40, 140, 24, Font, cText);
            // The "no camera" entry at index 0 is a plain string, so choosing it makes Install's
            // "as Cam" cast give null.
            var cams = new List<object> { "بدون كاميرا" };
            cams.AddRange(Cam.List());
            cbCam = Combo(p, 28, 50, 496, cams);
            // As with --auto, the first camera is chosen when one exists.
            if (cams.Count > 1) cbCam.SelectedIndex = 1;
            // The alerts box starts with a saved alert link from the package Store, if any;
            // ShowSaved may fill it again later while it is empty.
            tbAlerts = Box(p, SavedAlerts(Saved()), 28, 90, 496);
            tbChat = Box(p, "", 28, 130, 496);
            // The hotkey and quality lists are built in the same order as ObsExtras.HotkeyChoices
            // and Qualities, so Install can map SelectedIndex straight back to the value.
            cbHot = Combo(p, 28, 170, 496, ObsExtras.HotkeyChoices.Select(c => (object)ObsExtras.HotkeyLabel(c[0])));
            cbQuality = Combo(p, 28, 210, 496, Qualities.Select(q => (object)q[1]));

            chkTikTok = Check(p, "ركّب نسخة TikTok بالطول (9:16)", 352, 252, 320);
            // The TikTok option is shown only when the package has TikTok files; Install also
            // requires it to be visible before honouring the tick.
            chkTikTok.Visible = Installer.TikTokFiles(Program.Root).Count > 0;
            chkLive = Check(p, "تركيب مباشر و OBS مفتوح", 28, 252, 310);

            btnInstall = Btn(p, "ركّب على OBS", 200, 288, 472, 50, true);
            btnInstall.Click += (s, e) => Install();
            btnCancel = Btn(p, "إلغاء", 28, 288, 164, 50, false);
            btnCancel.Enabled = false;
            // Cancelling only raises the flag; the running install sees it through Options.Cancel
            // and stops after the current step. The button disables itself so the flag is set once
            // per run.
            btnCancel.Click += delegate { cancel = true; btnCancel.Enabled = false; lblStatus.Text = "ألغي بعد الخطوة الحالية..."; };

            bar = new Bar();
            bar.Bounds = new Rectangle(28, 350, 644, 8);
            bar.Track = cField;
            bar.Fill = cA;
            p.Controls.Add(bar);
            lblStatus = Lbl(p, "", 28, 364, 644, 24, Font, cText);
            lblNote = Lbl(p, "", 28, 390, 644, 66, small, cMuted);
            lnkLog = new LinkLabel();
            lnkLog.Text = "افتح سجل التركيب";
            lnkLog.Bounds = new Rectangle(472, 458, 200, 22);
            lnkLog.RightToLeft = RightToLeft.Yes;
            lnkLog.LinkColor = cA;
            lnkLog.Visible = false;
            // Before the first install LastLogPath may be null; any failure to open the log is
            // swallowed.
            lnkLog.LinkClicked += delegate { try { Process.Start(Installer.LastLogPath); } catch { } };
            p.Controls.Add(lnkLog);

            lblBackup = Lbl(p, "", 28, 492, 644, 22, small, cMuted);
            btnRestore = Btn(p, "استرجاع الإعدادات القديمة", 372, 518, 300, 40, false);
            btnRestore.Click += (s, e) => Restore();

            // The missing-media report is made once when the page is built and is not refreshed
            // after an install.
            var miss = MediaCheck.Missing(Package.Locate(cfg));
            lblMissing.Text = miss.Count == 0 ? "✔ كل ملفات الباكج موجودة." : "⚠ ناقص من الباكج (المشاهد هذي بتنتخطّى): " + string.Join("، ", miss);
            if (miss.Count > 0) lblMissing.ForeColor = cWarn;
            ShowBackup();
        }

        private void ShowBackup()
        {
            // A null result means there is no backup yet, which hides the restore button.
            string b = Backup.Latest(cfg);
            btnRestore.Visible = b != null;
            lblBackup.Text = b == null ? "ما فيه نسخة احتياطية للحين — تنسوى تلقائي قبل أول تركيب."
                : "نسخة احتياطية من إعدادات OBS: " + Backup.When(b).ToString("yyyy/MM/dd  HH:mm");
        }

        /// <summary>
        /// Covers the install page's own buttons and the tabs; the profile and alerts pages use
        /// SetBusy instead.
        /// </summary>
        private void Busy(bool on)
        {
            btnInstall.Enabled = btnRestore.Enabled = !on;
            btnCancel.Enabled = on;
            foreach (Button t in tabs) t.Enabled = !on;
        }

        private void Install()
        {
            bool live = chkLive.Checked;
            // An offline install writes OBS's own files, which a running OBS would overwrite when it
            // closes, so it is closed first.
            bool close = !live && ObsEnv.Running().Length > 0;
            // Declining the question aborts before any Options or log are created.
            if (close && !Ask("OBS مفتوح. لازم أسكّره قبل التركيب (احفظ شغلك فيه). أسكّره وأكمل؟")) return;
            Options opt = new Options();
            opt.Cam = cbCam.SelectedItem as Cam;
            opt.Alerts = tbAlerts.Text.Trim();
            opt.Chat = tbChat.Text.Trim();
            // Works because the combo was filled from HotkeyChoices in the same order; the value
            // stored is the choice's first element.
            opt.Hotkeys = ObsExtras.HotkeyChoices[cbHot.SelectedIndex][0];
            opt.Quality = Qualities[cbQuality.SelectedIndex][0];
            opt.TikTok = chkTikTok.Visible && chkTikTok.Checked;
            opt.Live = live;
            // The flag is reset for each run, and the lambda reads the volatile field at call
            // time, so a click during the install is seen.
            cancel = false;
            opt.Cancel = () => cancel;
            // The log is started on the UI thread before the worker, so OBS closing and the
            // install itself write to the same log.
            opt.Log = InstallLog.Begin(cfg, "install");
            opt.Log.Line("window: hotkeys=" + opt.Hotkeys + " quality=" + opt.Quality + (close ? " (OBS running → closing it)" : ""));

            Busy(true);
            bar.Value = 0; bar.Invalidate();
            lblStatus.ForeColor = cText; lblStatus.Text = "أبدأ...";
            lblNote.Text = ""; lnkLog.Visible = false;
            new Thread(delegate()
            {
                Exception err = null;
                string placed = null;
                try
                {
                    // OBS is detected again on the worker after it is closed, and that env is used
                    // for both the install and the live placement of saved links.
                    if (close) ObsLive.CloseObs(ObsEnv.Detect().Exe, opt.Log.Line);
                    ObsEnv env = ObsEnv.Detect();
                    Installer.Run(cfg, Package.Locate(cfg), env, opt, delegate(int pc, string m)
                    {
                        // Progress arrives on the worker thread, so each update is posted to the
                        // UI thread with BeginInvoke before the bar and label are touched.
                        BeginInvoke(new Action(delegate() { bar.Value = pc; bar.Invalidate(); lblStatus.Text = m; }));
                    });
                    // Saved Kick and Streamlabs links are placed only for a live install; an
                    // offline one leaves placed null.
                    if (opt.Live) placed = PlaceSaved(env, opt.Alerts, opt.Log.Line);
                }
                catch (Exception ex) { err = ex; }
                // Results and any exception are handed back to the UI thread; the worker never
                // touches controls itself.
                BeginInvoke(new Action(delegate() { Installed(opt, err, placed); }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A UserError shows its message as a warning. Any other error clears the status and goes
        /// to Studio.Crash. Success lists the quality note, skipped items and placed links, one per
        /// line.
        /// </summary>
        private void Installed(Options opt, Exception err, string placed)
        {
            Busy(false);
            // The backup view is refreshed, since an install may have created the first backup.
            ShowBackup();
            lnkLog.Visible = Installer.LastLogPath != null;
            if (err is UserError)
            {
                lblStatus.ForeColor = cWarn;
                lblStatus.Text = err.Message;
                return;
            }
            if (err != null) { lblStatus.Text = ""; Studio.Crash(err); return; }
            lblStatus.ForeColor = cA;
            lblStatus.Text = "✔ تم التركيب — افتح OBS وبتلقى مجموعة «" + Installer.CollectionName(cfg) + "».";
            var notes = new List<string>();
            if (!string.IsNullOrEmpty(opt.QualityNote)) notes.Add(opt.QualityNote);
            if (Installer.LastSkipped.Count > 0) notes.Add("ما قدرت أسوي: " + string.Join("، ", Installer.LastSkipped));
            if (placed != null) notes.Add(placed);
            lblNote.Text = string.Join("\n", notes);
        }

        /// <summary>
        /// Runs on the UI thread, so closing OBS and copying files block the window until they
        /// finish.
        /// </summary>
        private void Restore()
        {
            string b = Backup.Latest(cfg);
            if (b == null) return;
            if (!Ask("أرجّع إعدادات OBS مثل ما كانت في " + Backup.When(b).ToString("yyyy/MM/dd HH:mm") + "؟"
                + (ObsEnv.Running().Length > 0 ? "\nبسكّر OBS أول." : ""))) return;
            InstallLog log = InstallLog.Begin(cfg, "restore");
            try
            {
                if (ObsEnv.Running().Length > 0) ObsLive.CloseObs(ObsEnv.Detect().Exe, log.Line);
                int n = Backup.Restore(cfg, b, log.Line);
                log.Line("restored files: " + n);
                lblStatus.ForeColor = cA;
                lblStatus.Text = "✔ رجّعت " + n + " ملفات من النسخة الاحتياطية — افتح OBS.";
            }
            catch (UserError ex) { lblStatus.ForeColor = cWarn; lblStatus.Text = ex.Message; }
        }
    }
}
