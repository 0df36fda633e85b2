/*
 * Drives the user's own Edge or Chrome over the DevTools protocol to upload profile images and add
 * info panels on Twitch, the twin of KickAuto. Run connects to a browser or launches one, waits for
 * a login, and uploads the profile picture, profile banner and video player banner on the creator
 * dashboard's channel settings page. It then adds panels in edit mode on the channel's about page.
 * Files go in through the page's own file chooser. The helper script TW is injected again before
 * each step, because a navigation clears it from the page. Each asset is reported through mark (0
 * started, 1 done, 2 failed) and counted in Ok or Bad, and a failed asset does not stop the rest.
 * Probe is the browser diagnosis, and Logout signs the program's browser out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObtaRio
{
    // Twitch uploads. The injected JS only FINDS, TAGS and CLICKS; a click on an upload button
    // opens the page's file chooser, which Page.setInterceptFileChooserDialog turns into an event,
    // and the file is handed to that chooser's input through DOM.setFileInputFiles.
    class TwitchAuto
    {
        /// <summary>
        /// The same debug port and profile folder as KickAuto, so both drive the one browser.
        /// </summary>
        const int PORT = 9333;
        static string Prof { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", "browser"); } }

        // ===== Helpers page JS (idempotent, kept in one statement) =====
        const string TW =
        "(function(){\n" +
        "if(window.__tw&&window.__tw.v===1)return 'ok';\n" +
        "var vis=function(el){if(!el)return false;var r=el.getBoundingClientRect();return r.width>0&&r.height>0;};\n" +
        "var txt=function(el){return ((el&&(el.innerText||el.getAttribute&&el.getAttribute('aria-label')))||'').replace(/\\s+/g,' ').trim();};\n" +
        "window.__tw={v:1,\n" +
        // the login name is a plain cookie on .twitch.tv
        "user:function(){var m=document.cookie.match(/(?:^|; )login=([^;]+)/);return m?decodeURIComponent(m[1]):'';},\n" +
        "btn:function(t,root){return [].filter.call((root||document).querySelectorAll('button'),function(b){return vis(b)&&(txt(b)===t||b.getAttribute('aria-label')===t);})[0]||null;},\n" +
        "click:function(el){if(!el)return false;el.scrollIntoView({block:'center'});el.click();return true;},\n" +
        // the smallest block around a sub-heading that holds a button
        "sec:function(head){var h=[].filter.call(document.querySelectorAll('h1,h2,h3,h4'),function(x){return vis(x)&&txt(x)===head;})[0];for(var i=0,c=h;i<8&&c;i++){c=c.parentElement;if(c&&c.querySelector('button'))return c;}return null;},\n" +
        "openUpload:function(head,label){return this.click(this.btn(label,this.sec(head)))?'ok':'nobutton';},\n" +
        "shot:function(head){var s=this.sec(head),i=s&&s.querySelector('img');return i?i.src:'';},\n" +
        "err:function(root){return [].filter.call(root?root.querySelectorAll('[role=alert]'):[],vis).map(txt).join(' | ');},\n" +
        // panels
        "editing:function(){return !!this.btn('Add a Text or Image Panel');},\n" +
        "toggleEdit:function(){return this.click(this.btn('Edit Panels'))?'ok':'nobutton';},\n" +
        "markOld:function(){[].forEach.call(document.querySelectorAll('form'),function(f){f.setAttribute('data-twold','1');});return true;},\n" +
        "addPanel:function(){return this.click(this.btn('Add a Text or Image Panel'))?'ok':'nobutton';},\n" +
        // the newest form that was not there before the Add click
        "newForm:function(){[].forEach.call(document.querySelectorAll('[data-twform]'),function(e){e.removeAttribute('data-twform');});var f=[].filter.call(document.querySelectorAll('form:not([data-twold])'),function(f){return !!f.querySelector('input[name=title]');}).pop();if(!f)return 'noform';f.setAttribute('data-twform','1');return 'ok';},\n" +
        "form:function(){return document.querySelector('[data-twform]');},\n" +
        "formImgBtn:function(){return this.click(this.btn('Add Image',this.form()))?'ok':'nobutton';},\n" +
        "formImg:function(){var f=this.form(),i=f&&f.querySelector('img');return i&&i.naturalWidth?i.naturalWidth+'x'+i.naturalHeight:'';},\n" +
        // focus a named input INSIDE the active form, so the value can be typed as real keystrokes
        "focusIn:function(name){var f=this.form();var i=f&&f.querySelector('[name='+name+']');if(!i)return 'noinput';i.scrollIntoView({block:'center'});i.focus();if(i.select)i.select();return document.activeElement===i?'ok':'nofocus';},\n" +
        "submit:function(){var f=this.form();var b=f&&this.btn('Submit',f);if(!b)return 'nobtn';if(b.disabled)return 'disabled';b.click();return 'ok';},\n" +
        // saved when the form has turned into a panel; visible alert text -> 'error: ...'
        "saved:function(){var f=this.form();if(!f||!document.body.contains(f))return 'gone';var e=this.err(f);return e?'error: '+e:'waiting';}\n" +
        "};return 'ok';})()";

        Cdp cdp;
        Action<string> say;
        /// <summary>
        /// The int is the asset's state: 0 when work on it starts, 1 when it succeeds, 2 when it fails.
        /// </summary>
        Action<Asset, int> mark;
        public string LogPath;
        /// <summary>
        /// Never reset, so they add up over all uploads and panels on one instance.
        /// </summary>
        public int Ok, Bad;
        /// <summary>
        /// The login name from the page's login cookie; empty when no one is signed in.
        /// </summary>
        public string Login = "";
        StringBuilder log = new StringBuilder();

        public TwitchAuto(Action<string> say, Action<Asset, int> mark)
        {
            this.say = say; this.mark = mark;
            LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", "logs", "twitch-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        }
        void Log(string s) { log.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + s); try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); File.WriteAllText(LogPath, log.ToString(), Encoding.UTF8); } catch { } }

        void Inject() { try { cdp.Eval(TW); } catch (Exception e) { Log("inject: " + e.Message); } }
        static readonly JavaScriptSerializer J = new JavaScriptSerializer();
        static string Q(string s) { return J.Serialize(s ?? ""); }

        /// <summary>
        /// Polls every 600 ms, injecting again on each pass; script errors count as not yet true.
        /// </summary>
        bool WaitFor(string cond, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                try { Inject(); if (true.Equals(cdp.Eval("!!(" + cond + ")"))) return true; } catch { }
                Thread.Sleep(600);
            }
            return false;
        }

        void Go(string url)
        {
            Log("go " + url);
            try { cdp.Send("Page.navigate", Builder.O("url", url), 15000); }
            catch { try { cdp.Send("Page.handleJavaScriptDialog", Builder.O("accept", true), 5000); } catch { } Thread.Sleep(800); cdp.Send("Page.navigate", Builder.O("url", url), 20000); }
            Thread.Sleep(1500);
            WaitFor("document.readyState==='complete'", 30000); Thread.Sleep(1500); Inject();
        }

        // Connect to a browser already listening on the debug port with a twitch.tv page,
        // or start Edge/Chrome in English with its own profile and wait for it.
        void Connect()
        {
            string ws = null;
            try { ws = Cdp.PageWs(PORT, "twitch.tv"); } catch { }
            if (ws == null)
            {
                string exe = Cdp.FindBrowser();
                if (exe == null) throw new UserError("ما لقيت متصفح Edge أو Chrome على الجهاز.");
                Directory.CreateDirectory(Prof);
                ProcessStartInfo psi = new ProcessStartInfo(exe, "--remote-debugging-port=" + PORT + " --lang=en-US --accept-lang=en-US,en --user-data-dir=\"" + Prof + "\" --no-first-run --no-default-browser-check --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --new-window https://www.twitch.tv/");
                psi.UseShellExecute = false;
                Process.Start(psi);
                for (int i = 0; i < 40 && ws == null; i++) { Thread.Sleep(500); try { ws = Cdp.PageWs(PORT, "twitch.tv"); } catch { } }
            }
            if (ws == null) throw new UserError("ما قدرت أفتح نافذة المتصفح.");
            cdp = new Cdp(); cdp.Connect(ws);
            cdp.Send("Page.enable", null);
            cdp.Send("Page.setInterceptFileChooserDialog", Builder.O("enabled", true));
            try { cdp.Send("Page.bringToFront", null); } catch { }
        }

        // Wait until the browser itself is signed in to Twitch.
        void WaitLogin()
        {
            Go("https://www.twitch.tv/");
            Login = cdp.EvalS("__tw.user()"); if (Login.Length > 0) return;
            say("سجّل دخول تويتش في نافذة المتصفح (Log In فوق) — أنتظرك...");
            DateTime end = DateTime.Now.AddMinutes(10);
            while (Login.Length == 0)
            {
                if (DateTime.Now > end) throw new UserError("ما تم تسجيل الدخول خلال 10 دقايق.");
                Thread.Sleep(2500);
                try { Inject(); Login = cdp.EvalS("__tw.user()"); } catch { }
            }
            Thread.Sleep(2000);
        }

        /// <summary>
        /// Runs the click that opens a file chooser and gives the file to the input behind it.
        /// Choosers queued before the click are dropped, so only the one it opened is used.
        /// </summary>
        void Choose(string click, string file)
        {
            cdp.ClearChoosers();
            string r = cdp.EvalS(click); if (r != "ok") throw new Exception(r);
            int? node = cdp.WaitChooser(8000);
            if (node == null) throw new Exception("file chooser did not open");
            cdp.Send("DOM.setFileInputFiles", Builder.O("files", new List<object> { file }, "backendNodeId", node.Value));
        }

        /// <summary>
        /// Chooses the file with the section's own button; the upload counts as done when the
        /// section shows another image, and as failed on its alert text or after 20 seconds.
        /// </summary>
        void Upload(Asset a)
        {
            mark(a, 0); say("أرفع " + a.KindLabel + " في تويتش...");
            try
            {
                Inject();
                string head = a.Kind == "avatar" ? "Profile Picture" : a.Kind == "banner" ? "Profile Banner" : "Video Player Banner";
                string sec = "__tw.sec(" + Q(head) + ")", before = cdp.EvalS("__tw.shot(" + Q(head) + ")");
                Choose("__tw.openUpload(" + Q(head) + "," + Q(a.Kind == "avatar" ? "Update Profile Picture" : "Update") + ")", a.File);
                bool done = WaitFor("__tw.shot(" + Q(head) + ")!==" + Q(before) + "||__tw.err(" + sec + ")", 20000);
                string err = cdp.EvalS("__tw.err(" + sec + ")");
                Log(a.KindLabel + ": " + (done ? "shown" : "timeout") + " " + err);
                if (!done || err.Length > 0) throw new Exception(done ? err : "upload did not finish");
                mark(a, 1); Ok++;
            }
            catch (Exception e) { mark(a, 2); Bad++; Log("FAIL " + a.KindLabel + ": " + e.Message); }
        }

        void TypeInto(string field, string text)
        {
            string r = cdp.EvalS("__tw.focusIn(" + Q(field) + ")"); if (r != "ok") throw new Exception(field + ": " + r);
            cdp.Send("Input.insertText", Builder.O("text", text));
            Thread.Sleep(250);
        }

        /// <summary>
        /// Adds one panel: the new form, its image through the chooser, the title and the link (each
        /// typed only when given), then Submit; success is polled from saved().
        /// </summary>
        void AddPanel(Asset a)
        {
            mark(a, 0); say("أضيف بانل في تويتش: " + a.Name + "...");
            try
            {
                Inject();
                cdp.Eval("__tw.markOld()");
                string r = cdp.EvalS("__tw.addPanel()"); Log(a.Name + " add: " + r); if (r != "ok") throw new Exception(r);
                if (!WaitFor("__tw.newForm()==='ok'", 8000)) throw new Exception("panel form did not appear");
                Choose("__tw.formImgBtn()", a.File);
                if (!WaitFor("__tw.formImg().length>0", 15000)) throw new Exception("image did not load");
                Log("  image " + cdp.EvalS("__tw.formImg()"));
                string ttl = (a.Title ?? "").Trim(); if (ttl.Length > 0) TypeInto("title", ttl);
                string lnk = (a.Link ?? "").Trim();
                if (lnk.Length > 0 && !lnk.StartsWith("http", StringComparison.OrdinalIgnoreCase)) lnk = "https://" + lnk;
                if (lnk.Length > 0) TypeInto("link", lnk);
                r = cdp.EvalS("__tw.submit()"); Log("  submit: " + r);
                if (r != "ok") throw new Exception("Submit " + r);
                DateTime end = DateTime.Now.AddSeconds(15); string st = "waiting";
                while (DateTime.Now < end && st == "waiting") { Thread.Sleep(700); Inject(); st = cdp.EvalS("__tw.saved()"); }
                Log("  result: " + st);
                if (st != "gone") throw new Exception(st);
                mark(a, 1); Ok++;
            }
            catch (Exception e) { mark(a, 2); Bad++; Log("FAIL panel " + a.Name + ": " + e.Message); }
        }

        // The about page in panel edit mode.
        void EditPanels()
        {
            Go("https://www.twitch.tv/" + Login + "/about");
            WaitFor("!!__tw.btn('Edit Panels')", 15000);
            if (!true.Equals(cdp.Eval("__tw.editing()"))) Log("edit: " + cdp.EvalS("__tw.toggleEdit()"));
            WaitFor("__tw.editing()", 8000);
        }

        /// <summary>
        /// One panel without waiting for a login: "not logged in" when there is none, else the
        /// counts and the log path. The connection is always closed.
        /// </summary>
        public string TestOnePanel(Asset a)
        {
            try
            {
                Connect();
                Go("https://www.twitch.tv/");
                Login = cdp.EvalS("__tw.user()"); if (Login.Length == 0) return "not logged in";
                EditPanels();
                AddPanel(a);
                return "ok=" + Ok + " fail=" + Bad + " log=" + LogPath;
            }
            finally { if (cdp != null) cdp.Dispose(); }
        }

        /// <summary>
        /// The browser diagnosis: opens twitch.tv with the network log on and tells the page, the
        /// signed-in login and the requests seen. The connection is always closed.
        /// </summary>
        public string Probe()
        {
            try
            {
                Connect();
                cdp.TakeNet();
                cdp.Send("Network.enable", null);
                Go("https://www.twitch.tv/");
                Login = cdp.EvalS("__tw.user()");
                var sb = new StringBuilder();
                sb.AppendLine("url: " + cdp.EvalS("location.href"));
                sb.AppendLine("title: " + cdp.EvalS("document.title"));
                sb.AppendLine("login: " + (Login.Length > 0 ? Login : "none"));
                foreach (string l in cdp.TakeNet()) sb.AppendLine(l);
                return sb.ToString();
            }
            finally { if (cdp != null) cdp.Dispose(); }
        }

        /// <summary>
        /// Signs the program's browser out: closes it, waits until the debug port is gone, then
        /// deletes its profile folder, so the next browser job asks for a sign-in again.
        /// </summary>
        public static void Logout()
        {
            Cdp.CloseBrowser(PORT);
            for (int i = 0; i < 20; i++) { try { Cdp.PageWs(PORT); } catch { break; } Thread.Sleep(500); }
            for (int i = 0; i < 10 && Directory.Exists(Prof); i++) { try { Directory.Delete(Prof, true); } catch { } Thread.Sleep(300); }
        }

        /// <summary>
        /// Connect and WaitLogin errors, and any other exception, are logged as STOP and thrown
        /// again; a failed asset is only counted. The connection is always closed.
        /// </summary>
        public void Run(List<Asset> items)
        {
            try
            {
                say("أفتح نافذة المتصفح..."); Connect();
                WaitLogin();
                Log("login = " + Login);
                say("دخلت باسم " + Login + " — أبدأ...");

                var avs = items.Where(x => x.Kind == "avatar" || x.Kind == "banner" || x.Kind == "offline").ToList();
                if (avs.Count > 0)
                {
                    Go("https://dashboard.twitch.tv/u/" + Login + "/settings/channel");
                    WaitFor("!!__tw.btn('Update Profile Picture')", 15000);
                    foreach (Asset a in avs) Upload(a);
                }

                var panels = items.Where(x => x.Kind == "panel").ToList();
                if (panels.Count > 0)
                {
                    EditPanels();
                    foreach (Asset p in panels) AddPanel(p);
                    Log("exit: " + cdp.EvalS("__tw.toggleEdit()"));
                    Thread.Sleep(1500);
                }
                say("خلصت — شيّك بعينك في نافذة المتصفح.");
            }
            catch (Exception e) { Log("STOP: " + e); throw; }
            finally { Log("done ok=" + Ok + " fail=" + Bad); if (cdp != null) cdp.Dispose(); }
        }
    }
}
