/*
 * Shows a fixed-size right-to-left window that lists imported packages and opens the selected one
 * through Studio. Colours come from Cfg keys, with built-in hex defaults, and every other shade is
 * blended from them with Mix. Packages arrive through the buttons or by drag and drop. Folders are
 * imported on the UI thread. ZIPs are imported on a background thread that sends progress text
 * back with BeginInvoke. Every successful import is remembered, the list is rebuilt with Reload,
 * and the new package is opened at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ObtaRio
{
    internal class Launcher : Form
    {
        private Cfg app;
        /// <summary>
        /// Theme colours are read once in the constructor, and every painter and control builder
        /// reads them afterwards.
        /// </summary>
        private Color cBg, cField, cText, cMuted, cA, cB;
        private ListBox list;
        private Label lblInfo;
        private Button btnOpen, btnZip, btnFolder;
        private Panel header;
        /// <summary>
        /// Holds the package folder paths in the same order as the ListBox rows, so a row index
        /// maps straight to a path here.
        /// </summary>
        private List<string> items = new List<string>();

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);

        /// <summary>
        /// Blends each channel linearly: t = 0 gives a and t = 1 gives b. The alpha channel is not
        /// carried over, so the result is opaque. For example, Mix(#eef2ff, #07060f, 0.45) gives
        /// red 238 + (7 − 238) × 0.45 = 134.05, which truncates to 134. A t between 0 and 1 keeps
        /// every channel within 0–255.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        public Launcher(Cfg app)
        {
            this.app = app;
            cBg = ColorTranslator.FromHtml(app.Get("bg", "#07060f"));
            cA = ColorTranslator.FromHtml(app.Get("accent", "#22e1ff"));
            cB = ColorTranslator.FromHtml(app.Get("accent2", "#8b5cf6"));
            cText = ColorTranslator.FromHtml(app.Get("text", "#eef2ff"));
            // The muted text colour sits 45% of the way from text toward background, and field
            // panels are the background nudged 7% toward text.
            cMuted = Mix(cText, cBg, 0.45);
            cField = Mix(cBg, cText, 0.07);

            SuspendLayout();
            // All bounds below are absolute pixel values at 96 DPI. Dpi auto-scaling enlarges them
            // on higher-DPI screens.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "OBTARIO";
            ClientSize = new Size(640, 560);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = cBg;
            ForeColor = cText;
            Font = new Font("Segoe UI", 10);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            header = new Panel();
            header.Bounds = new Rectangle(0, 0, 640, 150);
            // DoubleBuffered is protected on Control, so it is set through reflection to keep the
            // gradient header from flickering when it repaints.
            typeof(Panel).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(header, true, null);
            header.Paint += PaintHeader;
            Controls.Add(header);

            // واجهة عربية الحين من أول لحظة — النصوص الثابتة تطلع مع الإطار
            Lbl("باكجاتك", 28, 166, 584, 26, new Font("Segoe UI", 12, FontStyle.Bold), cA);

            list = new ListBox();
            list.Bounds = new Rectangle(28, 198, 584, 170);
            list.BackColor = cField;
            list.ForeColor = cText;
            list.BorderStyle = BorderStyle.None;
            list.Font = new Font("Segoe UI", 11);
            list.RightToLeft = RightToLeft.Yes;
            // Rows are owner-drawn at a fixed 40 px height, so DrawItem can place a title line and
            // a smaller path line in each one.
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = 40;
            list.IntegralHeight = false;
            list.DrawItem += DrawItem;
            list.DoubleClick += (s, e) => OpenSelected();
            Controls.Add(list);

            lblInfo = Lbl("", 28, 374, 584, 44, new Font("Segoe UI", 9), cMuted);

            btnOpen = Btn("افتح الباكج", 28, 424, 584, 52, true);
            btnOpen.Click += (s, e) => OpenSelected();

            btnZip = Btn("➕  أضف باكج (ملف ZIP)", 322, 486, 290, 44, false);
            btnZip.Click += (s, e) => AddZip();

            btnFolder = Btn("📂  أضف من مجلد", 28, 486, 286, 44, false);
            btnFolder.Click += (s, e) => AddFolder();

            // سحب ملف الباكج على النافذة مباشرة
            AllowDrop = true;
            // The window accepts a drop only when the payload carries file paths, and it shows a
            // copy cursor for it.
            DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            DragDrop += delegate(object s, DragEventArgs e)
            {
                string[] d = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (d == null || d.Length == 0) return;
                // Only the first dropped path is used. A directory is checked before the .zip
                // extension, so a folder whose name ends in ".zip" is still imported as a folder.
                string p = d[0];
                if (Directory.Exists(p)) AddFolderPath(p);
                else if (p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) AddZipFile(p);
                else MessageBox.Show(this, "أفلت ملف الباكج (ZIP) أو مجلد الباكج.", "OBTARIO");
            };

            ResumeLayout(false);
            Reload();

            // The update check starts only after the window is first shown. Its callback places a
            // banner at y 534, below the last button row, which ends at 530.
            Shown += delegate
            {
                UpdateCheck.Start(this, delegate(string v, string u)
                {
                    UpdateCheck.Banner(this, new Rectangle(28, 534, 584, 22), cA, v, u);
                });
            };
        }

        // الشريط العلوي الداكن الصلب
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try
            {
                int dark = 1;
                // A nonzero result from the attribute 20 call makes it retry with attribute 19,
                // using the same value of 1. Any exception is swallowed so the window still opens.
                if (DwmSetWindowAttribute(Handle, 20, ref dark, 4) != 0)
                    DwmSetWindowAttribute(Handle, 19, ref dark, 4);
                int col = ColorTranslator.ToWin32(cBg);
                DwmSetWindowAttribute(Handle, 35, ref col, 4);
            }
            catch { }
        }

        /// <summary>
        /// Creates a transparent right-to-left label, adds it to the form, and returns it so the
        /// caller can change its text later. UseMnemonic is off, so an "&amp;" in the text shows
        /// literally.
        /// </summary>
        private Label Lbl(string t, int x, int y, int w, int h, Font f, Color c)
        {
            Label l = new Label();
            l.Text = t;
            l.Bounds = new Rectangle(x, y, w, h);
            l.Font = f;
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
            l.RightToLeft = RightToLeft.Yes;
            l.UseMnemonic = false;
            Controls.Add(l);
            return l;
        }

        private Button Btn(string t, int x, int y, int w, int h, bool primary)
        {
            Button b = new Button();
            b.Text = t;
            b.Bounds = new Rectangle(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            b.RightToLeft = RightToLeft.Yes;
            b.Font = new Font("Segoe UI", primary ? 13 : 10.5f, FontStyle.Bold);
            b.UseMnemonic = false;
            // The primary button is filled with the accent colour and its text uses the background
            // colour. Secondary buttons use the field colour with a border tinted toward accent2.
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
            Controls.Add(b);
            return b;
        }

        private void PaintHeader(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = header.ClientRectangle;
            // k scales the drawing to the header width relative to its 640 px design width. At 96
            // DPI, k is 1.
            float k = r.Width / 640f;

            using (LinearGradientBrush bg = new LinearGradientBrush(r,
                Mix(cBg, cB, 0.35), cBg, 0f)) g.FillRectangle(bg, r);
            using (LinearGradientBrush gl = new LinearGradientBrush(
                new Rectangle(0, r.Bottom - 3, r.Width, 3), cA, cB, 0f))
                g.FillRectangle(gl, 0, r.Bottom - 2, r.Width, 2);

            // The emblem centre sits 80k from the right edge. With a width of 640 it lands at cx
            // 560 with radius 46.
            float cx = r.Right - 80f * k, cy = r.Height / 2f, R = 46f * k;
            // The six vertices are 60° apart, starting at i = 0 with sin 0 and cos 0, which puts
            // the first vertex straight above the centre, so the hexagon points up.
            PointF[] hex = (from i in Enumerable.Range(0, 6)
                            select new PointF(
                                cx + R * (float)Math.Sin(i * Math.PI / 3),
                                cy - R * (float)Math.Cos(i * Math.PI / 3))).ToArray();
            using (LinearGradientBrush hb = new LinearGradientBrush(
                new RectangleF(cx - R, cy - R, 2 * R, 2 * R), cA, cB, 45f))
                g.FillPolygon(hb, hex);
            // A copy shrunk to 82% about the centre is filled with the background, which leaves
            // only a gradient ring of the outer hexagon visible.
            PointF[] inner = (from p in hex
                              select new PointF(cx + (p.X - cx) * 0.82f, cy + (p.Y - cy) * 0.82f)).ToArray();
            using (SolidBrush ib = new SolidBrush(cBg)) g.FillPolygon(ib, inner);

            // The bolt is drawn in units of R/21 so it scales with the emblem. With R = 46, u ≈
            // 2.19, so the bolt spans about ±27 px vertically.
            float u = R / 21f;
            PointF[] bolt = {
                new PointF(cx + 2.8f*u, cy - 12.5f*u), new PointF(cx - 7.5f*u, cy + 2f*u),
                new PointF(cx - 0.9f*u, cy + 2f*u),   new PointF(cx - 3.1f*u, cy + 12.5f*u),
                new PointF(cx + 7.5f*u, cy - 2.2f*u), new PointF(cx + 0.8f*u, cy - 2.2f*u) };
            using (LinearGradientBrush bb = new LinearGradientBrush(
                new RectangleF(cx - R, cy - R, 2 * R, 2 * R), cA, cB, 45f))
                g.FillPolygon(bb, bolt);

            // Text is right-aligned up to 22k left of the hexagon. With the defaults, tx = 560 −
            // 46 − 22 = 492.
            int tx = (int)(cx - R - 22f * k);
            TextFormatFlags f = TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            using (Font big = new Font("Segoe UI", 26, FontStyle.Bold))
                TextRenderer.DrawText(g, "OBTARIO", big,
                    new Rectangle(0, (int)(28f * k), tx, (int)(52f * k)), cText, f);
            using (Font sub = new Font("Segoe UI", 11.5f))
                TextRenderer.DrawText(g, "ركّب هويتك على OBS وتويتش وكيك وتيك توك — بضغطة",
                    sub, new Rectangle(0, (int)(86f * k), tx, (int)(26f * k)), cA,
                    f | TextFormatFlags.RightToLeft);
        }

        private void DrawItem(object s, DrawItemEventArgs e)
        {
            // The list raises DrawItem with index −1 when it has no items, so there is nothing to
            // draw in that case.
            if (e.Index < 0) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush bg = new SolidBrush(sel ? Mix(cField, cA, 0.22) : cField))
                e.Graphics.FillRectangle(bg, e.Bounds);
            string dir = items[e.Index];
            string name = Path.GetFileName(dir);
            // The display name falls back to the folder name when install.cfg is missing or fails
            // to load.
            try { name = Cfg.LoadFile(Path.Combine(dir, "install.cfg")).Name; } catch { }
            // Inflate(−14, 0) adds 14 px of horizontal padding. The bold title takes y+2 to y+24,
            // and the path line takes y+22 to y+38 inside the 40 px row.
            Rectangle r = e.Bounds; r.Inflate(-14, 0);
            using (Font title = new Font("Segoe UI", 12, FontStyle.Bold), path = new Font("Segoe UI", 8))
            {
                TextRenderer.DrawText(e.Graphics, "◆  " + name,
                    title,
                    new Rectangle(r.X, r.Y + 2, r.Width, 22),
                    sel ? cA : cText, TextFormatFlags.Right | TextFormatFlags.RightToLeft);
                TextRenderer.DrawText(e.Graphics, dir, path,
                    new Rectangle(r.X, r.Y + 22, r.Width, 16), cMuted,
                    TextFormatFlags.PathEllipsis | TextFormatFlags.Right);
            }
        }

        public void Reload()
        {
            // The path list is replaced as a whole, and the ListBox is rebuilt from it, so indexes
            // in both stay aligned.
            items = Studio.Recent();
            list.Items.Clear();
            foreach (string d in items) list.Items.Add(d);
            if (items.Count > 0) list.SelectedIndex = 0;
            // The open button is always enabled, even with no packages. In that case OpenSelected
            // sends the click to AddZip, which is why the caption becomes a prompt to choose a
            // ZIP. This also re-enables the button after AddZipFile disabled it.
            btnOpen.Enabled = true;
            btnOpen.Text = items.Count == 0 ? "📦  اختار ملف الباكج (ZIP)" : "افتح الباكج";
            lblInfo.Text = items.Count == 0
                ? "ما عندك باكج للحين. اضغط الزر واختار ملف الباكج (مثل «Nova Stream Package.zip») — أو اسحب الملف وأفلته هني."
                : "اختار الباكج واضغط «افتح الباكج» — أو دبل كلك عليه. تقدر تسحب باكج جديد وتفلته هني.";
        }

        public void OpenFirst()
        {
            // Does nothing when the list is empty. It does not fall through to the file picker the
            // way OpenSelected does.
            if (items.Count > 0) { list.SelectedIndex = 0; OpenSelected(); }
        }

        private void OpenSelected()
        {
            if (items.Count == 0) { AddZip(); return; }
            // Falls back to the first row when nothing is selected, so the index used below is
            // never negative.
            if (list.SelectedIndex < 0) list.SelectedIndex = 0;
            try { Studio.Open(this, items[list.SelectedIndex]); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "ما قدرت أفتح الباكج: " + ex.Message, "OBTARIO");
            }
        }

        private void AddZip()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "باكج OBTARIO (*.zip)|*.zip";
                dlg.Title = "اختار ملف الباكج (ZIP)";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                AddZipFile(dlg.FileName);
            }
        }

        // فكّ الـ ZIP يشتغل بخيط ثاني ويعرض مراحل واضحة — ما يصير مؤشر ما يتحرك
        private void AddZipFile(string zip)
        {
            // All three buttons and the drop stay off while the import runs, so a second import
            // cannot start. The open button comes back through Reload.
            btnZip.Enabled = btnFolder.Enabled = btnOpen.Enabled = AllowDrop = false;
            lblInfo.ForeColor = cA;
            // IsBackground lets the process exit without waiting for an unfinished extraction.
            new Thread(delegate()
            {
                string dir = null; Exception err = null;
                // Each progress message is marshalled to the UI thread, because lblInfo must not
                // be touched from this worker.
                try { dir = Studio.ImportZip(zip, delegate(string s) { BeginInvoke(new Action(delegate() { lblInfo.Text = s; })); }); }
                catch (Exception ex) { err = ex; }
                // All completion work, success or failure, runs on the UI thread after the import
                // returns or throws; a window already closed has nothing left to show.
                try { BeginInvoke(new Action(delegate()
                {
                    btnZip.Enabled = btnFolder.Enabled = AllowDrop = true; lblInfo.ForeColor = cMuted;
                    Reload();
                    if (err != null)
                    {
                        // A UserError message is shown unchanged. An InvalidDataException gets a
                        // fixed message saying the ZIP is incomplete or damaged. Anything else is
                        // shown with a generic prefix.
                        string msg = (err is UserError) ? err.Message
                            : (err is InvalidDataException) ? "ملف الـ ZIP ناقص أو خربان (يمكن التحميل ما كمل). حمّله من جديد وجرب."
                            : "ما قدرت أفك الباكج: " + err.Message;
                        MessageBox.Show(this, msg, "OBTARIO", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                    }
                    // Remembered first, the new package is the row Reload selects, so OpenSelected
                    // opens it and reports a failure to open.
                    else { Studio.Remember(dir); Reload(); OpenSelected(); }
                })); }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        private void AddFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "اختار مجلد الباكج (اللي فكيت ضغطه)";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                AddFolderPath(dlg.SelectedPath);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Any exception from import, remember or open is reported in one
        /// right-to-left warning box.
        /// </summary>
        private void AddFolderPath(string path)
        {
            try
            {
                string d = Studio.ImportFolder(path);
                Studio.Remember(d); Reload();
                Studio.Open(this, d);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "OBTARIO", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
        }
    }
}
