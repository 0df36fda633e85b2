/*
 * Drives the user's own Edge or Chrome over the DevTools protocol to upload profile images and add
 * info panels on Kick. Run connects to a browser or launches one, waits for a login, and uploads
 * avatar and banner assets on the profile settings page. It then adds panels in edit mode on the
 * channel's about page. Before each step the helper script KK is injected again, because a
 * navigation clears it from the page. Each asset is reported through mark (0 started, 1 done, 2
 * failed) and counted in Ok or Bad, and a failed asset does not stop the ones after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObtaRio
{
    // Kick uploads. Small JS helpers injected into the page only FIND and TAG
    // things; the real file is handed to Chrome through DOM.setFileInputFiles
    // (with Page.setInterceptFileChooserDialog on, the native picker never opens).
    // The dialog's own Apply/Save/Confirm buttons and the panel form's Create
    // button do the saving; edit mode is left with Exit after the panels.
    class KickAuto
    {
        /// <summary>
        /// Connect uses this port both to find an open kick.com page and to launch a new browser,
        /// so both paths always reach the same debug endpoint.
        /// </summary>
        const int PORT = 9333;

        // ===== Helpers page JS (idempotent, kept in one statement) =====
        const string KK =
        "(function(){\n" +
        "if(window.__kk&&window.__kk.v===1)return 'ok';\n" +
        "var vis=function(el){if(!el)return false;var r=el.getBoundingClientRect();return r.width>0&&r.height>0;};\n" +
        "var txt=function(el){return ((el&&(el.innerText||el.getAttribute&&el.getAttribute('aria-label')))||'').replace(/\\s+/g,' ').trim();};\n" +
        "var dlg=function(){return [].filter.call(document.querySelectorAll('[role=dialog],[role=alertdialog]'),vis).pop()||null;};\n" +
        "window.__kk={v:1,\n" +
        // our session token is only a non-httpOnly cookie: ask /user with it to find out who is logged in
        "user:async function(){var m=document.cookie.match(/(?:^|; )session_token=([^;]+)/);if(!m)return '';try{var r=await fetch('/api/v1/user',{credentials:'include',headers:{Accept:'application/json',Authorization:'Bearer '+decodeURIComponent(m[1])}});if(!r.ok)return '';var j=await r.json();return (j.streamer_channel&&j.streamer_channel.slug)||j.username||'';}catch(e){return '';}},\n" +
        "btn:function(t,root){return [].filter.call((root||document).querySelectorAll('button'),function(b){return vis(b)&&(txt(b)===t||b.getAttribute('aria-label')===t);})[0]||null;},\n" +
        "click:function(el){if(!el)return false;el.scrollIntoView({block:'center'});el.click();return true;},\n" +
        "center:function(el){var r=el.getBoundingClientRect();return Math.round(r.left+r.width/2)+','+Math.round(r.top+r.height/2);},\n" +
        // the button under a page sub-heading, next to it
        "sectionBtn:function(head,label){var h=[].filter.call(document.querySelectorAll('h1,h2,h3,h4'),function(x){return vis(x)&&txt(x)===head;})[0];if(!h)return null;var c=h,b=null;for(var i=0;i<8&&c&&!b;i++){c=c.parentElement;b=this.btn(label,c);}return b;},\n" +
        "openAvatar:function(){return this.click(this.btn('Edit Avatar'))?'ok':'nobutton';},\n" +
        "openBanner:function(head){return this.click(this.sectionBtn(head,'Update Banner image'))?'ok':'nobutton';},\n" +
        "dlgOpen:function(){return !!dlg();},\n" +
        "dlgText:function(){var d=dlg();return d?txt(d).slice(0,160):'';},\n" +
        // tag the dialog's file input; the real path is then set on it
        "tagFile:function(){[].forEach.call(document.querySelectorAll('[data-bz]'),function(e){e.removeAttribute('data-bz');});var d=dlg();var i=(d&&d.querySelector('input[type=file]'))||[].slice.call(document.querySelectorAll('input[type=file]')).pop();if(!i)return 'noinput';i.setAttribute('data-bz','file');return 'ok';},\n" +
        // dialog buttons carry their own errors; only one must be fired, so the caller reads the state afterwards
        "dlgBtn:function(t){var d=dlg();var b=d&&this.btn(t,d);if(!b)return 'nobtn';if(b.disabled)return 'disabled';b.click();return 'ok';},\n" +
        // coordinates of the dialog's enabled button, for a real mouse click (see RealClick)
        "dlgBtnXY:function(t){var d=dlg();var b=d&&this.btn(t,d);return b&&!b.disabled?this.center(b):'';},\n" +
        // panels
        "editing:function(){return !!this.btn('Add');},\n" +
        "startEdit:function(){if(this.editing())return 'already';return this.click(this.btn('Edit Panel'))?'ok':'nobutton';},\n" +
        "markOld:function(){[].forEach.call(document.querySelectorAll('form'),function(f){f.setAttribute('data-kkold','1');});return true;},\n" +
        "addPanel:function(){return this.click(this.btn('Add'))?'ok':'nobutton';},\n" +
        // newest form that was NOT already there before the Add click (markOld);
        // the filter keeps us from adopting an untouched older panel that still has its old image
        "newForm:function(){[].forEach.call(document.querySelectorAll('[data-kkform]'),function(e){e.removeAttribute('data-kkform');});var f=[].filter.call(document.querySelectorAll('form:not([data-kkold])'),function(f){return f.querySelector('input[name=title]')&&f.querySelector('input[type=file]');}).pop();if(!f)return 'noform';f.setAttribute('data-kkform','1');[].forEach.call(document.querySelectorAll('[data-bz]'),function(e){e.removeAttribute('data-bz');});f.querySelector('input[type=file]').setAttribute('data-bz','file');return 'ok';},\n" +
        "formImg:function(){var f=document.querySelector('[data-kkform]');var i=f&&f.querySelector('img');return i&&i.naturalWidth?i.naturalWidth+'x'+i.naturalHeight:'';},\n" +
        // focus a named input INSIDE the active form and report where caret focus landed,
        // so the caller can type the value as real keystrokes (CDP Input.insertText) - not a
        // JS .value assignment, which React's onInput handler does not pick up
        "focusIn:function(name){var f=document.querySelector('[data-kkform]');var i=f&&f.querySelector('[name='+name+']');if(!i)return 'noinput';i.scrollIntoView({block:'center'});i.focus();if(i.select)i.select();return document.activeElement===i?'ok':'nofocus';},\n" +
        // fire only the form's own Create button; a disabled one is its answer, not an error to retry
        "create:function(){var f=document.querySelector('[data-kkform]');var b=f&&this.btn('Create',f);if(!b)return 'nobtn';if(b.disabled)return 'disabled';b.click();return 'ok';},\n" +
        // the form counts as saved when it is gone, shows an Update button or holds a channel-links image;
        // visible validation text -> 'error: ...'; anything else is still 'waiting'
        "saved:function(){var f=document.querySelector('[data-kkform]');if(!f||!document.body.contains(f))return 'gone';if(this.btn('Update',f)||[].some.call(f.querySelectorAll('img'),function(i){return /channel-links/.test(i.src);}))return 'saved';var e=[].filter.call(f.querySelectorAll('p,[role=alert]'),function(x){return vis(x)&&/required|invalid|must|error/i.test(txt(x));}).map(txt).join(' | ');return e?'error: '+e:'waiting';},\n" +
        // leave edit mode
        "exitEdit:function(){return this.click(this.btn('Exit'))?'ok':'nobutton';}\n" +
        "};return 'ok';})()";

        /// <summary>
        /// Connect sets this, and it stays null until then, so the finally blocks check for null
        /// before calling Dispose.
        /// </summary>
        Cdp cdp;
        Action<string> say;
        /// <summary>
        /// The int is the asset's state: 0 when work on it starts, 1 when it succeeds, 2 when it
        /// fails.
        /// </summary>
        Action<Asset, int> mark;
        public string LogPath;
        /// <summary>
        /// These counters are never reset, so they add up over all Upload and AddPanel calls on one
        /// instance.
        /// </summary>
        public int Ok, Bad;
        /// <summary>
        /// This holds the channel slug, or the username if there is no slug, as returned by
        /// __kk.user(). An empty string means no one is logged in, and the about-page URL is built
        /// from it.
        /// </summary>
        public string Login = "";
        /// <summary>
        /// The whole log is kept in memory because Log rewrites the file from it each time.
        /// </summary>
        StringBuilder log = new StringBuilder();

        public KickAuto(Action<string> say, Action<Asset, int> mark)
        {
            this.say = say; this.mark = mark;
            // The file name is stamped to the second. Its folder is created by Log on the first
            // write, not here.
            LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", "logs", "kick-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        }
        /// <summary>
        /// Each call rewrites the whole file, so the file always holds the complete log so far.
        /// Write errors are ignored, so logging can never stop an upload.
        /// </summary>
        void Log(string s) { log.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + s); try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); File.WriteAllText(LogPath, log.ToString(), Encoding.UTF8); } catch { } }

        /// <summary>
        /// A failed injection is only logged. The helper calls that follow then fail or return
        /// nothing, and their own checks deal with that.
        /// </summary>
        void Inject() { try { cdp.Eval(KK); } catch (Exception e) { Log("inject: " + e.Message); } }
        static readonly JavaScriptSerializer J = new JavaScriptSerializer();
        /// <summary>
        /// Serializes to a JSON string literal, which is also a valid JavaScript string, so a label
        /// can be placed inside a script. For example, Q("Channel Banner") gives "Channel Banner"
        /// with its quotes, and null gives "".
        /// </summary>
        static string Q(string s) { return J.Serialize(s ?? ""); }

        /// <summary>
        /// Polls every 600 ms and injects again on each pass, so a page that reloads while waiting
        /// still has __kk. The condition is wrapped in !!() and only a boolean true counts. Script
        /// errors count as not yet true. The method returns false on timeout, which can come up to
        /// one poll late, and with ms of 0 it returns false without evaluating the condition.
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
            // If navigate fails, any JavaScript dialog is accepted and navigate is tried once more
            // with a longer timeout. A second failure is thrown to the caller.
            Log("go " + url);
            try { cdp.Send("Page.navigate", Builder.O("url", url), 15000); }
            catch { try { cdp.Send("Page.handleJavaScriptDialog", Builder.O("accept", true), 5000); } catch { } Thread.Sleep(800); cdp.Send("Page.navigate", Builder.O("url", url), 20000); }
            Thread.Sleep(1500);
            // The readyState wait can time out without error. The fixed pauses around it leave
            // time for the page's scripts to render the buttons that the helpers look for.
            WaitFor("document.readyState==='complete'", 30000); Thread.Sleep(2500); Inject();
        }

        // Connect to a browser already listening on the debug port with a kick.com page,
        // or start Edge/Chrome in English with its own profile and wait for it.
        void Connect()
        {
            string ws = null;
            try { ws = Cdp.PageWs(PORT, "kick.com"); } catch { }
            if (ws == null)
            {
                string exe = Cdp.FindBrowser();
                if (exe == null) throw new UserError("ما لقيت متصفح Edge أو Chrome على الجهاز.");
                string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", "browser");
                Directory.CreateDirectory(prof);
                // The browser gets its own profile folder, so the user's normal profile is not
                // used. An English UI makes the button texts match the English labels that KK
                // searches for. The backgrounding flags keep the page working while its window is
                // not in front.
                ProcessStartInfo psi = new ProcessStartInfo(exe, "--remote-debugging-port=" + PORT + " --lang=en-US --accept-lang=en-US,en --user-data-dir=\"" + prof + "\" --no-first-run --no-default-browser-check --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --new-window https://kick.com/");
                psi.UseShellExecute = false;
                Process.Start(psi);
                // Polls up to 40 times, every 500 ms, giving the launched browser about 20 seconds
                // to show a kick.com page.
                for (int i = 0; i < 40 && ws == null; i++) { Thread.Sleep(500); try { ws = Cdp.PageWs(PORT, "kick.com"); } catch { } }
            }
            if (ws == null) throw new UserError("ما قدرت أفتح نافذة المتصفح.");
            cdp = new Cdp(); cdp.Connect(ws);
            cdp.Send("Page.enable", null);
            cdp.Send("Page.setInterceptFileChooserDialog", Builder.O("enabled", true));
            try { cdp.Send("Page.bringToFront", null); } catch { }
        }

        // Wait until the browser itself is logged in (channel slug or username from /user).
        void WaitLogin()
        {
            Go("https://kick.com/");
            // If the browser is already logged in, the method returns here, without the pause at
            // the end.
            Login = cdp.EvalS("__kk.user()"); if (Login.Length > 0) return;
            say("سجّل دخول كيك في نافذة المتصفح (Log In فوق) — أنتظرك...");
            DateTime end = DateTime.Now.AddMinutes(10);
            // Checks every 2.5 seconds and injects again each time, because the login may reload
            // the page. After 10 minutes it throws a UserError.
            while (Login.Length == 0)
            {
                if (DateTime.Now > end) throw new UserError("ما تم تسجيل الدخول خلال 10 دقايق.");
                Thread.Sleep(2500);
                try { Inject(); Login = cdp.EvalS("__kk.user()"); } catch { }
            }
            Thread.Sleep(2000);
        }

        // Give the file to the input tagged data-bz=file.
        void SetTaggedFile(string file)
        {
            // Starts from the root node, which is why depth 0 is enough, and looks for the input
            // that tagFile or newForm marked. Both of those remove old data-bz tags first, so
            // exactly one input carries the tag. A nodeId of 0 means there was no match.
            int root = Convert.ToInt32(((Dictionary<string, object>)cdp.Send("DOM.getDocument", Builder.O("depth", 0))["root"])["nodeId"]);
            int node = Convert.ToInt32(cdp.Send("DOM.querySelector", Builder.O("nodeId", root, "selector", "input[data-bz=file]"))["nodeId"]);
            if (node == 0) throw new Exception("file input not found");
            cdp.Send("DOM.setFileInputFiles", Builder.O("files", new List<object> { file }, "nodeId", node));
        }

        // A real mouse click at "x,y" in the page.
        void RealClick(string xy)
        {
            // Expects "x,y" as integers, as produced by __kk.center() with Math.round. The
            // coordinates are relative to the viewport, from getBoundingClientRect. Callers check
            // that the string is not empty before calling.
            string[] p = xy.Split(',');
            int x = int.Parse(p[0], CultureInfo.InvariantCulture), y = int.Parse(p[1], CultureInfo.InvariantCulture);
            cdp.Send("Input.dispatchMouseEvent", Builder.O("type", "mouseMoved", "x", x, "y", y), 8000);
            // The button is held down (buttons 1) on press and released (buttons 0) on release,
            // after a move to the same point, so the page receives a full press-and-release at one
            // spot.
            cdp.Send("Input.dispatchMouseEvent", Builder.O("type", "mousePressed", "x", x, "y", y, "button", "left", "clickCount", 1, "buttons", 1), 8000);
            cdp.Send("Input.dispatchMouseEvent", Builder.O("type", "mouseReleased", "x", x, "y", y, "button", "left", "clickCount", 1, "buttons", 0), 8000);
        }

        // Fire a dialog button from the page; if nothing changed afterwards, try once more with a real click.
        bool DialogButton(string label, string waitAfter, int ms)
        {
            // Returns false right away if the button is missing or disabled. If the button was
            // clicked, the method returns true as soon as waitAfter holds. When it does not hold
            // but the dialog text changed (an error shown), the page has answered and the method
            // returns false without clicking again. If the button can no longer be found enabled,
            // it returns true, since there is nothing to click again. Only when nothing changed is
            // one real mouse click sent, and the method then returns the result of a second wait.
            string before = cdp.EvalS("__kk.dlgText()");
            string r = cdp.EvalS("__kk.dlgBtn(" + Q(label) + ")");
            Log("  " + label + ": " + r);
            if (r != "ok") return false;
            if (WaitFor(waitAfter, ms)) return true;
            if (cdp.EvalS("__kk.dlgText()") != before) return false;
            string xy = cdp.EvalS("__kk.dlgBtnXY(" + Q(label) + ")");
            if (xy.Length == 0) return true;
            try { cdp.Send("Page.bringToFront", null, 5000); } catch { }
            RealClick(xy);
            Log("  " + label + ": real click");
            return WaitFor(waitAfter, ms);
        }

        /// <summary>
        /// Sends a key-down and key-up for Escape and ignores errors. Upload calls it twice, so up
        /// to two open dialog layers each receive an Escape.
        /// </summary>
        void Escape()
        {
            try
            {
                foreach (string type in new string[] { "keyDown", "keyUp" })
                    cdp.Send("Input.dispatchKeyEvent", Builder.O("type", type, "key", "Escape", "code", "Escape", "windowsVirtualKeyCode", 27), 5000);
            }
            catch { }
        }

        /// <summary>
        /// Opens the dialog for this asset's kind, tags and fills its file input, and passes the
        /// crop step with Apply. It finishes with Confirm or Save, and the dialog closing counts as
        /// success. Any failure marks the asset 2 and sends Escape, so the next asset starts from a
        /// page with no dialog open.
        /// </summary>
        void Upload(Asset a)
        {
            mark(a, 0); say("أرفع " + a.KindLabel + " في كيك...");
            try
            {
                Inject();
                // "avatar" uses the Edit Avatar button, "banner" uses the Channel Banner section,
                // and any other kind uses the Offline Stream Banner section.
                string r = a.Kind == "avatar" ? cdp.EvalS("__kk.openAvatar()") : cdp.EvalS("__kk.openBanner(" + Q(a.Kind == "banner" ? "Channel Banner" : "Offline Stream Banner") + ")");
                Log(a.KindLabel + " open: " + r); if (r != "ok") throw new Exception(r);
                if (!WaitFor("__kk.dlgOpen()", 6000)) throw new Exception("dialog did not open");
                Thread.Sleep(600);
                r = cdp.EvalS("__kk.tagFile()"); if (r != "ok") throw new Exception(r);
                SetTaggedFile(a.File);
                // the upload dialog shows a crop step with an Apply button first
                if (!WaitFor("__kk.dlgText().indexOf('Apply')>=0", 8000)) throw new Exception("crop step did not appear");
                Thread.Sleep(700);
                // Apply counts as done once the text Apply no longer appears in the dialog.
                if (!DialogButton("Apply", "__kk.dlgText().indexOf('Apply')<0", 6000)) throw new Exception("Apply did not work");
                Thread.Sleep(800);
                // The avatar dialog ends with Confirm and both banner dialogs end with Save.
                string end = a.Kind == "avatar" ? "Confirm" : "Save";
                if (!DialogButton(end, "!__kk.dlgOpen()", 15000))
                {
                    string why = cdp.EvalS("__kk.dlgText()");
                    // The dialog's visible text, cut to 160 characters by dlgText, goes into the
                    // failure message so the log shows what the dialog said.
                    throw new Exception(end + " did not close the dialog (" + why + ")");
                }
                Thread.Sleep(1500);
                mark(a, 1); Ok++;
            }
            catch (Exception e)
            {
                mark(a, 2); Bad++; Log("FAIL " + a.KindLabel + ": " + e.Message);
                Escape(); Escape();
            }
        }

        // JS .value is not picked up by React's onInput handler - type the text the way a real person does.
        void TypeInto(string field, string text)
        {
            // focusIn also selects the input's current text, so the inserted text replaces it
            // instead of adding to it. The method throws if the input is missing or did not get
            // focus.
            string r = cdp.EvalS("__kk.focusIn(" + Q(field) + ")"); if (r != "ok") throw new Exception(field + ": " + r);
            cdp.Send("Input.insertText", Builder.O("text", text));
            Thread.Sleep(250);
        }

        /// <summary>
        /// Runs markOld before Add, so newForm can pick only the form that Add created. Each poll
        /// of newForm also tags that form and its file input for SetTaggedFile. The file must load
        /// into the form's img before the title, the link and Create are used. Success is decided
        /// by polling saved().
        /// </summary>
        void AddPanel(Asset a)
        {
            mark(a, 0); say("أضيف بانل في كيك: " + a.Name + "...");
            try
            {
                Inject();
                cdp.Eval("__kk.markOld()");
                string r = cdp.EvalS("__kk.addPanel()"); Log(a.Name + " add: " + r); if (r != "ok") throw new Exception(r);
                if (!WaitFor("__kk.newForm()==='ok'", 8000)) throw new Exception("panel form did not appear");
                SetTaggedFile(a.File);
                // formImg gives "WxH" only once the image has loaded, for example "320x160", and
                // gives an empty string before that.
                if (!WaitFor("__kk.formImg().length>0", 8000)) throw new Exception("image did not load");
                Log("  image " + cdp.EvalS("__kk.formImg()"));
                // An empty title is not typed, so the field keeps whatever the form already holds.
                string ttl = (a.Title ?? "").Trim(); if (ttl.Length > 0) TypeInto("title", ttl);
                string lnk = (a.Link ?? "").Trim();
                // a link without a scheme gets https://
                if (lnk.Length > 0 && !lnk.StartsWith("http", StringComparison.OrdinalIgnoreCase)) lnk = "https://" + lnk;
                if (lnk.Length > 0) TypeInto("image_link", lnk);
                r = cdp.EvalS("__kk.create()"); Log("  create: " + r);
                if (r != "ok") throw new Exception("Create " + r);
                // poll saved() for up to 15 seconds until it reports something other than 'waiting'
                DateTime end = DateTime.Now.AddSeconds(15); string st = "waiting";
                while (DateTime.Now < end && st == "waiting") { Thread.Sleep(700); Inject(); st = cdp.EvalS("__kk.saved()"); }
                Log("  result: " + st);
                // A timeout leaves "waiting", and validation text gives "error: ...". Either one
                // becomes the failure message, and only "saved" and "gone" count as success.
                if (st != "saved" && st != "gone") throw new Exception(st);
                mark(a, 1); Ok++;
            }
            catch (Exception e) { mark(a, 2); Bad++; Log("FAIL panel " + a.Name + ": " + e.Message); }
        }

        /// <summary>
        /// Adds one panel without waiting for a login. It returns "not logged in" instead of
        /// throwing, and otherwise returns the counts and the log path. Edit mode is left open
        /// afterwards, and the browser connection is always closed.
        /// </summary>
        public string TestOnePanel(Asset a)
        {
            try
            {
                Connect();
                Go("https://kick.com/");
                Login = cdp.EvalS("__kk.user()"); if (Login.Length == 0) return "not logged in";
                Go("https://kick.com/" + Login + "/about");
                // The wait also ends if the page is already in edit mode. The result is ignored,
                // because startEdit returns 'already' in that case.
                WaitFor("!!__kk.btn('Edit Panel')||__kk.editing()", 15000);
                Log("edit: " + cdp.EvalS("__kk.startEdit()"));
                WaitFor("__kk.editing()", 8000);
                AddPanel(a);
                return "ok=" + Ok + " fail=" + Bad + " log=" + LogPath;
            }
            finally { if (cdp != null) cdp.Dispose(); }
        }

        /// <summary>
        /// Errors from Connect and WaitLogin, and any other exception, are logged as STOP and
        /// thrown again. A failed asset is only counted. Profile-page assets are handled first and
        /// panels second. Items of any other kind are skipped, and the browser connection is always
        /// closed at the end.
        /// </summary>
        public void Run(List<Asset> items)
        {
            try
            {
                say("أفتح نافذة المتصفح..."); Connect();
                WaitLogin();
                Log("login = " + Login);
                say("دخلت باسم " + Login + " — أبدأ...");

                // Avatar, banner and offline assets are all uploaded from the profile settings
                // page, in the order they appear in the list.
                var avs = items.Where(x => x.Kind == "avatar" || x.Kind == "banner" || x.Kind == "offline").ToList();
                if (avs.Count > 0)
                {
                    Go("https://kick.com/settings/profile");
                    WaitFor("!!__kk.btn('Edit Avatar')", 15000);
                    foreach (Asset a in avs) Upload(a);
                }

                var panels = items.Where(x => x.Kind == "panel").ToList();
                if (panels.Count > 0)
                {
                    // panels are added in edit mode, which is left again afterwards
                    Go("https://kick.com/" + Login + "/about");
                    WaitFor("!!__kk.btn('Edit Panel')||__kk.editing()", 15000);
                    Log("edit: " + cdp.EvalS("__kk.startEdit()"));
                    WaitFor("__kk.editing()", 8000);
                    foreach (Asset p in panels) AddPanel(p);
                    // The result of exitEdit is only logged. A missing Exit button does not count
                    // as a failure.
                    Log("exit: " + cdp.EvalS("__kk.exitEdit()"));
                    Thread.Sleep(1500);
                }
                say("خلصت — شيّك بعينك في نافذة المتصفح.");
            }
            catch (Exception e) { Log("STOP: " + e); throw; }
            finally { Log("done ok=" + Ok + " fail=" + Bad); if (cdp != null) cdp.Dispose(); }
        }
    }
}
