/*
 * Checks a remote JSON manifest once on a background thread. When it names a version newer than
 * the running one, the version and a download link go to a callback on the UI thread. Start does
 * the request, parsing and comparison and swallows every failure. Banner builds the clickable
 * right-to-left label a caller can show from that callback.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ObtaRio
{
    // Tells the viewer that a newer build exists, via an HTTPS manifest on our own site.
    // Silent when offline, when equal/older, or when disabled — a bystander must never see a
    // dialog because a check failed. Fires once.
    internal static class UpdateCheck
    {
        public const string Url = "https://updates.example/version.json";
        public const string DefaultLink = "https://updates.example/download.html";

        public static void Start(Control host, Action<string, string> onNewer)
        {
            // A dev can opt out (e.g. when running off a checkout). Not a user-facing setting.
            if (Environment.GetEnvironmentVariable("BUZZ_NO_UPDATE_CHECK") == "1") return;
            // The request runs off the UI thread; IsBackground lets the process exit without
            // waiting for it.
            new Thread(delegate ()
            {
                try
                {
                    // OR-ing in TLS 1.2 keeps the protocols already enabled while letting a .NET
                    // Framework 4.5 process reach a server that requires 1.2.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    var req = (HttpWebRequest)WebRequest.Create(Url);
                    // Three seconds each for connecting and reading, so a stalled server ends the
                    // thread quickly instead of leaving it hanging.
                    req.Timeout = 3000; req.ReadWriteTimeout = 3000;
                    req.UserAgent = "OBTARIO/" + AppInfo.Version;
                    // Bypasses any cached copy so a newly published manifest is seen.
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    string json;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) json = r.ReadToEnd();

                    var doc = new JavaScriptSerializer().DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
                    // The manifest must be a JSON object whose version field Version.TryParse
                    // accepts; anything else ends quietly.
                    if (doc == null || !doc.ContainsKey("version")) return;
                    string v = Convert.ToString(doc["version"]);
                    Version remote;
                    if (!Version.TryParse(v, out remote)) return;

                    // Compare Major.Minor.Build only — never Revision. Windows can stamp a download with
                    // a Revision the published file doesn't have, and that would cry "update" for nothing.
                    Version local = AppInfo.Ver;
                    if (new Version(remote.Major, remote.Minor, Math.Max(0, remote.Build))
                        <= new Version(local.Major, local.Minor, Math.Max(0, local.Build))) return;

                    string link = doc.ContainsKey("url") ? Convert.ToString(doc["url"]) : null;
                    // A url that is missing, empty or not https is replaced with DefaultLink.
                    if (string.IsNullOrEmpty(link) || !link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        link = DefaultLink;

                    // BeginInvoke runs the callback on the thread that owns host. A disposed host
                    // gets no callback, and any exception from BeginInvoke is caught like the
                    // rest.
                    if (!host.IsDisposed)
                        host.BeginInvoke((Action)delegate { onNewer(v, link); });
                }
                catch { /* offline / manifest missing / bad JSON — say nothing */ }
            }) { IsBackground = true }.Start();
        }

        // A quiet one-line LinkLabel to drop onto a form; clicking it opens the download page.
        public static LinkLabel Banner(Control parent, Rectangle bounds, Color color, string version, string link)
        {
            var b = new LinkLabel();
            b.Text = "⬆  نسخة جديدة " + version + " متوفرة — اضغط هني تحمّلها";
            b.Bounds = bounds;
            // Right-to-left with right alignment to suit the Arabic text.
            b.RightToLeft = RightToLeft.Yes; b.TextAlign = ContentAlignment.MiddleRight;
            b.LinkColor = color; b.ActiveLinkColor = color; b.VisitedLinkColor = color;
            b.BackColor = Color.Transparent;
            b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            // With mnemonics off, an ampersand in the version text is shown as is instead of
            // becoming a shortcut key.
            b.LinkBehavior = LinkBehavior.HoverUnderline; b.UseMnemonic = false;
            // Opens the link through the shell, i.e. the default browser; a failure to launch is
            // ignored.
            b.LinkClicked += delegate { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }); } catch { } };
            // BringToFront puts the label above controls already on parent.
            parent.Controls.Add(b); b.BringToFront();
            return b;
        }
    }
}
