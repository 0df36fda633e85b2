/*
 * Run is the only entry point. It attaches to a debuggable browser on a fixed port, or starts one,
 * and waits until the session passes an authenticated API check. It then uploads each donation
 * video, writes the global tipping alert once and saves one named variation per tier, and finally
 * does the same for the follow, sub and raid videos. All page work goes through the __sl helper
 * object that Inject installs, so Inject must run again before any __sl call that follows a
 * navigation. The cdp connection is shared state: Connect sets it, and Run disposes it whether it
 * returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObtaRio
{
    // Streamlabs Alert Box automation. Runs IN the customer's normal browser; the customer logs in
    // themselves, everything else is done unattended. Each donation tier becomes its own alert
    // variation whose image/video is that tier's render — tier routing stays Streamlabs' own engine.
    // Follows, subscriptions and raids are separate alert boxes and get the package's full-screen videos.
    internal class SlAuto
    {
        /// <summary>
        /// Set by Connect. Every other method uses it without a null check, so Connect must run
        /// first.
        /// </summary>
        private Cdp cdp;
        /// <summary>
        /// Receives short user-facing status text. These messages are not written to the log.
        /// </summary>
        private Action<string> say;
        /// <summary>
        /// Fixed once per instance in the constructor, so every Log call during a run rewrites this
        /// same file.
        /// </summary>
        public string LogPath;

        /// <summary>
        /// Used both for the launch flag and for finding page targets. An already-open browser is
        /// only found if it listens on this same port.
        /// </summary>
        internal const int PORT = 9333;
        /// <summary>
        /// The size limit is raised because whole videos travel as base64 inside serialized
        /// strings. With the default limit of about two million characters, Serialize would throw
        /// on large files.
        /// </summary>
        static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Turns any string, with null treated as empty, into a quoted JSON string literal. This
        /// lets values be spliced into the JavaScript expressions passed to cdp.Eval without
        /// breaking the script.
        /// </summary>
        static string Q(string s) { return J.Serialize(s ?? ""); }

        // One boot script. Everything runs INSIDE the customer's own logged-in browser: same
        // cookies, same CSRF token. One API call per request, body assembled here as JSON.
        const string SL_JS = @"(function(){
if(window.__sl&&window.__sl.v===4)return 'ok';
var H=function(){var m=document.querySelector('meta[name=""csrf-token""]');return {'X-CSRF-TOKEN':m?m.content:'','X-Requested-With':'XMLHttpRequest','Accept':'application/json'};};
var api=async function(path,opt){opt=opt||{};opt.credentials='include';opt.headers=Object.assign(H(),opt.headers||{});var r=await fetch('/api/v5/'+path,opt);var t=await r.text();if(!r.ok)throw new Error(path+' '+r.status+' '+t.slice(0,200));return t?JSON.parse(t):{};};
var sleep=function(ms){return new Promise(function(r){setTimeout(r,ms);});};
var fileUrl=function(f){return f&&(f.url||f.href||(f.file&&f.file.url))||'';};
var fname=function(f){return f&&(f.original_filename||f.filename||f.name||(f.file_path||'').split('/').pop()||'');};
window.__sl={v:4,
logged:async function(){try{var r=await fetch('/api/v5/widgets/alert-box',{credentials:'include',headers:H()});return r.ok;}catch(e){return false;}},
upload:async function(name,b64,mime){var bin=atob(b64);var u8=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)u8[i]=bin.charCodeAt(i);var blob=new Blob([u8],{type:mime});
  var ou=URL.createObjectURL(blob);var dur=await new Promise(function(res){var v=document.createElement('video');v.preload='metadata';v.onloadedmetadata=function(){res(isFinite(v.duration)?v.duration:0);};v.onerror=function(){res(0);};v.src=ou;setTimeout(function(){res(0);},8000);});URL.revokeObjectURL(ou);
  var list=((await api('modules/media/gallery/files')).data||{}).files||[];
  var ex=list.filter(function(f){return fname(f)===name&&!f.processing&&fileUrl(f);})[0];
  if(ex)return JSON.stringify({url:fileUrl(ex),duration:dur,reused:true});
  var fd=new FormData();fd.append('files[]',blob,name);
  var j=await api('modules/media/gallery/files',{method:'POST',body:fd});
  var up=(j.data||[])[0]||{};
  for(var k=0;k<40&&!(fileUrl(up)&&!up.processing);k++){await sleep(1500);list=((await api('modules/media/gallery/files')).data||{}).files||[];up=list.filter(function(f){return (up.id&&f.id===up.id)||fname(f)===name;})[0]||up;}
  return JSON.stringify({url:fileUrl(up),duration:dur,raw:fileUrl(up)?'':JSON.stringify(up).slice(0,300)});},
save:async function(body){var b=JSON.parse(body);var all=(await api('widgets/alert-box/variations')).data||{};var ex=(all.donation_variations||[]).filter(function(v){return v.name===b.name;})[0];
  if(ex){b.uuid=ex.uuid;await api('widgets/alert-box/variations/'+ex.uuid,{method:'PUT',headers:{'Content-Type':'application/json'},body:JSON.stringify(b)});return 'updated '+ex.uuid;}
  var r=await api('widgets/alert-box/variations',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(b)});return 'created '+((r.data||{}).uuid||'');},
base:async function(patch){var a=await api('widgets/alert-box');var t=Object.assign({},a.data.settings.global.tipping,JSON.parse(patch));delete t.donation_variations;
  await api('widgets/alert-box',{method:'PUT',headers:{'Content-Type':'application/json'},body:JSON.stringify({global:{tipping:t}})});return 'ok';},
section:async function(pl,sec,patch){var a=await api('widgets/alert-box');var cur=((a.data.settings.platforms||{})[pl]||{})[sec];if(!cur)return 'nosection';
  var t=Object.assign({},cur,JSON.parse(patch));Object.keys(t).forEach(function(k){if(/variations$/.test(k))delete t[k];});
  var body={platforms:{}};body.platforms[pl]={};body.platforms[pl][sec]=t;
  await api('widgets/alert-box',{method:'PUT',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)});return 'ok';},
vars:async function(listKey,hrefs,common){var h=JSON.parse(hrefs),c=JSON.parse(common);var all=(await api('widgets/alert-box/variations')).data||{};var n=0;
  for(var v of (all[listKey]||[])){var gift=/GIFT|COMMUNITY/.test(v.condition);var hr=gift?h.gift:h.sub;if(!hr)continue;
    var b=JSON.parse(JSON.stringify(v));delete b.conditions;b.settings=Object.assign({},b.settings,{layout:'banner',positioningMode:'manual',duration:gift?c.giftMs:c.subMs});
    b.settings.image=Object.assign({},b.settings.image||{},{href:hr,size:100,x:50,y:50,volume:100});
    b.settings.text=Object.assign({},b.settings.text||{},{format:'{name}',x:50,y:c.y,size:c.size,font:'Cairo',thickness:800,color:'#FFFFFF',color2:c.accent,animation:''});
    b.settings.sound={href:'',volume:0};
    await api('widgets/alert-box/variations/'+v.uuid,{method:'PUT',headers:{'Content-Type':'application/json'},body:JSON.stringify(b)});n++;}
  return n;},
widgetUrl:async function(){var a=await api('widgets/alert-box');return (a.data||{}).widget_url||'';}
};return 'ok';})()";

        /// <summary>
        /// Only stores the callback and chooses the log path. No browser or network work happens
        /// until Run.
        /// </summary>
        public SlAuto(Action<string> say)
        {
            this.say = say;
            // The file name carries the start time to the second, and the folder sits under the
            // user's local application data.
            LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObtaRio", "logs", "streamlabs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        }

        /// <summary>
        /// The whole log is kept in memory, and each entry rewrites the complete file. The file on
        /// disk therefore always holds every line written so far.
        /// </summary>
        StringBuilder log = new StringBuilder();
        void Log(string s)
        {
            log.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + s);
            // Directory and write errors are swallowed, so a locked or unwritable log never stops
            // the install.
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); File.WriteAllText(LogPath, log.ToString(), Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Polls a page expression every 700 ms until it is truthy or ms elapses. The !!( ) wrap
        /// forces a boolean so only a real true counts. Evaluation errors, such as those during
        /// navigation, count as not yet. On timeout it returns false rather than throwing.
        /// </summary>
        bool WaitFor(string cond, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                try { if (true.Equals(cdp.Eval("!!(" + cond + ")"))) return true; } catch { }
                Thread.Sleep(700);
            }
            return false;
        }

        /// <summary>
        /// The first 1.5 s pause lets the old document go away, so its readyState is not taken for
        /// the new page's. It then waits up to 30 s for loading to complete, then pauses another
        /// 1.5 s for page scripts to start.
        /// </summary>
        void Go(string url)
        {
            Log("go " + url);
            // Navigation errors are ignored. Callers check the resulting location themselves.
            try { cdp.Send("Page.navigate", Builder.O("url", url), 20000); } catch { }
            Thread.Sleep(1500);
            WaitFor("document.readyState==='complete'", 30000);
            Thread.Sleep(1500);
        }

        void Connect()
        {
            // Prefers an existing debuggable tab already on streamlabs.com, then any page on the
            // port. It launches a browser only when neither is found.
            string pageWs = null;
            try { pageWs = Cdp.PageWs(PORT, "streamlabs.com"); } catch { }
            if (pageWs == null)
            {
                // any browser that is already open counts — don't open a second one
                try { pageWs = Cdp.PageWs(PORT); } catch { }
            }
            if (pageWs == null)
            {
                string browser = Cdp.FindBrowser();
                if (browser == null) throw new UserError("ما لقيت متصفح Edge أو Chrome على الجهاز.");
                // The launched browser uses its own profile folder, so its sign-in persists
                // between runs.
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", "browser");
                Directory.CreateDirectory(profile);
                // The English language flags keep the site in one language. The two background
                // switches keep page timers running while the window is hidden or covered, which
                // the upload polling in the helper relies on.
                var psi = new ProcessStartInfo(browser,
                    "--remote-debugging-port=" + PORT + " --lang=en-US --accept-lang=en-US,en --user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --new-window https://streamlabs.com/dashboard");
                psi.UseShellExecute = false;
                Process.Start(psi);
                // Polls up to 40 times at 500 ms, about 20 s, for the new browser to expose a page
                // target.
                for (int i = 0; i < 40 && pageWs == null; i++) { Thread.Sleep(500); try { pageWs = Cdp.PageWs(PORT); } catch { } }
            }
            if (pageWs == null) throw new UserError("ما قدرت أفتح نافذة المتصفح.");
            cdp = new Cdp();
            // Every later Eval runs in whatever document this one tab currently holds.
            cdp.Connect(pageWs);
            // Bringing the tab forward is best effort; a failure is ignored.
            try { cdp.Send("Page.bringToFront"); } catch { }
        }

        // Inject again whenever a new document loads — one live script, many page visits.
        void Inject()
        {
            // The script returns at once when window.__sl already has v 4, so repeat calls on the
            // same document cost nothing. Its api helper prefixes /api/v5/, sends cookies and the
            // page's csrf-token meta value, and parses an empty body as {}. On a non-2xx status it
            // throws with the status and the first 200 characters of the body, and that error
            // surfaces through Eval.
            cdp.Eval(SL_JS);
        }

        bool Logged()
        {
            // True only when the page's GET of the alert-box widget returns a 2xx status. Any
            // injection or evaluation error counts as not logged in.
            try { Inject(); return true.Equals(cdp.Eval("__sl.logged()")); } catch { return false; }
        }

        // The only step the customer does themselves: log in in their own window, then everything
        // else (upload, settings) is automated.
        void WaitLogin()
        {
            // Opening the alert box page first lets a session that is already signed in pass
            // straight through without a prompt.
            Go("https://streamlabs.com/dashboard#/alertbox");
            if (cdp.EvalS("location.host") == "streamlabs.com" && Logged()) return;
            say("سجّل دخول Streamlabs في نافذة المتصفح — أنتظرك...");
            // Navigates to the login page only when it is not already open, so an open login page
            // is not reloaded.
            if (!cdp.EvalS("location.href").Contains("streamlabs.com/login")) Go("https://streamlabs.com/login");
            // Waits up to 10 minutes, checking every 2.5 s. Leaving the loop needs both a
            // dashboard URL and a passing API check, so reaching the dashboard before the session
            // works does not end the wait.
            DateTime end = DateTime.Now.AddMinutes(10);
            while (true)
            {
                if (DateTime.Now > end) throw new UserError("ما تم تسجيل الدخول خلال 10 دقايق.");
                Thread.Sleep(2500);
                // Errors while the page is mid-navigation are ignored and retried on the next
                // tick.
                try
                {
                    if (cdp.EvalS("location.href").StartsWith("https://streamlabs.com/dashboard") && Logged()) break;
                }
                catch { }
            }
            // Waits briefly for the dashboard to settle, then installs the helper in the final
            // document.
            Thread.Sleep(2000);
            Inject();
        }

        /// <summary>
        /// Builds the JSON body that __sl.save sends for one tier. The name is also the key save
        /// matches on, so re-running updates the same variation instead of adding another. Tiers of
        /// 5 or less get condition data 0, so they match any donation amount. Duration is the
        /// length rounded to 0.1 s, with a floor of 3 s, in milliseconds. For example, 7.46 s gives
        /// 7500 and 2 s gives 3000.
        /// </summary>
        static string Variation(Cfg cfg, DonationFile f, string url, double seconds)
        {
            // Invariant culture keeps a dot separator in fractional amounts regardless of the
            // system locale.
            string a = f.Amount.ToString(CultureInfo.InvariantCulture);
            return J.Serialize(Builder.O("name", cfg.Name + " $" + a + " — " + f.Label,
                "condition", "MIN_DONATION_AMOUNT", "conditionData", f.Amount <= 5 ? 0 : f.Amount,
                "settings", Builder.O("layout", "banner", "positioningMode", "manual",
                    "showAnimation", "fadeIn", "hideAnimation", "fadeOut",
                    "text", Builder.O("format", "{name}", "animation", "none", "introAnimation", "none", "outroAnimation", "none",
                        "font", "Cairo", "size", 54, "thickness", 800, "color", "#FFFFFF", "color2", cfg.Get("accent", "#C9A15A"),
                        "x", 50, "y", cfg.Int("streamlabs_name_y", 59)),
                    "image", Builder.O("href", url, "size", 100, "x", 50, "y", 50, "volume", 100),
                    "sound", Builder.O("href", "", "volume", 0),
                    "duration", (int)(Math.Max(3, Math.Round(seconds, 1)) * 1000),
                    "textDelay", 0,
                    "customHtmlEnabled", false, "customHtml", "", "customJs", "", "customCss", "", "customJson", null,
                    "donationClippingEnabled", true),
                "type", "donation", "paused", false));
        }

        /// <summary>
        /// __sl.upload first reads the video duration from a detached video element. It gets 0 if
        /// the metadata fails to load or takes over 8 s. If the gallery already holds a same-named
        /// file that has a URL and is not processing, it returns that file. Otherwise it posts the
        /// blob and re-reads the gallery every 1.5 s, up to 40 times (about 60 s), until the file
        /// has a URL and has finished processing.
        /// </summary>
        string Upload(string file, out double seconds)
        {
            // The whole file is held in memory as bytes and again as base64 text, which is about a
            // third larger, and is embedded in the evaluated script.
            string b64 = Convert.ToBase64String(File.ReadAllBytes(file));
            Inject();
            string mime = file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? "video/mp4" : "video/webm";
            // The 300000 ms timeout covers the transfer, the duration check and the processing
            // poll together. The page returns its result as a JSON string, which is parsed here.
            var up = J.DeserializeObject(cdp.EvalS("__sl.upload(" + Q(Donations.UploadName(file)) + "," + Q(b64) + "," + Q(mime) + ")", 300000)) as Dictionary<string, object>;
            string url = up["url"] as string;
            // An empty url means processing had not finished within the poll. In that case raw
            // holds up to 300 characters of the last file record.
            if (string.IsNullOrEmpty(url)) throw new Exception("upload gave no url: " + (up.ContainsKey("raw") ? up["raw"] : ""));
            seconds = Convert.ToDouble(up["duration"], CultureInfo.InvariantCulture);
            if (seconds <= 0) seconds = Donations.WebmSeconds(file); // the browser could not read the duration
            if (seconds <= 0) seconds = 8;                            // last resort
            // The reused key appears only when an existing gallery file was returned, so its
            // presence alone picks the wording.
            Log((up.ContainsKey("reused") ? "reused " : "uploaded ") + Path.GetFileName(file) + " (" + seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s)");
            return url;
        }

        // The files the follow / sub / gift / raid alerts play — one full-screen file each.
        static Dictionary<string, string> AlertFiles(Package pk)
        {
            // Files in the Alerts - Full Screen folder are listed before the *Alert*.webm files
            // directly in ObsDir. Because the first file of each kind wins, the folder takes
            // priority.
            var found = new Dictionary<string, string>();
            var files = new List<string>();
            string dir = Path.Combine(pk.ObsDir, "Alerts - Full Screen");
            if (Directory.Exists(dir)) files.AddRange(Directory.GetFiles(dir, "*.webm"));
            files.AddRange(Directory.GetFiles(pk.ObsDir, "*Alert*.webm"));
            foreach (string f in files)
            {
                string n = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                // The order of checks decides overlaps. Gift is tested before sub, so "Sub Gift
                // Alert" counts as gift, while "Sub Alert" counts as sub. A name matching no
                // keyword is skipped.
                string kind = n.Contains("gift") ? "gift" : n.Contains("follow") ? "follow" : n.Contains("raid") ? "raid" : n.Contains("sub") ? "sub" : null;
                if (kind != null && !found.ContainsKey(kind)) found[kind] = f;
            }
            return found;
        }

        // Shared layout for follow/sub/raid alert boxes: one full-screen video, same spot and size
        // on both platforms, with the name over it.
        Dictionary<string, object> Common(Cfg cfg, string p, string url, double sec)
        {
            // Every key is built from the prefix p, such as follow or kick_sub, so one layout
            // serves every section. The duration uses the same 0.1 s rounding and 3 s floor as
            // Variation.
            int nameY = cfg.Int("streamlabs_alert_name_y", 68);
            var d = Builder.O(p + "_enabled", true,
                p + "_layout", "banner", p + "_positioning_mode", "manual",
                p + "_image_href", url, p + "_image_size", 100, p + "_image_x", 50, p + "_image_y", 50, p + "_image_volume", 100,
                p + "_text_x", 50, p + "_text_y", nameY, p + "_message_template", "{name}", p + "_font", "Cairo", p + "_font_size", "42px", p + "_font_weight", 800,
                p + "_font_color", "#FFFFFF", p + "_font_color2", cfg.Get("accent", "#C9A15A"), p + "_text_animation", "",
                p + "_sound_href", "", p + "_sound_volume", 0, p + "_alert_duration", (int)(Math.Max(3, Math.Round(sec, 1)) * 1000));
            // Only the sub sections also turn off show_resub_message, and that key takes no
            // prefix.
            if (p == "sub") d["show_resub_message"] = false;
            return d;
        }

        /// <summary>
        /// This stage is optional. A package that cannot be located ends it without a log line, and
        /// a package with no matching files ends it after logging. An upload failure still throws
        /// and stops Run.
        /// </summary>
        void Alerts(Cfg cfg)
        {
            Dictionary<string, string> files;
            try { files = AlertFiles(Package.Locate(cfg)); } catch { return; }
            if (files.Count == 0) { Log("no follow/sub/raid videos in the package"); return; }
            var urls = new Dictionary<string, string>();
            var secs = new Dictionary<string, double>();
            foreach (var f in files)
            {
                say("أرفع تنبيه " + f.Key + " لـ Streamlabs...");
                // Each kind is uploaded once, and its URL is reused for both platforms.
                double s; urls[f.Key] = Upload(f.Value, out s); secs[f.Key] = s;
            }
            say("أركّب تنبيهات الفولو والسب والريد...");
            // Each row holds platform, section, key prefix and file kind. The Kick rows reuse the
            // follow and sub videos, there is no Kick raid row, and no row uses the gift video.
            var plan = new[] { new[] { "twitch", "follows", "follow", "follow" }, new[] { "twitch", "subscriptions", "sub", "sub" }, new[] { "twitch", "raids", "raid", "raid" },
                               new[] { "kick", "follows", "kick_follow", "follow" }, new[] { "kick", "subscriptions", "kick_sub", "sub" } };
            foreach (var k in plan)
            {
                // Rows whose kind has no video are skipped, leaving that section unchanged.
                if (!urls.ContainsKey(k[3])) continue;
                Inject();
                Log(k[0] + " " + k[1] + ": " + cdp.EvalS("__sl.section(" + Q(k[0]) + "," + Q(k[1]) + "," + Q(J.Serialize(Common(cfg, k[2], urls[k[3]], secs[k[3]]))) + ")"));
            }
            // Gift variations fall back to the sub video when there is no gift file. A null href
            // makes __sl.vars skip that variation.
            string hrefs = J.Serialize(Builder.O("sub", urls.ContainsKey("sub") ? urls["sub"] : null, "gift", urls.ContainsKey("gift") ? urls["gift"] : urls.ContainsKey("sub") ? urls["sub"] : null));
            // Durations follow the same fallback chain, using 8 s when no video exists. For
            // example, a 6.2 s sub video gives subMs 6200.
            string common = J.Serialize(Builder.O("y", cfg.Int("streamlabs_alert_name_y", 68), "size", 42, "accent", cfg.Get("accent", "#C9A15A"), "subMs", (int)((urls.ContainsKey("sub") ? secs["sub"] : 8) * 1000), "giftMs", (int)((urls.ContainsKey("gift") ? secs["gift"] : urls.ContainsKey("sub") ? secs["sub"] : 8) * 1000)));
            foreach (string list in new[] { "sub_variations", "kick_sub_variations" })
            {
                Inject();
                // __sl.vars rewrites only variations that already exist in the list. A condition
                // containing GIFT or COMMUNITY gets the gift video and duration, and the rest get
                // the sub video. Each variation gets a banner layout, name text styled as in
                // Common, and cleared sound. The function returns how many it updated, so an empty
                // list yields 0.
                Log(list + " updated: " + cdp.EvalS("__sl.vars(" + Q(list) + "," + Q(hrefs) + "," + Q(common) + ")"));
            }
        }

        /// <summary>
        /// List order matters, because the first file also sets the global tipping alert.
        /// </summary>
        public string Run(Cfg cfg, List<DonationFile> files)
        {
            // Checked before any browser is opened.
            if (files.Count == 0) throw new UserError("ما لقيت فيديوهات دونيشن في الباكج.");
            try
            {
                say("أفتح نافذة المتصفح...");
                Connect();
                WaitLogin();
                bool first = true;
                foreach (var f in files)
                {
                    say("أرفع دونيشن $" + f.Amount + " لـ Streamlabs...");
                    string b64 = Convert.ToBase64String(File.ReadAllBytes(f.File));
                    Inject();
                    string mime = f.File.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? "video/mp4" : "video/webm";
                    // Uploads through __sl.upload with no explicit timeout. A duration still
                    // unknown after WebmSeconds becomes 10 s wherever it is used below.
                    var up = J.DeserializeObject(cdp.EvalS(
                        "__sl.upload(" + Q(Donations.UploadName(f.File)) + "," + Q(b64) + "," + Q(mime) + ")")) as Dictionary<string, object>;
                    string url = up["url"] as string;
                    if (string.IsNullOrEmpty(url)) throw new Exception("upload gave no url: " + (up.ContainsKey("raw") ? up["raw"] : ""));
                    double dur = Convert.ToDouble(up["duration"], CultureInfo.InvariantCulture);
                    if (dur <= 0) dur = Donations.WebmSeconds(f.File);
                    Log((up.ContainsKey("reused") ? "reused $" : "uploaded $") + f.Amount + " (" + dur.ToString("0.0", CultureInfo.InvariantCulture) + "s)");
                    // the base donation alert mirrors the first tier's own render (image, layout) so
                    // un-tiered donations read as the same art
                    if (first)
                    {
                        // __sl.base merges this patch over the current global tipping settings and
                        // strips donation_variations, so the tier list is not overwritten. It then
                        // PUTs only global.tipping.
                        first = false;
                        int y = cfg.Int("streamlabs_name_y", 59);
                        // Uses the same name position and colours as Variation. For example, an
                        // unreadable duration becomes 10 s and is sent as 10000 ms.
                        string baseJson = J.Serialize(Builder.O(
                            "donation_enabled", true, "donation_layout", "banner", "donation_positioning_mode", "manual",
                            "donation_image_href", url, "donation_image_size", 100, "donation_image_x", 50, "donation_image_y", 50, "donation_image_volume", 100,
                            "donation_text_x", 50, "donation_text_y", y, "donation_message_template", "{name}", "donation_font", "Cairo", "donation_font_size", "54px", "donation_font_weight", 800,
                            "donation_font_color", "#FFFFFF", "donation_font_color2", cfg.Get("accent", "#C9A15A"), "donation_text_animation", "",
                            "donation_sound_href", "", "donation_sound_volume", 0, "show_donation_message", false,
                            "donation_alert_duration", (int)(Math.Max(3, Math.Round(dur > 0 ? dur : 10, 1)) * 1000)));
                        Log("main donation alert: " + cdp.EvalS("__sl.base(" + Q(baseJson) + ")"));
                    }
                    say("أسوي تنبيه $" + f.Amount + "...");
                    // __sl.save looks for a donation variation with exactly this name. It PUTs to
                    // that variation's uuid when found and POSTs a new one otherwise. It returns
                    // updated or created plus the uuid for the log.
                    Log("variation $" + f.Amount + ": " + cdp.EvalS("__sl.save(" + Q(Variation(cfg, f, url, dur > 0 ? dur : 10)) + ")"));
                }
                // Runs after every donation tier, and its errors reach the same handler below.
                Alerts(cfg);
                // widgetUrl returns widget_url from the alert box response, or an empty string
                // when the field is absent.
                string widget = cdp.EvalS("__sl.widgetUrl()");
                Log(widget.Length > 0 ? "widget link ready" : "NO widget link");
                if (widget.Length == 0) throw new Exception("could not get the Alert Box link");
                return widget;
            }
            catch (Exception e)
            {
                // Each failure is logged with its message and rethrown unchanged, so UserError
                // texts still reach the caller. The finally block then disposes cdp whether Run
                // returned or threw.
                Log("STOP: " + e.Message);
                throw;
            }
            finally { if (cdp != null) cdp.Dispose(); }
        }
    }
}
