/*
 * Automates a StreamElements account through a Chromium browser driven over the DevTools protocol,
 * then puts the resulting overlay links into OBS over obs-websocket. SeAuto.Run opens or reuses a
 * debug-enabled browser page and waits for login. It then injects a script that exposes a small
 * window.__se API and calls it for each Twitch or Kick channel to upload every donation video,
 * save one named overlay and fetch its link. ObsAlerts.Apply consumes the returned SeChannelResult
 * list: it reads the OBS websocket config from disk, connects, points the existing "Alerts"
 * browser source at the Twitch link, and adds or updates an "Alerts - Kick" source beside it.
 * ApplyExtra repeats that placement for any other named browser source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

// تربط هويات StreamElements على تويتش وكيك وتحط فيديوهات الدونيشن وتسوي overlay
// مزبوط — بدون ما تلمس العميل. كل شي عبر متصفح يتحكم فيه البرنامج (CDP). مثل OBS:
// أول مرة تسجّل دخول بالمتصفح وتخلص، بعدها كل شي تلقائي.
namespace ObtaRio {
    /// <summary>
    /// Each instance owns one DevTools session for the length of Run. Connect sets the cdp field
    /// and Run disposes it at the end, so the private helpers only work inside Run after Connect.
    /// </summary>
    internal class SeAuto {
        /// <summary>
        /// Debug port used both when launching the browser and when looking for an already open
        /// page, so a browser left running by an earlier Run is reused.
        /// </summary>
        internal const int PORT = 9333;

        // ---- JS صغيرة تتحقن في صفحة StreamElements (cookies مشتركة بين الدومينات) ----
        const string SE_JS = @"(function(){
if(window.__se&&window.__se.v===3)return 'ok';
var tok=function(){var m=document.cookie.match(/(?:^|; )se-token=([^;]+)/);return m?decodeURIComponent(m[1]):null;};
var API='https://api.streamelements.com/kappa/v2/';
var api=async function(path,opt){opt=opt||{};opt.headers=Object.assign({Authorization:'Bearer '+tok()},opt.headers||{});var r=await fetch(API+path,opt);var t=await r.text();if(!r.ok)throw new Error(path+' '+r.status+' '+t.slice(0,200));return t?JSON.parse(t):{};};
window.__se={v:3,
logged:function(){return !!tok();},
channels:async function(){var u=await api('users/current');return JSON.stringify((u.channels||[]).map(function(c){return {id:c._id,provider:c.provider,username:c.username};}));},
upload:async function(ch,name,b64,mime){var bin=atob(b64);var u8=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)u8[i]=bin.charCodeAt(i);var blob=new Blob([u8],{type:mime});
  var ou=URL.createObjectURL(blob);var dur=await new Promise(function(res){var v=document.createElement('video');v.preload='metadata';v.onloadedmetadata=function(){res(isFinite(v.duration)?v.duration:0);};v.onerror=function(){res(0);};v.src=ou;setTimeout(function(){res(0);},8000);});URL.revokeObjectURL(ou);
  var have=await api('uploads/'+ch);var ex=(have.uploads||[]).filter(function(u){return u.name===name&&!u.deleted&&u.url;})[0];
  if(ex)return JSON.stringify({url:ex.url,duration:dur,reused:true});
  var fd=new FormData();fd.append('file',blob,name);var j=await api('uploads/'+ch,{method:'POST',body:fd});
  var url=j.url||(j.data&&j.data.url)||(Array.isArray(j)&&j[0]&&j[0].url)||'';return JSON.stringify({url:url,duration:dur,raw:url?'':JSON.stringify(j).slice(0,300)});},
save:async function(ch,body){var b=JSON.parse(body);var list=await api('overlays/'+ch);var ex=(list.docs||[]).filter(function(o){return o.name===b.name;})[0];
  var o=ex?await api('overlays/'+ch+'/'+ex._id,{method:'PUT',headers:{'Content-Type':'application/json'},body:JSON.stringify(Object.assign({},ex,{widgets:b.widgets,settings:b.settings}))})
          :await api('overlays/'+ch,{method:'POST',headers:{'Content-Type':'application/json'},body:body});return o._id||(ex&&ex._id)||'';},
url:async function(ch,id){
  // each channel (Twitch / Kick) has its own session token in storage; channels/me with the right one gives that channel's overlay apiToken
  var toks=[],re=/eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+/g;
  [localStorage,sessionStorage].forEach(function(s){for(var i=0;i<s.length;i++){var k=s.key(i);((k+' '+s.getItem(k)).match(re)||[]).forEach(function(t){if(toks.indexOf(t)<0)toks.push(t);});}});
  var c0=tok();if(c0&&toks.indexOf(c0)<0)toks.push(c0);
  for(var i=0;i<toks.length;i++){try{var r=await fetch(API+'channels/me',{headers:{Authorization:'Bearer '+toks[i]}});if(!r.ok)continue;var j=await r.json();if(j._id===ch&&j.apiToken)return 'https://streamelements.com/overlay/'+id+'/'+j.apiToken;}catch(e){}}
  // only the channel picked in the dashboard has a token in storage — channels/<id>/details gives any owned channel's apiToken
  try{var d=await api('channels/'+ch+'/details');if(d&&d.apiToken)return 'https://streamelements.com/overlay/'+id+'/'+d.apiToken;}catch(e){}
  return '';}
};return 'ok';})()";

        /// <summary>
        /// Session to the StreamElements tab; every Eval and EvalS in this class runs script in
        /// that page, so requests carry the logged-in user's cookies and storage.
        /// </summary>
        Cdp cdp;
        /// <summary>
        /// Progress callback that receives the user-facing status text for each step.
        /// </summary>
        Action<string> say;
        public string LogPath;
        /// <summary>
        /// Whole log kept in memory because Log rewrites the file from it each time.
        /// </summary>
        StringBuilder log = new StringBuilder();
        /// <summary>
        /// Shared serializer with the length limit lifted: the base64 of a video passed through Q
        /// and the overlay JSON can exceed JavaScriptSerializer's default maximum of about two
        /// million characters.
        /// </summary>
        static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public SeAuto(Action<string> say) {
            this.say = say;
            // One log file per instance, named by creation time to the second, under local
            // application data; LogPath is public so callers can point the user to it.
            LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", "logs", "streamelements-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        }
        void Log(string s) {
            log.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + s);
            // Rewriting the full text on every call keeps the file complete even if the process
            // stops mid-run; any I/O error is swallowed, so logging never interrupts the run.
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); File.WriteAllText(LogPath, log.ToString(), Encoding.UTF8); } catch { }
        }

        // ينتظر شرط يصير بملّي
        bool WaitFor(string cond, int ms) {
            // Polls a JavaScript condition every 700 ms until it is truthy or ms elapse; the
            // deadline is only checked between polls and each Eval may wait up to 30 s, so the
            // real wait can exceed ms.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) {
                // The !!() wrapper turns any value into a JS boolean so true.Equals can match; an
                // Eval that throws or times out counts as not yet true.
                try { if (true.Equals(cdp.Eval("!!(" + cond + ")", 30000))) return true; } catch { }
                System.Threading.Thread.Sleep(700);
            }
            return false;
        }
        void Go(string url) {
            Log("go " + url);
            // If the first navigate fails, a pending page dialog is accepted and navigation is
            // retried once with a longer timeout; an error from that retry propagates to Run.
            try { cdp.Send("Page.navigate", Builder.O("url", url), 12000); }
            catch { try { cdp.Send("Page.handleJavaScriptDialog", Builder.O("accept", true), 5000); } catch { } System.Threading.Thread.Sleep(800); cdp.Send("Page.navigate", Builder.O("url", url), 20000); }
            // Fixed pauses around the readyState wait give the page's scripts time to start; the
            // WaitFor result is ignored, so a slow page simply proceeds after 30 s.
            System.Threading.Thread.Sleep(1500);
            WaitFor("document.readyState==='complete'", 30000);
            System.Threading.Thread.Sleep(1500);
        }

        // يأكد إن في صفحة StreamElements مفتوحة (وركّب إن لزم)، ويتصل بها
        void Connect() {
            string ws = null;
            // A page on the port matching streamelements.com is preferred; any failure, such as no
            // browser listening yet, leaves ws null.
            try { ws = Cdp.PageWs(PORT, "streamelements.com"); } catch { }
            if (ws == null) {
                string browser = Cdp.FindBrowser();
                if (browser == null) throw new UserError("ما لقيت متصفح Edge أو Chrome على الجهاز.");
                // A dedicated profile folder keeps the StreamElements login cookies between runs,
                // so the login step is normally needed only once.
                string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", "browser");
                Directory.CreateDirectory(prof);
                // The backgrounding flags keep timers and fetches in the page running while the
                // window is hidden or behind other windows.
                Process.Start(new ProcessStartInfo(browser, "--remote-debugging-port=" + PORT + " --lang=en-US --accept-lang=en-US,en --user-data-dir=\"" + prof + "\" --no-first-run --no-default-browser-check --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --new-window https://streamelements.com/dashboard") { UseShellExecute = false });
                // Polls up to 40 times at 500 ms, about 20 seconds, for any page on the port.
                for (int i = 0; i < 40 && ws == null; i++) { System.Threading.Thread.Sleep(500); try { ws = Cdp.PageWs(PORT); } catch { } }
            }
            if (ws == null) throw new UserError("ما قدرت أفتح نافذة المتصفح.");
            cdp = new Cdp();
            cdp.Connect(ws);
            try { cdp.Send("Page.bringToFront"); } catch { }
        }

        // يحقن سكربتنا
        void Inject() { cdp.Eval(SE_JS); }

        // يتأكد إن المستخدم مسجّل؛ لو لا يفتح صفحة الدخول وينتظر
        void WaitLogin() {
            // The dashboard is loaded first because the injected script reads the se-token cookie
            // from this domain.
            Go("https://streamelements.com/dashboard");
            Inject();
            // __se.logged() is true when the se-token cookie exists; that cookie is also the
            // bearer token every API call in the script sends.
            if (true.Equals(cdp.Eval("__se.logged()"))) return;
            say.Invoke("سجّل دخول StreamElements في نافذة المتصفح (Login with Twitch) — أنتظرك...");
            // Avoids reloading the login page when the user is already on it mid-login.
            if (!cdp.EvalS("location.href").Contains("/login")) Go("https://streamelements.com/login?return=%2Fdashboard");
            DateTime end = DateTime.Now.AddMinutes(10);
            while (true) {
                if (DateTime.Now > end) throw new UserError("ما تم تسجيل الدخول خلال 10 دقايق.");
                System.Threading.Thread.Sleep(2000);
                // Re-injected on every poll because each navigation during login discards
                // window.__se; exceptions while a page loads just mean trying again.
                try { Inject(); if (true.Equals(cdp.Eval("__se.logged()"))) break; } catch { }
            }
            // After the cookie appears the dashboard may still be redirecting, so it waits and
            // injects once more; the script's version check makes a repeat injection return at
            // once.
            System.Threading.Thread.Sleep(2500);
            Inject();
        }

        /// <summary>
        /// __se.save matches overlays by this exact name, so a second run updates the same overlay
        /// instead of creating another; a Name of "Nova" gives "Nova Donations".
        /// </summary>
        public static string OverlayName(Cfg cfg) { return cfg.Name + " Donations"; }

        /// <summary>
        /// Styles the donor-name text: colours come from the text and accent config keys with
        /// defaults, and donation_name_offset (default 320) is the top margin that pushes the name
        /// down over the video.
        /// </summary>
        static Dictionary<string, object> TextCss(Cfg cfg, int size) {
            return Builder.O("font-family", "Cairo", "font-size", size, "color", cfg.Get("text", "#ffffff"),
                "font-weight", "bold", "text-shadow", "rgba(0, 0, 0, 0.85) 2px 2px 6px", "text-align", "center",
                "margin-top", cfg.Int("donation_name_offset", 320),
                "highlights", Builder.O("color", cfg.Get("accent", "#C9A15A")),
                "message", Builder.O("font-size", 22, "font-family", "Cairo", "color", "#ffffff", "text-shadow", "rgba(0, 0, 0, 0.8) 1px 1px 2px", "text-align", "center", "margin", "0 auto"));
        }
        /// <summary>
        /// One alert playing a video with the donor name over it; TTS is off and the audio slot is
        /// empty at volume 0, so sound comes only from the video's own track. Duration is the clip
        /// length to one decimal with a floor of 3 s: 12.37 gives 12.4 and 2.04 gives 3.
        /// </summary>
        static Dictionary<string, object> Alert(Cfg cfg, string src, double seconds) {
            return Builder.O(
                "animation", Builder.O("in", "fadeIn", "inDuration", 0.3, "out", "fadeOut", "outDuration", 0.4),
                "enableRandomPick", false, "enabled", true, "duration", Math.Max(3, Math.Round(seconds, 1)), "layout", "behind",
                "tts", Builder.O("enabled", false, "voice", "Brian", "volume", 0.75, "minAmount", 0),
                "text", Builder.O("animation", "none", "enableShadow", true, "message", "{name}", "css", TextCss(cfg, 54)),
                "graphics", Builder.O("src", src, "type", "video", "volume", 1),
                "audio", Builder.O("src", "", "volume", 0),
                "variations", new List<object>());
        }
        // overlay واحد، والفيديوهات متوزعة على المبالغ: الأساسي هو الأول، والباقي زي حالات الدونيشن
        static string Overlay(Cfg cfg, string provider, List<DonationFile> files, List<string> urls, List<double> durs) {
            // The first file is the base tip alert and has no amount condition; an unknown length
            // (0 or less) falls back to 10 s. urls and durs are indexed in step with files,
            // because Run adds one entry per file in order.
            Dictionary<string, object> tip = Alert(cfg, urls[0], durs[0] > 0 ? durs[0] : 10);
            // Alert always stores a new List<object> under variations, so the cast holds and
            // adding to it fills the base alert's list.
            List<object> variations = (List<object>)tip["variations"];
            for (int i = 1; i < files.Count; i++) {
                Dictionary<string, object> s = Alert(cfg, urls[i], durs[i] > 0 ? durs[i] : 10);
                // Variations carry only their own settings, so the nested empty list is dropped.
                s.Remove("variations");
                // Each other file becomes an amount tier that fires when the tip is at least its
                // Amount; invariant culture names an amount of 2.5 "$2.5 — " plus the label, never
                // "$2,5".
                variations.Add(Builder.O("name", "$" + files[i].Amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " — " + files[i].Label, "type", "amount", "condition", "ATLEAST", "requirement", files[i].Amount, "enabled", true, "chance", 100, "settings", s));
            }
            // A single alert-box widget covers the full 1920×1080 canvas and listens only to
            // tip-latest, so other event types never trigger it; provider ties it to the channel's
            // platform.
            Dictionary<string, object> w = Builder.O(
                "id", 1, "group", "", "version", 2.2, "type", "se-widget-alert-box", "name", OverlayName(cfg), "visible", true, "locked", false, "listener", "tip-latest",
                "listeners", Builder.O("tip-latest", true),
                "css", Builder.O("z-index", 2, "width", "1920px", "height", "1080px", "opacity", 1, "top", 0, "left", 0),
                "text", Builder.O("type", "text", "value", "", "enableShadow", true, "css", Builder.O("position", "relative", "z-index", 1)),
                "image", Builder.O("type", "image", "css", Builder.O("max-width", "100%")),
                "video", Builder.O("type", "video", "volume", 1, "css", Builder.O("width", 1920, "height", 1080)),
                "audio", Builder.O("volume", 1),
                "variables", Builder.O("animation", Builder.O("in", "fadeIn", "inDuration", 1, "out", "fadeOut", "outDuration", 1), "tip", tip),
                "provider", provider);
            // The serialized string goes to __se.save, which parses it and uses its name, widgets
            // and settings.
            return J.Serialize(Builder.O("name", OverlayName(cfg), "type", "regular",
                "settings", Builder.O("width", 1920, "height", 1080),
                "widgets", new List<object> { w }));
        }

        // يحوّل النص لقيمة JSON تنحط داخل السكربت
        static string Q(string s) { return J.Serialize(s ?? ""); }

        // الدخول: يطلع result = قائمة القنوات والروابط
        public List<SeChannelResult> Run(Cfg cfg, List<DonationFile> files) {
            // Returns one result per Twitch or Kick channel; any failure stops the whole run, so
            // every returned entry has a non-empty Url.
            List<SeChannelResult> results = new List<SeChannelResult>();
            // Checked before any browser is opened.
            if (files.Count == 0) throw new UserError("ما لقيت فيديوهات دونيشن في الباكج.");
            try {
                say.Invoke("أفتح نافذة المتصفح...");
                Connect();
                WaitLogin();
                // __se.channels() reads users/current and returns a JSON string of id, provider
                // and username per channel; a result that is not an array gives an empty list.
                object[] all = J.DeserializeObject(cdp.EvalS("__se.channels()")) as object[];
                // Only twitch and kick channels are kept; other providers on the account are
                // ignored.
                List<Dictionary<string, object>> channels = Enumerable.Cast<Dictionary<string, object>>(all ?? new object[0]).Where(c => (c["provider"] as string) == "twitch" || (c["provider"] as string) == "kick").ToList();
                Log("channels: " + string.Join(", ", channels.Select(c => c["provider"] + ":" + c["username"])));
                if (channels.Count == 0) throw new UserError("حساب StreamElements ما فيه قناة تويتش أو كيك.");
                foreach (var ch in channels) {
                    string id = (string)ch["id"], provider = (string)ch["provider"];
                    SeChannelResult res = new SeChannelResult { Provider = provider, Username = ch["username"] as string };
                    List<string> urls = new List<string>();
                    List<double> durs = new List<double>();
                    foreach (DonationFile f in files) {
                        say.Invoke("أرفع دونيشن $" + f.Amount + " لـ " + (provider == "kick" ? "كيك" : "تويتش") + "...");
                        // The whole file is read and base64-encoded in memory, about four thirds
                        // of its size, because the script rebuilds the bytes into a Blob inside
                        // the page.
                        string b64 = Convert.ToBase64String(File.ReadAllBytes(f.File));
                        // Injected before each upload in case the page has reloaded; when the
                        // script is already present the call returns at once.
                        Inject();
                        // Q turns each value into a JSON string literal so quotes or backslashes
                        // in names cannot break the expression. The script measures the clip with
                        // a video element (0 on error or after 8 s), reuses a non-deleted upload
                        // with the same name, or else POSTs the file; the 5-minute limit allows
                        // for large uploads.
                        string up = cdp.EvalS("__se.upload(" + Q(id) + "," + Q(Donations.UploadName(f.File)) + "," + Q(b64) + ",'video/webm')", 300000);
                        Dictionary<string, object> u = J.DeserializeObject(up) as Dictionary<string, object>;
                        string final = u["url"] as string;
                        // raw holds up to 300 characters of the response only when none of the
                        // response shapes the script checks contained a url.
                        if (string.IsNullOrEmpty(final)) throw new Exception("upload gave no url: " + u["raw"]);
                        double d = Convert.ToDouble(u["duration"], System.Globalization.CultureInfo.InvariantCulture);
                        // When the browser could not measure the clip, the length is read from the
                        // file itself.
                        if (d <= 0) d = Donations.WebmSeconds(f.File);
                        urls.Add(final); durs.Add(d);
                        res.Uploaded++;
                        // reused appears in the JSON only when an upload with the same name
                        // already existed.
                        Log(provider + (u.ContainsKey("reused") ? " reused $" + f.Amount : " uploaded $" + f.Amount) + " (" + d.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s)");
                    }
                    say.Invoke("أسوي Overlay الدونيشن لـ " + (provider == "kick" ? "كيك" : "تويتش") + "...");
                    // __se.save looks for an overlay with the same name; if one exists it PUTs
                    // that document with the new widgets and settings, otherwise it POSTs a new
                    // one. It returns the overlay id.
                    res.OverlayId = cdp.EvalS("__se.save(" + Q(id) + "," + Q(Overlay(cfg, provider, files, urls, durs)) + ")", 300000);
                    if (string.IsNullOrEmpty(res.OverlayId)) throw new Exception("overlay not saved");
                    // __se.url tries every JWT-shaped token found in local and session storage,
                    // plus the cookie token, against channels/me until one whose _id is this
                    // channel returns an apiToken. It then falls back to channels/<id>/details.
                    // The link combines the overlay id and the apiToken, or is empty.
                    res.Url = cdp.EvalS("__se.url(" + Q(id) + "," + Q(res.OverlayId) + ")", 300000);
                    Log(provider + " overlay saved " + res.OverlayId + (res.Url.Length > 0 ? " (link ready)" : " (NO LINK)"));
                    // A missing link also stops the remaining channels, since nothing partial is
                    // returned.
                    if (res.Url.Length == 0) throw new Exception("could not get the overlay link for " + provider);
                    results.Add(res);
                }
                return results;
            } catch (Exception e) {
                // Logged before rethrowing so the file records why the run stopped.
                Log("STOP: " + e.Message);
                throw;
            } finally {
                // Runs after both success and failure and closes the DevTools connection; this
                // code never ends the browser process.
                if (cdp != null) cdp.Dispose();
            }
        }
    }

    // OBS: الروابط صارت محفوظة، نحط المصدر تلقائي، بدون ما نلمس ملف عميل الدونيشن
    static class ObsAlerts {
        public static string Apply(ObsEnv env, List<SeChannelResult> res) {
            // Only the first link for each provider is used.
            string twitch = res.Where(r => r.Provider == "twitch").Select(r => r.Url).FirstOrDefault();
            string kick = res.Where(r => r.Provider == "kick").Select(r => r.Url).FirstOrDefault();
            // Nothing is done while OBS is closed; the message tells the user the links are kept
            // for later.
            if (ObsEnv.Running().Length == 0) return "OBS مسكّر — الروابط انحفظت، وبتنحط أول ما تركّب على OBS.";
            Dictionary<string, object> cfg = null;
            // Websocket settings come from OBS's config file; any read or parse error leaves cfg
            // null and produces the websocket-off message.
            try { cfg = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ObsWs.ConfigPath(env), Encoding.UTF8)) as Dictionary<string, object>; } catch { }
            if (cfg == null || !true.Equals(cfg["server_enabled"])) return "OBS مفتوح بس WebSocket مطفي — ركّب على OBS من البرنامج أول.";
            // 4455 is used when the file has no server_port.
            int port = cfg.ContainsKey("server_port") ? Convert.ToInt32(cfg["server_port"]) : 4455;
            string pwd = cfg.ContainsKey("server_password") ? cfg["server_password"] as string : null;
            using (ObsWs ws = new ObsWs()) {
                if (!ws.TryConnect(port, pwd)) return "ما قدرت أتصل بـ OBS.";
                // Twitch reuses the existing source named Alerts; overlay true merges the url into
                // its settings instead of replacing them, and any error, such as no such input, is
                // ignored.
                if (twitch != null) { try { ws.Call("SetInputSettings", Builder.O("inputName", "Alerts", "inputSettings", Builder.O("url", twitch), "overlay", true)); } catch { } }
                if (kick != null) {
                    // A successful GetInputSettings serves as the existence test; a failure means
                    // the Kick source has to be created.
                    bool exists = false; try { ws.Call("GetInputSettings", Builder.O("inputName", "Alerts - Kick")); exists = true; } catch { }
                    if (exists) ws.Call("SetInputSettings", Builder.O("inputName", "Alerts - Kick", "inputSettings", Builder.O("url", kick), "overlay", true));
                    else {
                        // The Kick source is added to every scene that holds an Alerts item;
                        // scenes without one are skipped.
                        object[] scenes = ws.Call("GetSceneList")["scenes"] as object[] ?? new object[0];
                        bool created = false;
                        foreach (Dictionary<string, object> s in scenes) {
                            string sn = (string)s["sceneName"];
                            object[] items = ws.Call("GetSceneItemList", Builder.O("sceneName", sn))["sceneItems"] as object[] ?? new object[0];
                            var tw = Enumerable.Cast<Dictionary<string, object>>(items).FirstOrDefault(i => (i["sourceName"] as string) == "Alerts");
                            if (tw == null) continue;
                            int sid;
                            // CreateInput makes the input and its first scene item together; later
                            // scenes get another item of the same input through CreateSceneItem,
                            // so all scenes share one browser source.
                            if (!created) {
                                sid = Convert.ToInt32(ws.Call("CreateInput", Builder.O("sceneName", sn, "inputName", "Alerts - Kick", "inputKind", "browser_source",
                                    "inputSettings", Builder.O("url", kick, "width", env.W, "height", env.H, "reroute_audio", true, "shutdown", false), "sceneItemEnabled", true))["sceneItemId"]);
                                created = true;
                            } else sid = Convert.ToInt32(ws.Call("CreateSceneItem", Builder.O("sceneName", sn, "sourceName", "Alerts - Kick", "sceneItemEnabled", true))["sceneItemId"]);
                            // Position, alignment and bounds are copied from that scene's Alerts
                            // item so both overlays cover the same area; scale and rotation are
                            // not copied.
                            Dictionary<string, object> f = tw["sceneItemTransform"] as Dictionary<string, object>;
                            Dictionary<string, object> xf = Builder.O("positionX", f["positionX"], "positionY", f["positionY"], "alignment", f["alignment"],
                                "boundsType", f["boundsType"], "boundsAlignment", f["boundsAlignment"], "boundsWidth", f["boundsWidth"], "boundsHeight", f["boundsHeight"]);
                            try { ws.Call("SetSceneItemTransform", Builder.O("sceneName", sn, "sceneItemId", sid, "sceneItemTransform", xf)); } catch { }
                            // Transform and locking are best effort; a failure there does not
                            // remove the item that was added.
                            try { ws.Call("SetSceneItemLocked", Builder.O("sceneName", sn, "sceneItemId", sid, "sceneItemLocked", true)); } catch { }
                        }
                        if (!created) return "ما لقيت في OBS مشهد فيه «Alerts» — ركّب على OBS من البرنامج أول.";
                    }
                }
            }
            // Past a Kick source with no Alerts scene to go in, the message reflects which links
            // were present, not which OBS calls succeeded.
            return "✔ انربطت بـ OBS" + (twitch != null ? " (Alerts = تويتش)" : "") + (kick != null ? " (Alerts - Kick = كيك)" : "");
        }

        // نفس الشي لأي سورس إضافي: يحدّث رابطه أو يضيفه جنب الأليرتات
        public static string ApplyExtra(ObsEnv env, string inputName, string url) {
            // Same checks as Apply, but the message asks the user to press the button again once
            // OBS is open.
            if (ObsEnv.Running().Length == 0) return "OBS مسكّر — الرابط انحفظ، افتح OBS واضغط الزر مرة ثانية.";
            Dictionary<string, object> cfg = null;
            try { cfg = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ObsWs.ConfigPath(env), Encoding.UTF8)) as Dictionary<string, object>; } catch { }
            if (cfg == null || !true.Equals(cfg["server_enabled"])) return "OBS مفتوح بس WebSocket مطفي — ركّب على OBS من البرنامج أول.";
            int port = cfg.ContainsKey("server_port") ? Convert.ToInt32(cfg["server_port"]) : 4455;
            string pwd = cfg.ContainsKey("server_password") ? cfg["server_password"] as string : null;
            using (ObsWs ws = new ObsWs()) {
                if (!ws.TryConnect(port, pwd)) return "ما قدرت أتصل بـ OBS.";
                bool exists = false; try { ws.Call("GetInputSettings", Builder.O("inputName", inputName)); exists = true; } catch { }
                // An existing input gets its url merged in first, and the scene loop below still
                // runs, so the input is also added to Alerts scenes that lack it.
                if (exists) ws.Call("SetInputSettings", Builder.O("inputName", inputName, "inputSettings", Builder.O("url", url), "overlay", true));
                object[] scenes = ws.Call("GetSceneList")["scenes"] as object[] ?? new object[0];
                int added = 0;
                foreach (Dictionary<string, object> s in scenes) {
                    string sn = (string)s["sceneName"];
                    object[] items = ws.Call("GetSceneItemList", Builder.O("sceneName", sn))["sceneItems"] as object[] ?? new object[0];
                    var src = Enumerable.Cast<Dictionary<string, object>>(items).ToList();
                    var al = src.FirstOrDefault(i => (i["sourceName"] as string) == "Alerts");   // مشهد الأليرتات
                    if (al == null) continue;
                    if (src.Any(i => (i["sourceName"] as string) == inputName)) continue;        // موجود أصلاً
                    int sid;
                    // exists also serves as the created flag: the first scene needing the source
                    // creates the input, and later ones add items of it. For example, three Alerts
                    // scenes and no input give one CreateInput, two CreateSceneItem calls and
                    // added = 3.
                    if (!exists) {
                        sid = Convert.ToInt32(ws.Call("CreateInput", Builder.O("sceneName", sn, "inputName", inputName, "inputKind", "browser_source",
                            "inputSettings", Builder.O("url", url, "width", env.W, "height", env.H, "reroute_audio", true, "shutdown", false), "sceneItemEnabled", true))["sceneItemId"]);
                        exists = true;
                    } else sid = Convert.ToInt32(ws.Call("CreateSceneItem", Builder.O("sceneName", sn, "sourceName", inputName, "sceneItemEnabled", true))["sceneItemId"]);
                    Dictionary<string, object> f = al["sceneItemTransform"] as Dictionary<string, object>;
                    Dictionary<string, object> xf = Builder.O("positionX", f["positionX"], "positionY", f["positionY"], "alignment", f["alignment"],
                        "boundsType", f["boundsType"], "boundsAlignment", f["boundsAlignment"], "boundsWidth", f["boundsWidth"], "boundsHeight", f["boundsHeight"]);
                    try { ws.Call("SetSceneItemTransform", Builder.O("sceneName", sn, "sceneItemId", sid, "sceneItemTransform", xf)); } catch { }
                    try { ws.Call("SetSceneItemLocked", Builder.O("sceneName", sn, "sceneItemId", sid, "sceneItemLocked", true)); } catch { }
                    added++;
                }
                // added counts scenes that received a new item; 0 means no scene that has Alerts
                // was missing the source, or, with no such input made, that no scene has Alerts.
                if (added == 0 && !exists) return "ما لقيت في OBS مشهد فيه «Alerts» — ركّب على OBS من البرنامج أول.";
                return added > 0 ? "✔ انربطت بـ OBS («" + inputName + "» في " + added + " مشاهد)" : "✔ «" + inputName + "» موجود في OBS وتحدّث رابطه";
            }
        }
    }
}
