/*
 * Drives a locally running Edge or Chrome over its remote debugging port. Static helpers find the
 * browser executable, pick a tab's socket address from /json/list, and ask the browser to close.
 * An instance connects to one target, and a background thread reads every message, filing command
 * replies by id and queueing file-chooser events. Send, WaitChooser and Eval block on the shared
 * lock until their item arrives or time runs out. Connect must come before any Send, and once the
 * socket closes every waiter is woken and fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace ObtaRio
{
    class Cdp : IDisposable
    {
        ClientWebSocket ws;
        /// <summary>
        /// Ids are taken under lk starting at 1, so concurrent Send calls never share one.
        /// </summary>
        int nextId = 0;
        readonly object lk = new object();
        readonly object sendLk = new object();   // serializes all ws writes
        /// <summary>
        /// Replies are parked here by the reader thread until the Send waiting on that id removes
        /// them.
        /// </summary>
        Dictionary<int, Dictionary<string, object>> resp = new Dictionary<int, Dictionary<string, object>>();
        /// <summary>
        /// Holds the params of Page.fileChooserOpened events, oldest first; they pile up until
        /// taken or cleared.
        /// </summary>
        Queue<Dictionary<string, object>> choosers = new Queue<Dictionary<string, object>>();
        /// <summary>
        /// Set once by the reader thread when it stops and never reset.
        /// </summary>
        bool closed;
        public List<string> NetLog;   // لما مفعّل: سجل كل الطلبات (للتشخيص)
        /// <summary>
        /// Returns the lines gathered so far and starts an empty log. This also switches logging on
        /// when it was off, because the reader logs only while NetLog is non-null.
        /// </summary>
        public List<string> TakeNet()
        {
            lock (lk)
            {
                List<string> r = NetLog ?? new List<string>();
                NetLog = new List<string>();
                return r;
            }
        }
        /// <summary>
        /// No length cap and a deep recursion limit, so large or deeply nested messages still
        /// deserialize.
        /// </summary>
        readonly System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 2000 };

        // Edge أو Chrome المركّب
        public static string FindBrowser()
        {
            // Checks the registry App Paths first, Edge before Chrome and machine before user. The
            // default value may be quoted, so quotes are trimmed before the file check.
            foreach (string exe in new[] { "msedge.exe", "chrome.exe" })
                foreach (Microsoft.Win32.RegistryKey root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
                {
                    try
                    {
                        using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                        {
                            string p = k == null ? null : k.GetValue("") as string;
                            if (!string.IsNullOrEmpty(p) && File.Exists(p.Trim('"'))) return p.Trim('"');
                        }
                    }
                    catch { }
                }
            // Next come the default install folders; null is returned when none exists.
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), pw = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            foreach (string c in new[] { Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"), Path.Combine(pw, @"Microsoft\Edge\Application\msedge.exe"), Path.Combine(pw, @"Google\Chrome\Application\chrome.exe"), Path.Combine(pf, @"Google\Chrome\Application\chrome.exe") })
                if (File.Exists(c)) return c;
            return null;
        }

        // سكّر المتصفح نظيف (يخلّي الإعدادات تنحفظ في الملف)
        public static void CloseBrowser(int port)
        {
            try
            {
                string ver;
                // Reads the browser-level socket from /json/version rather than a tab socket.
                using (var wc = new WebClient()) ver = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(wc.DownloadString("http://127.0.0.1:" + port + "/json/version")) is Dictionary<string, object> v ? v["webSocketDebuggerUrl"] as string : null;
                if (ver == null) return;
                using (var w = new ClientWebSocket())
                {
                    // Each step waits at most four seconds, and no reply is awaited; the
                    // half-second pause gives the message time to leave before the socket is
                    // disposed. Any failure, including nothing listening on the port, is ignored.
                    w.ConnectAsync(new Uri(ver), System.Threading.CancellationToken.None).Wait(4000);
                    byte[] b = Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"Browser.close\"}");
                    w.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).Wait(4000);
                    Thread.Sleep(500);
                }
            }
            catch { }
        }

        // نوع الصفحة الحقيقية (تجاهل DevTools وإضافات الصفحات وأي شيء مو تبويب)
        public static string PageWs(int port, string prefer)
        {
            // Keeps only "page" targets whose URL is not devtools:, then returns the socket of the
            // first whose URL contains prefer, else the first page, else null. An empty prefer
            // matches every URL, so the first page wins.
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                var arr = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(wc.DownloadString("http://127.0.0.1:" + port + "/json/list")) as object[];
                if (arr == null) return null;
                var pages = new List<Dictionary<string, object>>();
                foreach (var t in arr) { var d = t as Dictionary<string, object>; if (d != null && d["type"] as string == "page" && !(d["url"] as string ?? "").StartsWith("devtools:")) pages.Add(d); }
                var d2 = pages.FirstOrDefault(t => (t["url"] as string ?? "").Contains(prefer)) ?? pages.FirstOrDefault();
                return d2 == null ? null : d2["webSocketDebuggerUrl"] as string;
            }
        }
        public static string PageWs(int port)
        {
            // النوع 'page' فقط — مو 'webview'/'other'
            using (var wc = new WebClient()) { wc.Encoding = Encoding.UTF8; var arr = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(wc.DownloadString("http://127.0.0.1:" + port + "/json/list")) as object[]; if (arr != null) foreach (var t in arr) { var d = t as Dictionary<string, object>; if (d != null && d["type"] as string == "page") { string url = d["url"] as string ?? ""; if (!url.StartsWith("devtools:")) return d["webSocketDebuggerUrl"] as string; } } }
            return null;
        }

        public void Connect(string url)
        {
            // Blocks until the socket is open, then starts a background reader that runs until the
            // socket closes or a receive fails.
            ws = new ClientWebSocket();
            ws.ConnectAsync(new Uri(url), System.Threading.CancellationToken.None).Wait();
            new Thread(() =>
            {
                // A message longer than the 64 KB buffer arrives in several frames, which are
                // joined in ms until EndOfMessage.
                byte[] buf = new byte[65536];
                try
                {
                    while (ws.State == WebSocketState.Open)
                    {
                        var ms = new MemoryStream();
                        WebSocketReceiveResult r;
                        // A Close frame is thrown as an exception, so the loop ends through the
                        // same path as a failed receive.
                        do { r = ws.ReceiveAsync(new ArraySegment<byte>(buf), System.Threading.CancellationToken.None).Result; if (r.MessageType == WebSocketMessageType.Close) throw new Exception("closed"); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                        string s = Encoding.UTF8.GetString(ms.ToArray());
                        // مطابقة صارمة: نفحص '{"id"' — '"id":' موجودة داخل كل حدث CDP (جسم الشبكة يحتوي "id":...)
                        if (s.StartsWith("{\"id\""))
                        {
                            var d = js.DeserializeObject(s) as Dictionary<string, object>;
                            // Replies are stored by id and all waiters are woken; each Send then
                            // checks for its own id.
                            if (d != null) lock (lk) { resp[Convert.ToInt32(d["id"])] = d; Monitor.PulseAll(lk); }
                        }
                        else
                        {
                            // Only three network event kinds are logged, and only while NetLog is
                            // set. Requests to some URL patterns and .js files are skipped, and
                            // post bodies are cut to 300 characters, giving lines such as "REQ id
                            // POST url body=…", "RES id status url" or "FAIL id error". Parse
                            // errors drop the line, and continue skips the chooser check for these
                            // events.
                            if (NetLog != null && s.StartsWith("{\"method\":\"Network."))
                                if (s.Contains("\"Network.requestWillBeSent\"") || s.Contains("\"Network.responseReceived\"") || s.Contains("\"Network.loadingFailed\""))
                                { try { var net = js.DeserializeObject(s) as Dictionary<string, object>; var np = net["params"] as Dictionary<string, object>; string m = (string)net["method"]; string line; if (m == "Network.requestWillBeSent") { var rq = np["request"] as Dictionary<string, object>; string url0 = rq["url"] as string; if (url0.Contains("static-cdn") || url0.EndsWith(".js") || url0.Contains("spade") || url0.Contains("countess")) continue; string post = rq.ContainsKey("postData") ? (rq["postData"] as string ?? "") : ""; line = "REQ " + np["requestId"] + " " + rq["method"] + " " + url0 + (post.Length > 0 ? " body=" + (post.Length > 300 ? post.Substring(0, 300) : post) : ""); } else if (m == "Network.responseReceived") { var rs = np["response"] as Dictionary<string, object>; line = "RES " + np["requestId"] + " " + rs["status"] + " " + rs["url"]; } else line = "FAIL " + np["requestId"] + " " + np["errorText"]; lock (lk) NetLog.Add(line); } catch { } continue; }
                            // Chooser events are queued for WaitChooser; every other event is
                            // dropped.
                            if (s.Contains("\"Page.fileChooserOpened\"")) { var d = js.DeserializeObject(s) as Dictionary<string, object>; lock (lk) { choosers.Enqueue(d["params"] as Dictionary<string, object>); Monitor.PulseAll(lk); } }
                        }
                    }
                }
                catch { }
                // Whatever ended the loop, closed is set and waiters are woken, so Send and
                // WaitChooser stop instead of running to their timeout.
                lock (lk) { closed = true; Monitor.PulseAll(lk); }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends one command with a fresh id and blocks until its reply arrives, the socket closes,
        /// or timeout milliseconds pass. The write happens outside lk so the reader can keep filing
        /// replies, while sendLk stops concurrent writes from overlapping on the ClientWebSocket.
        /// </summary>
        public Dictionary<string, object> Send(string method, Dictionary<string, object> p = null, int timeout = 30000)
        {
            int id;
            lock (lk) id = ++nextId;
            string msg = js.Serialize(Builder.O("id", id, "method", method, "params", p ?? Builder.O()));
            lock (sendLk)
                ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg)), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).Wait();
            // The deadline is fixed before waiting, so wakeups meant for other ids only shorten
            // the remaining wait.
            DateTime until = DateTime.Now.AddMilliseconds(timeout);
            lock (lk)
            {
                while (!resp.ContainsKey(id))
                {
                    // A closed connection is checked before the deadline and raises UserError; a
                    // timeout raises a plain Exception naming the method.
                    if (closed) throw new UserError("انقطع الاتصال بالمتصفح (يمكن انسكّرت النافذة).");
                    int left = (int)(until - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) throw new Exception("timeout: " + method);
                    Monitor.Wait(lk, left);
                }
                var r = resp[id]; resp.Remove(id);
                // An error reply becomes an exception. A reply without result returns an empty
                // dictionary, never null.
                if (r.ContainsKey("error")) throw new Exception(method + ": " + js.Serialize(r["error"]));
                return (r.ContainsKey("result") ? r["result"] as Dictionary<string, object> : null) ?? Builder.O();
            }
        }

        /// <summary>
        /// Drops queued chooser events so a later WaitChooser sees only choosers opened after this
        /// call.
        /// </summary>
        public void ClearChoosers() { lock (lk) choosers.Clear(); }
        /// <summary>
        /// Returns the backendNodeId of the oldest queued chooser, waiting up to ms. It returns
        /// null on timeout, or once closed with the queue empty; events already queued are still
        /// returned after close.
        /// </summary>
        public int? WaitChooser(int ms)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            lock (lk)
            {
                while (choosers.Count == 0)
                {
                    int left = (int)(until - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || closed) return null;
                    Monitor.Wait(lk, left);
                }
                return Convert.ToInt32(choosers.Dequeue()["backendNodeId"]);
            }
        }

        /// <summary>
        /// Runs the expression with awaitPromise and returnByValue, so a promise is awaited and the
        /// value comes back as plain JSON data; userGesture is set on every call. A thrown error
        /// becomes an Exception carrying up to 400 characters of details, and a result with no
        /// value, such as undefined, returns null.
        /// </summary>
        public object Eval(string expr, int timeout = 30000)
        {
            var r = Send("Runtime.evaluate", Builder.O("expression", expr, "awaitPromise", true, "returnByValue", true, "userGesture", true), timeout);
            if (r.ContainsKey("exceptionDetails")) { string d = js.Serialize(r["exceptionDetails"]); throw new Exception("JS: " + (d.Length > 400 ? d.Substring(0, 400) : d)); }
            var res = r.ContainsKey("result") ? r["result"] as Dictionary<string, object> : null;
            if (res == null || !res.ContainsKey("value")) return null;
            return res["value"];
        }
        /// <summary>
        /// Uses a five-minute default timeout and turns the value into invariant-culture text, so
        /// 1.5 stays "1.5"; null becomes an empty string.
        /// </summary>
        public string EvalS(string expr, int timeout = 300000) { object v = Eval(expr, timeout); return v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Abort makes the pending receive fail, which ends the reader thread and marks the
        /// connection closed.
        /// </summary>
        public void Dispose() { try { if (ws != null) ws.Abort(); } catch { } }
    }
}
