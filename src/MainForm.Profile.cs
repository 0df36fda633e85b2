/*
 * The main window's profile page and alerts page. The profile page lists a platform's assets from
 * Assets.Find, one row each with its picture, kind, name and Status label, and for panels the
 * Title and Link to be used. Twitch and Kick rows are uploaded by TwitchAuto or KickAuto on a
 * background thread, which marks each row; TikTok has no automation, so its vertical assets are
 * only shown, with their folder a click away. The alerts page runs SeAuto or SlAuto on the
 * package's first donation set, saves the links in the package's Store and places them into OBS
 * through ObsAlerts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ObtaRio
{
    internal partial class MainForm
    {
        private static readonly string[] Plats = { "Twitch", "Kick", "TikTok" };
        private string plat;
        private List<Asset> assets = new List<Asset>();
        /// <summary>
        /// The Title and Link boxes of each panel row, read into the asset when the upload starts.
        /// </summary>
        private Dictionary<Asset, TextBox[]> panelBoxes = new Dictionary<Asset, TextBox[]>();
        private List<Button> platBtns = new List<Button>();
        private DPanel rows;
        private Label lblPlat, lblPStatus, lblPResult;
        private Button btnUpload, btnFolder;

        private Label lblSe, lblSl, lblClips, lblAStatus, lblAResult;
        private Button btnSe, btnSl;

        // ---------------- profile page ----------------

        private void BuildProfile(DPanel p)
        {
            for (int i = 0; i < Plats.Length; i++)
            {
                string pl = Plats[i];
                Button b = Btn(p, pl, 472 - i * 222, 4, 200, 34, false);
                b.Click += (s, e) => ShowPlat(pl);
                platBtns.Add(b);
            }
            lblPlat = Lbl(p, "", 28, 44, 644, 24, new Font("Segoe UI", 9.5f), cMuted);
            rows = new DPanel();
            rows.Bounds = new Rectangle(28, 72, 644, 378);
            rows.BackColor = cField;
            rows.AutoScroll = true;
            p.Controls.Add(rows);
            btnUpload = Btn(p, "", 200, 460, 472, 48, true);
            btnUpload.Click += (s, e) => Upload();
            btnFolder = Btn(p, "افتح مجلد صور تيك توك", 200, 460, 472, 48, true);
            btnFolder.Click += delegate { try { Process.Start(Assets.PlatformDir(Program.Root, "TikTok")); } catch { } };
            lblPStatus = Lbl(p, "", 28, 514, 644, 24, Font, cText);
            lblPResult = Lbl(p, "", 28, 538, 644, 34, new Font("Segoe UI", 9), cMuted);
            ShowPlat("Twitch");
        }

        private void ShowPlat(string want)
        {
            plat = Plats.FirstOrDefault(x => string.Equals(x, want, StringComparison.OrdinalIgnoreCase)) ?? "Twitch";
            for (int i = 0; i < Plats.Length; i++) Highlight(platBtns[i], Plats[i] == plat);
            bool tiktok = plat == "TikTok";
            btnUpload.Text = "ارفع على " + plat;
            btnUpload.Visible = !tiktok;
            btnFolder.Visible = tiktok;
            lblPStatus.Text = lblPResult.Text = "";
            lblPlat.Text = tiktok
                ? "تيك توك ما فيه رفع تلقائي — ارفع الصور والفيديوهات هذي بنفسك من التطبيق."
                : "سجّل دخولك في نافذة المتصفح اللي بتنفتح، والباقي علي. عدّل عنوان ورابط كل بانل قبل الرفع.";

            assets = Assets.Find(Program.Root, plat, cfg);
            panelBoxes.Clear();
            rows.SuspendLayout();
            foreach (Control c in rows.Controls.Cast<Control>().ToList()) c.Dispose();
            int y = 0;
            foreach (Asset a in assets) y += Row(a, y);
            if (assets.Count == 0) Lbl(rows, "ما لقيت صور " + plat + " في الباكج.", 12, 12, 600, 24, Font, cMuted);
            rows.ResumeLayout();
            btnUpload.Enabled = assets.Count > 0;
        }

        /// <summary>
        /// Adds one asset's row at y inside the scrolling list and returns its height.
        /// </summary>
        private int Row(Asset a, int y)
        {
            bool panel = a.Kind == "panel" && plat != "TikTok";
            DPanel r = new DPanel();
            r.Bounds = new Rectangle(0, y, 620, panel ? 100 : 68);
            r.BackColor = rows.Controls.Count % 2 == 0 ? cField : Mix(cField, cText, 0.04);
            rows.Controls.Add(r);
            PictureBox pic = new PictureBox();
            pic.Bounds = new Rectangle(512, 6, 100, 56);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = cBg;
            // The picture is read into memory, so the file is not held open.
            string img = a.Thumb ?? a.File;
            try { pic.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(img))); } catch { }
            r.Controls.Add(pic);
            Lbl(r, a.KindLabel, 200, 8, 302, 24, new Font("Segoe UI", 10.5f, FontStyle.Bold), cText);
            Lbl(r, a.Name, 200, 34, 302, 22, new Font("Segoe UI", 9), cMuted);
            a.Status = Lbl(r, "", 8, 8, 186, 24, Font, cMuted);
            if (panel)
            {
                if (a.Title == "") a.Title = a.Name;
                TextBox t = Box(r, a.Title, 322, 66, 290), l = Box(r, a.Link, 8, 66, 306);
                t.RightToLeft = RightToLeft.Yes;
                panelBoxes[a] = new[] { t, l };
            }
            return r.Height + 2;
        }

        private void Mark(Asset a, int st)
        {
            if (a.Status == null) return;
            a.Status.Text = st == 0 ? "⏳ أرفع..." : st == 1 ? "✔ تم" : "✖ ما زبط";
            a.Status.ForeColor = st == 0 ? cText : st == 1 ? cA : cWarn;
        }

        private void Upload()
        {
            foreach (var kv in panelBoxes) { kv.Key.Title = kv.Value[0].Text.Trim(); kv.Key.Link = kv.Value[1].Text.Trim(); }
            foreach (Asset a in assets) a.Status.Text = "";
            List<Asset> items = assets;
            string on = plat;
            SetBusy(true);
            lblPStatus.ForeColor = cText;
            lblPResult.Text = "";
            Action<string> say = s => BeginInvoke(new Action(delegate() { lblPStatus.Text = s; }));
            Action<Asset, int> mark = (a, st) => BeginInvoke(new Action(delegate() { Mark(a, st); }));
            new Thread(delegate()
            {
                Exception err = null;
                int ok = 0, bad = 0; string log = null;
                try
                {
                    if (on == "Kick")
                    {
                        KickAuto k = new KickAuto(say, mark);
                        try { k.Run(items); } finally { ok = k.Ok; bad = k.Bad; log = k.LogPath; }
                    }
                    else
                    {
                        TwitchAuto t = new TwitchAuto(say, mark);
                        try { t.Run(items); } finally { ok = t.Ok; bad = t.Bad; log = t.LogPath; }
                    }
                }
                catch (Exception ex) { err = ex; }
                BeginInvoke(new Action(delegate()
                {
                    SetBusy(false);
                    if (err != null) { lblPStatus.ForeColor = cWarn; lblPStatus.Text = err is UserError ? err.Message : "ما زبط الرفع: " + err.Message; }
                    lblPResult.Text = "انرفع " + ok + "، وما زبط " + bad + " — السجل: " + log;
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// While a browser job runs, every button that starts another one is off.
        /// </summary>
        private void SetBusy(bool on)
        {
            foreach (Button b in platBtns.Concat(tabs).Concat(new[] { btnUpload, btnSe, btnSl })) b.Enabled = !on;
            if (!on) btnUpload.Enabled = assets.Count > 0;
        }

        // ---------------- alerts page ----------------

        private void BuildAlerts(DPanel p)
        {
            Font small = new Font("Segoe UI", 9.5f);
            Lbl(p, "تنبيهات الدونيشن", 28, 8, 644, 28, new Font("Segoe UI", 12, FontStyle.Bold), cA);
            Lbl(p, "أرفع فيديوهات الدونيشن اللي في الباكج وأسوي التنبيهات في حسابك، وأحط رابطها في OBS. أول مرة تسجّل دخولك في نافذة المتصفح.",
                28, 38, 644, 44, small, cMuted);
            lblClips = Lbl(p, "", 28, 84, 644, 24, small, cText);
            btnSe = Btn(p, "StreamElements — تويتش وكيك", 312, 120, 360, 48, true);
            btnSe.Click += (s, e) => Alerts(true);
            lblSe = Lbl(p, "", 28, 132, 276, 24, small, cMuted);
            btnSl = Btn(p, "Streamlabs — الدونيشن والمتابعة", 312, 180, 360, 48, true);
            btnSl.Click += (s, e) => Alerts(false);
            lblSl = Lbl(p, "", 28, 192, 276, 24, small, cMuted);
            lblAStatus = Lbl(p, "", 28, 244, 644, 24, Font, cText);
            lblAResult = Lbl(p, "", 28, 272, 644, 70, small, cMuted);
            var sets = Donations.Sets(Package.Locate(cfg));
            int n = sets.Count > 0 ? Donations.Files(sets[0]).Count : 0;
            lblClips.Text = "فيديوهات الدونيشن في الباكج: " + n;
            ShowSaved();
        }

        private void ShowSaved()
        {
            Store st = Saved();
            Func<string, string> on = k => st.Get(k, "") != "" ? "✔" : "—";
            lblSe.Text = "محفوظ: تويتش " + on("se|twitch") + "   كيك " + on("se|kick");
            lblSl.Text = "محفوظ: رابط الويدجت " + on("sl|url");
            // A new link fills the install page's alerts field when it is still empty.
            if (tbAlerts.Text.Trim() == "") tbAlerts.Text = SavedAlerts(st);
        }

        /// <summary>
        /// Runs StreamElements (se) or Streamlabs on the first donation set, saves the links and
        /// places them into OBS; a package without a set gives the provider's own no-clips message.
        /// </summary>
        private void Alerts(bool se)
        {
            SetBusy(true);
            lblAStatus.ForeColor = cText;
            lblAResult.Text = "";
            Action<string> say = s => BeginInvoke(new Action(delegate() { lblAStatus.Text = s; }));
            new Thread(delegate()
            {
                Exception err = null; string msg = null, log = null;
                try
                {
                    var sets = Donations.Sets(Package.Locate(cfg));
                    var files = sets.Count > 0 ? Donations.Files(sets[0]) : new List<DonationFile>();
                    Store st = Saved();
                    if (se)
                    {
                        SeAuto r = new SeAuto(say);
                        log = r.LogPath;
                        var results = r.Run(cfg, files);
                        foreach (var x in results) st.Set("se|" + x.Provider, x.Url ?? "");
                        st.Save();
                        msg = ObsAlerts.Apply(ObsEnv.Detect(), results);
                    }
                    else
                    {
                        SlAuto r = new SlAuto(say);
                        log = r.LogPath;
                        string url = r.Run(cfg, files);
                        st.Set("sl|url", url);
                        st.Save();
                        msg = ObsAlerts.ApplyExtra(ObsEnv.Detect(), "Alerts - Streamlabs", url);
                    }
                }
                catch (Exception ex) { err = ex; }
                BeginInvoke(new Action(delegate()
                {
                    SetBusy(false);
                    ShowSaved();
                    if (err != null) { lblAStatus.ForeColor = cWarn; lblAStatus.Text = err is UserError ? err.Message : "ما زبط: " + err.Message; }
                    else { lblAStatus.ForeColor = cA; lblAStatus.Text = "✔ انحفظت الروابط."; }
                    lblAResult.Text = (msg != null ? msg + "\n" : "") + (log != null ? "السجل: " + log : "");
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// After a live install, places the saved Kick and Streamlabs links in the running OBS, as
        /// ObsAlerts promises; the Twitch link is already the alerts field. A Streamlabs link that
        /// is itself the alerts field gets no second source.
        /// </summary>
        private string PlaceSaved(ObsEnv env, string alerts, Action<string> log)
        {
            Store st = Saved();
            string kick = st.Get("se|kick", ""), sl = st.Get("sl|url", "");
            var notes = new List<string>();
            try { if (kick != "") notes.Add(ObsAlerts.Apply(env, new List<SeChannelResult> { new SeChannelResult { Provider = "kick", Url = kick } })); }
            catch (Exception ex) { notes.Add("رابط كيك: " + ex.Message); }
            try { if (sl != "" && sl != alerts) notes.Add(ObsAlerts.ApplyExtra(env, "Alerts - Streamlabs", sl)); }
            catch (Exception ex) { notes.Add("رابط Streamlabs: " + ex.Message); }
            foreach (string n in notes) log("saved links: " + n);
            return notes.Count == 0 ? null : string.Join("\n", notes);
        }
    }
}
