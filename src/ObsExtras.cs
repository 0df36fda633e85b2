using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObtaRio
{
    static class ObsExtras
    {
        public const string S_MAIN = "\U0001F5A5\uFE0F Main Screen";
        public const string S_SECOND = "\U0001F5A5\uFE0F Second Screen";
        public const string S_AUDIO = "\U0001F50A Audio";
        public const string GAME = "\U0001F3AE Game";

        // الشاشة تُعرّف بمعرّف العتاد لا بالاسم \\.\DISPLAYn
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string device, int devNum, ref DISPLAY_DEVICE dd, int flags);

        // صوت التطبيقات يعتمد ميزة WASAPI تدعمها OBS 30 فما فوق
        public static bool AppAudioSupported(ObsEnv env)
        {
            if (env == null || env.Ver == null || env.Ver.Major < 30) return false;
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    int build;
                    if (k != null && int.TryParse(k.GetValue("CurrentBuildNumber") as string, out build))
                        return build >= 19041; // ميزة loopback الضرورية تبدأ من Windows 10 2004
                }
            }
            catch { }
            return false;
        }

        // المتصفح الافتراضي — للافتراضيات فقط، لا مواقع المستخدم
        static string[] DefaultBrowser()
        {
            string p = null;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"))
                    if (k != null) p = ((k.GetValue("ProgId") as string) ?? "").ToLowerInvariant();
            }
            catch { }
            p = p ?? "";
            if (p.Contains("brave")) return new[] { "Brave", "brave.exe" };
            if (p.Contains("firefox")) return new[] { "Firefox", "firefox.exe" };
            if (p.Contains("opera")) return new[] { "Opera", "opera.exe" };
            if (p.Contains("msedge") || p.Contains("edge")) return new[] { "Edge", "msedge.exe" };
            if (p.Contains("chrome")) return new[] { "Chrome", "chrome.exe" };
            return new[] { "Edge", "msedge.exe" }; // الافتراضي لنظام ويندوز
        }

        // مشهد الصوت يلتقط تطبيقات الدردشة والمتصفح ويُضاف إلى بقية المشاهد
        public static bool AudioScene(Builder B, ObsEnv env)
        {
            if (!AppAudioSupported(env)) return false;
            var others = B.Scenes.Where(s => { string n = s.D["name"] as string; return n != Installer.S_CAMF && n != Installer.S_CHATF; }).ToList();
            Scene a = B.NewScene(S_AUDIO);
            B.Full(a, B.Input("\U0001F3B5 Spotify", "wasapi_process_output_capture", Builder.O("window", "Spotify:Chrome_WidgetWin_1:Spotify.exe", "priority", 2), true));
            B.Full(a, B.Input("\U0001F4AC Discord", "wasapi_process_output_capture", Builder.O("window", "Discord:Chrome_WidgetWin_1:Discord.exe", "priority", 2), true));
            var br = DefaultBrowser();
            B.Full(a, B.Input("\U0001F310 " + br[0], "wasapi_process_output_capture", Builder.O("window", ":Chrome_WidgetWin_1:" + br[1], "priority", 2), true));
            foreach (var s in others) B.Full(s, a.D, true);
            return true;
        }

        // اسم المستخدم: آخر مقطع في رابط المستخدم فقط
        static string Slug(string link, string host)
        {
            if (string.IsNullOrEmpty(link) || link.IndexOf(host, StringComparison.OrdinalIgnoreCase) < 0) return null;
            string t = link.TrimEnd('/'); int i = t.LastIndexOf('/');
            t = i >= 0 ? t.Substring(i + 1) : t;
            if (t.TrimStart('@').Length == 0) return null;
            return t.TrimStart('@');
        }
        // الرابط وتنسيقه من مكان واحد
        public static void DefaultChat(Cfg cfg, out string url, out string css)
        {
            url = null; css = null;
            string k = Slug(cfg.Get("link_kick", ""), "kick.com");
            if (k != null) { url = "https://kick.com/popout/" + k + "/chat"; css = KickChatCss; return; }
            string w = Slug(cfg.Get("link_twitch", ""), "twitch.tv");
            if (w != null) { url = "https://www.twitch.tv/popout/" + w + "/chat?darkpopout"; css = TwitchChatCss; }
        }

        static bool DeviceActive(string deviceId, bool capture)
        {
            if (string.IsNullOrEmpty(deviceId) || deviceId == "default") return true;
            int dot = deviceId.LastIndexOf(".{", StringComparison.Ordinal);
            if (dot < 0) return true;
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\" + (capture ? @"Capture\" : @"Render\") + deviceId.Substring(dot + 1)))
                {
                    if (k == null) return false;
                    object s = k.GetValue("DeviceState");
                    return s != null && (Convert.ToInt32(s) & 0xF) == 1; // فعال فقط، لا معطل ولا غير مفصول
                }
            }
            catch { return true; }
        }
        static Dictionary<string, object> Filter(int prevVer, string name, string id, Dictionary<string, object> settings)
        {
            return Builder.O("prev_ver", prevVer, "name", name, "uuid", Guid.NewGuid().ToString(), "id", id, "versioned_id", id,
                "settings", settings, "mixers", 0, "sync", 0, "flags", 0, "volume", 1.0, "balance", 0.5, "enabled", true, "muted", false,
                "push-to-mute", false, "push-to-mute-delay", 0, "push-to-talk", false, "push-to-talk-delay", 0, "hotkeys", Builder.O(),
                "deinterlace_mode", 0, "deinterlace_field_order", 0, "monitoring_type", 0, "private_settings", Builder.O());
        }
        // الترتيب: إزالة الضوضاء ثم بوابة الصوت ثم ضاغط ثم مقيد
        public static List<object> MicFilters(int prevVer)
        {
            return new List<object>
            {
                Filter(prevVer, "1 Noise Suppression", "noise_suppress_filter_v2", Builder.O("method", "rnnoise")),
                Filter(prevVer, "2 Noise Gate", "noise_gate_filter", Builder.O("open_threshold", -42.0, "close_threshold", -52.0,
                    "attack_time", 25, "hold_time", 200, "release_time", 150)),
                Filter(prevVer, "3 Compressor", "compressor_filter", Builder.O("ratio", 4.0, "threshold", -20.0,
                    "attack_time", 6, "release_time", 60, "output_gain", 3.0)),
                Filter(prevVer, "4 Limiter", "limiter_filter", Builder.O("threshold", -3.0, "release_time", 60)),
            };
        }
        // الأجهزة غير الفعالة تعود إلى الافتراضي، والمكرر منها يُحذف
        public static void FixAudio(Dictionary<string, object> col, int prevVer)
        {
            var dTaken = new HashSet<string>();
            foreach (var name in new[] { "DesktopAudioDevice1", "DesktopAudioDevice2", "AuxAudioDevice1", "AuxAudioDevice2", "AuxAudioDevice3", "AuxAudioDevice4" })
            {
                Dictionary<string, object> src = col.ContainsKey(name) ? col[name] as Dictionary<string, object> : null;
                if (src == null) continue;
                bool isAux = name.StartsWith("Aux");
                Dictionary<string, object> s = src.ContainsKey("settings") ? src["settings"] as Dictionary<string, object> : null;
                if (s == null) { s = Builder.O(); src["settings"] = s; }
                string devId = s.ContainsKey("device_id") ? s["device_id"] as string : "default";
                if (!DeviceActive(devId, isAux)) { devId = "default"; s["device_id"] = devId; }
                string key = (isAux ? "in:" : "out:") + devId;
                if (dTaken.Contains(key) && name != "DesktopAudioDevice1" && name != "AuxAudioDevice1") { col.Remove(name); continue; }
                dTaken.Add(key);
                src["push-to-talk"] = false;
                src["muted"] = false;
                src["enabled"] = true;
                if (src.ContainsKey("hotkeys") && src["hotkeys"] is Dictionary<string, object>) ((Dictionary<string, object>)src["hotkeys"])["libobs.push-to-talk"] = new List<object>();
            }
            // الميكروفون يُهيأ بالفلاتر فقط إن كان فارغاً — وما هو موجود يُترك كما هو
            Dictionary<string, object> mic = col.ContainsKey("AuxAudioDevice1") ? col["AuxAudioDevice1"] as Dictionary<string, object> : null;
            if (mic != null)
            {
                List<object> f = mic.ContainsKey("filters") ? mic["filters"] as List<object> : null;
                if (f == null || f.Count == 0) mic["filters"] = MicFilters(prevVer);
            }
        }

        static string MonitorId(Screen s)
        {
            for (int i = 0; ; i++)
            {
                DISPLAY_DEVICE dd = new DISPLAY_DEVICE();
                dd.cb = Marshal.SizeOf(dd);
                if (!EnumDisplayDevices(s.DeviceName, i, ref dd, 1)) break;
                if ((dd.StateFlags & 0x1) != 0 && !string.IsNullOrEmpty(dd.DeviceID)) return dd.DeviceID;
            }
            DISPLAY_DEVICE d = new DISPLAY_DEVICE();
            d.cb = Marshal.SizeOf(d);
            if (!EnumDisplayDevices(s.DeviceName, 0, ref d, 1)) return null;
            return d.DeviceID;
        }

        // كل عنصر: [اسم المصدر في OBS, الاسم الذي يراه المستخدم, معرّف العتاد] — الأول هو الرئيسي
        public static List<string[]> Screens()
        {
            var L = new List<string[]>();
            try
            {
                Screen p = Screen.PrimaryScreen;
                var pid = MonitorId(p);
                // بلا معرّف العتاد لا تُضاف الشاشة
                if (pid != null) L.Add(new[] { S_MAIN, "Main Screen", pid });
                Screen sec = Screen.AllScreens.FirstOrDefault(x => !x.Primary);
                var sid = sec != null ? MonitorId(sec) : null;
                if (sid != null) L.Add(new[] { S_SECOND, "Second Screen", sid });
            }
            catch { }
            return L;
        }

        public static readonly string[][] HotkeyChoices = new[]
        {
            new[] { "ctrl+alt", "Ctrl + Alt + 1…8" }, new[] { "alt", "Alt + 1…8" }, new[] { "ctrl+shift", "Ctrl + Shift + 1…8" },
            new[] { "shift+alt", "Shift + Alt + 1…8" }, new[] { "none", "بدون اختصارات" }
        };
        public static string HotkeyLabel(string mod)
        {
            foreach (var c in HotkeyChoices) if (c[0] == mod) return c[1];
            return "";
        }
        public static void SceneHotkeys(Builder B, string mod)
        {
            mod = (mod ?? "ctrl+alt").ToLowerInvariant();
            if (mod == "none") return;
            int n = 0;
            foreach (var s in B.Scenes)
            {
                string name = s.D["name"] as string;
                // مشاهد الكاميرا/الدردشة و"🔊 Audio" تظل بلا اختصار
                if (name == Installer.S_CAMF || name == Installer.S_CHATF || name == S_AUDIO) continue;
                if (++n > 9) break;
                var hk = Builder.O("key", "OBS_KEY_" + n);
                if (mod.Contains("ctrl")) hk["control"] = true;
                if (mod.Contains("alt")) hk["alt"] = true;
                if (mod.Contains("shift")) hk["shift"] = true;
                s.D["hotkeys"] = Builder.O("OBSBasic.SelectScene", new List<object> { hk });
            }
        }
        public static void ChatDock(ObsEnv env, string chatUrl, string title)
        {
            if (string.IsNullOrEmpty(chatUrl)) return;
            try
            {
                var ser = new JavaScriptSerializer();
                string cur = Ini.Get(env.UserIni, "BasicWindow", "ExtraBrowserDocks");
                List<object> docks = new List<object>();
                if (!string.IsNullOrEmpty(cur))
                {
                    object o = ser.DeserializeObject(cur);
                    if (o is object[]) docks = ((object[])o).ToList();
                }
                if (docks.Any(d => d is Dictionary<string, object> && chatUrl.Equals(((Dictionary<string, object>)d)["url"] as string, StringComparison.OrdinalIgnoreCase))) return;
                docks.Add(Builder.O("title", title, "url", chatUrl, "uuid", Guid.NewGuid().ToString()));
                Ini.Set(env.UserIni, "BasicWindow", "ExtraBrowserDocks", ser.Serialize(docks));
            }
            catch { }
        }
        // بلا أبعاد محفوظة تُكتب أبعاد الرسم والإخراج
        public static void Canvas(ObsEnv env)
        {
            try
            {
                string prof = Ini.Get(env.UserIni, "Basic", "ProfileDir");
                if (string.IsNullOrEmpty(prof)) return;
                string basicIni = Path.Combine(Path.Combine(env.ProfilesDir, prof), "basic.ini");
                if (!File.Exists(basicIni) || !string.IsNullOrEmpty(Ini.Get(basicIni, "Video", "BaseCX"))) return;
                Ini.Set(basicIni, "Video", "BaseCX", env.W.ToString());
                Ini.Set(basicIni, "Video", "BaseCY", env.H.ToString());
                if (string.IsNullOrEmpty(Ini.Get(basicIni, "Video", "OutputCX")))
                {
                    Ini.Set(basicIni, "Video", "OutputCX", env.W.ToString());
                    Ini.Set(basicIni, "Video", "OutputCY", env.H.ToString());
                }
            }
            catch { }
        }

        public static void Bitrate(ObsEnv env)
        {
            try
            {
                string prof = Ini.Get(env.UserIni, "Basic", "ProfileDir");
                if (string.IsNullOrEmpty(prof)) return;
                string profDir = Path.Combine(env.ProfilesDir, prof);
                string basicIni = Path.Combine(profDir, "basic.ini");
                if (!File.Exists(basicIni)) return;
                if (string.IsNullOrEmpty(Ini.Get(basicIni, "SimpleOutput", "VBitrate")))
                    Ini.Set(basicIni, "SimpleOutput", "VBitrate", "6000"); // للوضع البسيط فقط
                string encPath = Path.Combine(profDir, "streamEncoder.json");
                var ser = new JavaScriptSerializer();
                Dictionary<string, object> e = null;
                try { if (File.Exists(encPath)) e = ser.DeserializeObject(File.ReadAllText(encPath, Encoding.UTF8)) as Dictionary<string, object>; } catch { }
                if (e == null) e = new Dictionary<string, object>();
                if (e.ContainsKey("bitrate")) return; // موجود سابق لا يُمسّ
                e["rate_control"] = "CBR";
                e["bitrate"] = 6000; // كيلوبت
                e["keyint_sec"] = 2;
                File.WriteAllText(encPath, ser.Serialize(e), new UTF8Encoding(false));
            }
            catch { }
        }

        public const string KickChatCss =
@"body{background-color:rgba(0,0,0,0)!important;margin:0 auto;overflow:hidden}
html,body,main,div,#channel-chatroom,#chatroom-messages{background:transparent!important;background-color:transparent!important;border-color:transparent!important}
#channel-chatroom>.contents>div:first-child,#chatroom-footer{display:none!important}
#channel-chatroom{--chatroom-font-size:19px!important;--chatroom-timestamps-display:none!important}
#chatroom-messages{scrollbar-width:none}
::-webkit-scrollbar{display:none}
#chatroom-messages [data-index] .rounded-lg{color:#fff!important;font-family:'Segoe UI',Tahoma,sans-serif;font-weight:600;text-shadow:0 0 3px #000,0 2px 4px #000,0 0 8px rgba(0,0,0,.8)}
#chatroom-messages button[title]{text-shadow:0 0 3px #000,0 2px 4px #000}";

        const string TwitchChatCss =
@"body{background-color:rgba(0,0,0,0)!important;margin:0 auto;overflow:hidden}";
    }

    // عميل obs-websocket 5
    class ObsWs : IDisposable
    {
        ClientWebSocket ws;
        int nextId;
        readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };

        public static string ConfigPath(ObsEnv env)
        {
            return Path.Combine(env.Root, "plugin_config", "obs-websocket", "config.json");
        }

        // يفعّل الخادم في ملف JSON، وعلى OBS دون 30 في مفاتيح INI المقابلة أيضاً
        public static void Enable(ObsEnv env, out int port, out string password)
        {
            string path = ConfigPath(env);
            Dictionary<string, object> cfg = null;
            try { cfg = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>; } catch { }
            if (cfg == null) cfg = new Dictionary<string, object> { { "alerts_enabled", false }, { "first_load", false }, { "server_port", 4455 } };
            // على OBS دون 30 يُقرأ المنفذ وكلمة السر من الإعدادات العامة
            if (env.Ver != null && env.Ver.Major < 30 && env.GlobalIni != null)
            {
                try
                {
                    string p = Ini.Get(env.GlobalIni, "OBSWebSocket", "ServerPassword");
                    if (!string.IsNullOrEmpty(p)) { string ep = cfg.ContainsKey("server_password") ? cfg["server_password"] as string : null; if (string.IsNullOrEmpty(ep)) cfg["server_password"] = p; }
                    int iniPort;
                    if (int.TryParse(Ini.Get(env.GlobalIni, "OBSWebSocket", "ServerPort"), out iniPort) && iniPort > 0) cfg["server_port"] = iniPort;
                }
                catch { }
            }
            port = cfg.ContainsKey("server_port") ? Convert.ToInt32(cfg["server_port"]) : 4455;
            password = cfg.ContainsKey("server_password") ? cfg["server_password"] as string : null;
            bool auth = !cfg.ContainsKey("auth_required") || true.Equals(cfg["auth_required"]);
            // إن عُطّلت الحماية صراحة يُحترم ذلك، وإلا تُولّد كلمة سر عند غيابها
            if (auth && string.IsNullOrEmpty(password))
            {
                byte[] b = new byte[12];
                using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
                password = Convert.ToBase64String(b).Replace("+", "a").Replace("/", "b").Replace("=", "");
                cfg["server_password"] = password;
            }
            if (!auth) password = null;
            cfg["auth_required"] = auth;
            cfg["server_enabled"] = true;
            cfg["first_load"] = false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(cfg), new UTF8Encoding(false));
            if (env.Ver != null && env.Ver.Major < 30 && env.GlobalIni != null)
            {
                try
                {
                    Ini.Set(env.GlobalIni, "OBSWebSocket", "FirstLoad", "false");
                    Ini.Set(env.GlobalIni, "OBSWebSocket", "ServerEnabled", "true");
                    Ini.Set(env.GlobalIni, "OBSWebSocket", "ServerPort", port.ToString());
                    Ini.Set(env.GlobalIni, "OBSWebSocket", "AuthRequired", auth ? "true" : "false");
                    if (auth) Ini.Set(env.GlobalIni, "OBSWebSocket", "ServerPassword", password);
                }
                catch { }
            }
        }

        static string Sha(string s)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        Dictionary<string, object> Recv()
        {
            byte[] buf = new byte[1 << 16];
            using (var ms = new MemoryStream())
            {
                WebSocketReceiveResult r;
                do
                {
                    var t = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (!t.Wait(30000)) throw new Exception("OBS did not answer");
                    r = t.Result;
                    if (r.MessageType == WebSocketMessageType.Close) throw new UserError("OBS قفل الاتصال.");
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                return js.DeserializeObject(Encoding.UTF8.GetString(ms.ToArray())) as Dictionary<string, object>;
            }
        }
        void SendObj(object o)
        {
            byte[] b = Encoding.UTF8.GetBytes(js.Serialize(o));
            ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        public bool TryConnect(int port, string password)
        {
            return TryConnect(port, password, 30000);
        }
        // يعيد المحاولة ضمن مهلة زمنية ما دام الخادم لا يستجيب
        public bool TryConnect(int port, string password, int budgetMs)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int sleep = 500;
            while (true)
            {
                bool reached;
                if (TryConnectOnce(port, password, out reached)) return true;
                if (reached) return false; // الخادم موجود لكنه رفض
                if (sw.ElapsedMilliseconds + sleep >= budgetMs) return false;
                System.Threading.Thread.Sleep(sleep);
                sleep = Math.Min(sleep * 2, 4000);
            }
        }
        bool TryConnectOnce(int port, string password, out bool reached)
        {
            reached = false;
            try
            {
                if (ws != null) { try { ws.Abort(); ws.Dispose(); } catch { } }
                ws = new ClientWebSocket();
                ws.Options.AddSubProtocol("obswebsocket.json");
                try { ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port), CancellationToken.None).Wait(3000); } catch { }
                if (ws.State != WebSocketState.Open) { try { ws.Abort(); } catch { } return false; }
                reached = true;
                var hello = Recv();
                var d = hello["d"] as Dictionary<string, object>;
                var iden = Builder.O("rpcVersion", 1, "eventSubscriptions", 0);
                if (d.ContainsKey("authentication"))
                {
                    var au = d["authentication"] as Dictionary<string, object>;
                    string secret = Sha((password ?? "") + (string)au["salt"]);
                    iden["authentication"] = Sha(secret + (string)au["challenge"]);
                }
                SendObj(Builder.O("op", 1, "d", iden));
                var ok = Recv();
                return Convert.ToInt32(ok["op"]) == 2;
            }
            catch { try { if (ws != null) ws.Abort(); } catch { } return false; }
        }

        public Dictionary<string, object> Call(string type, Dictionary<string, object> data = null)
        {
            string id = "r" + (++nextId);
            SendObj(Builder.O("op", 6, "d", Builder.O(
                "requestType", type, "requestId", id, "requestData", data ?? Builder.O())));
            Dictionary<string, object> res;
            while (true)
            {
                var m = Recv();
                if (Convert.ToInt32(m["op"]) != 7) continue; // الأحداث تُتجاوز
                var d = m["d"] as Dictionary<string, object>;
                if ((d["requestId"] as string) == id) { res = d; break; }
            }
            var st = res["requestStatus"] as Dictionary<string, object>;
            if (!true.Equals(st["result"])) throw new Exception(type + " failed: " + st["code"] + " " + (st.ContainsKey("comment") ? st["comment"] : ""));
            return (res.ContainsKey("responseData") ? res["responseData"] as Dictionary<string, object> : null) ?? Builder.O();
        }
        public bool Broken { get { return ws == null || ws.State != WebSocketState.Open; } }
        public void Dispose() { try { if (ws != null) ws.Abort(); } catch { } }
    }
    class ObsLinkFailed : UserError { public ObsLinkFailed(string m) : base(m) { } }
}
