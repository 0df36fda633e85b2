/*
 * STAND-IN for OBS Studio (obs64.exe), which these machines lack. It reads OBS's own settings under
 * $HOME/.config/obs-studio or where global.ini's [Locations] move them (user.ini, else global.ini:
 * [Basic] SceneCollectionFile and ProfileDir;
 * the profile's basic.ini canvas; plugin_config/obs-websocket/config.json), holds the current scene
 * collection in memory and serves obs-websocket 5 (JSON) on 127.0.0.1:server_port for the requests
 * the program sends, writing the collection and the canvas back to those files on every change.
 * While it runs it keeps .sentinel/run_<stamp>, and each start writes a log under logs/.
 * STUB_OBS_NO_WS=1 keeps the websocket closed.
 *
 * Under Mono a managed exe shows as the process "mono-sgen". So when not already running as
 * "obs64", this exe runs itself under a copy of the Mono runtime at bin/64BIT/obs64.exe (made by build.sh, or on
 * first use) and waits for it: that process is named obs64, and its main module matches this
 * exe's path when compared without case, as paths are on Windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Mono.Unix;
using Mono.Unix.Native;
using Dict = System.Collections.Generic.Dictionary<string, object>;

/// <summary>
/// Main first re-runs itself under the obs64 host through Relaunch, then derives every file
/// location from global.ini and user.ini before anything else touches the collection. It then
/// blocks in the accept loop, giving each client its own thread in Serve. Serve performs the
/// WebSocket upgrade and the hello/identify exchange, then reads frames through ReadMsg and passes
/// each request to Handle. Handle runs Run under the single Gate lock, because all clients share
/// the in-memory collection Col and the Canvas array. Run calls Save after each change. A
/// background signal thread deletes the sentinel and exits.
/// </summary>
static class Obs
{
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
    static readonly object Gate = new object();
    static readonly string[] Bounds = { "OBS_BOUNDS_NONE", "OBS_BOUNDS_STRETCH", "OBS_BOUNDS_SCALE_INNER", "OBS_BOUNDS_SCALE_OUTER",
        "OBS_BOUNDS_SCALE_TO_WIDTH", "OBS_BOUNDS_SCALE_TO_HEIGHT", "OBS_BOUNDS_MAX_ONLY" };
    static readonly string[] Kinds = { "ffmpeg_source", "image_source", "browser_source", "dshow_input", "game_capture", "monitor_capture",
        "window_capture", "color_source_v3", "wasapi_input_capture", "wasapi_output_capture", "wasapi_process_output_capture" };
    static readonly string[] Devices = { "DesktopAudioDevice1", "DesktopAudioDevice2", "AuxAudioDevice1", "AuxAudioDevice2", "AuxAudioDevice3", "AuxAudioDevice4" };
    static string ColPath, BasicIni, Sentinel, LogPath;
    static Dict Col;
    static int[] Canvas = new int[4];

    class Fail : Exception { public int Code; public Fail(int c, string m) : base(m) { Code = c; } }

    static int Main(string[] args)
    {
        // Like a window program, it keeps none of its starter's console streams open.
        int nul = Syscall.open("/dev/null", OpenFlags.O_RDWR);
        for (int fd = 0; fd < 3; fd++) Syscall.dup2(nul, fd);
        if (Path.GetFileName(UnixPath.ReadLink("/proc/self/exe")) != "obs64.exe") return Relaunch(args);
        // global.ini's [Locations] may move the settings, the scene collections and the profiles
        string home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), global = Path.Combine(home, "obs-studio", "global.ini");
        Func<string, string> at = k => { string v = IniGet(global, "Locations", k); return Path.Combine(!string.IsNullOrEmpty(v) && Directory.Exists(v) ? v : home, "obs-studio"); };
        string root = at("Configuration");
        string user = Path.Combine(root, "user.ini");
        if (!File.Exists(user)) user = Path.Combine(root, "global.ini");
        string file = IniGet(user, "Basic", "SceneCollectionFile") ?? "Untitled";
        if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) file += ".json";
        ColPath = Path.Combine(at("SceneCollections"), "basic", "scenes", file);
        Col = File.Exists(ColPath) ? (Dict)Js.DeserializeObject(File.ReadAllText(ColPath, Encoding.UTF8))
            : new Dict { { "name", Path.GetFileNameWithoutExtension(file) }, { "sources", new List<object>() }, { "scene_order", new List<object>() } };
        string prof = IniGet(user, "Basic", "ProfileDir");
        BasicIni = string.IsNullOrEmpty(prof) ? null : Path.Combine(at("Profiles"), "basic", "profiles", prof, "basic.ini");
        int n;
        Canvas[0] = int.TryParse(IniGet(BasicIni, "Video", "BaseCX"), out n) ? n : 1920;
        Canvas[1] = int.TryParse(IniGet(BasicIni, "Video", "BaseCY"), out n) ? n : 1080;
        Canvas[2] = int.TryParse(IniGet(BasicIni, "Video", "OutputCX"), out n) ? n : Canvas[0];
        Canvas[3] = int.TryParse(IniGet(BasicIni, "Video", "OutputCY"), out n) ? n : Canvas[1];

        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        Directory.CreateDirectory(Path.Combine(root, ".sentinel"));
        Sentinel = Path.Combine(root, ".sentinel", "run_" + stamp.Replace(" ", "_"));
        File.WriteAllText(Sentinel, "");
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        LogPath = Path.Combine(root, "logs", stamp + ".txt");
        Log("start " + string.Join(" ", args) + "  collection=" + ColPath);
        new Thread(() =>
        {
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
            Log("closed");
            try { File.Delete(Sentinel); } catch { }
            Environment.Exit(0);
        }) { IsBackground = true }.Start();

        Dict cfg = null;
        try { cfg = Js.DeserializeObject(File.ReadAllText(Path.Combine(root, "plugin_config", "obs-websocket", "config.json"), Encoding.UTF8)) as Dict; } catch { }
        TcpListener l = null;
        if (cfg != null && true.Equals(Get(cfg, "server_enabled")) && Environment.GetEnvironmentVariable("STUB_OBS_NO_WS") != "1")
        {
            int port = cfg.ContainsKey("server_port") ? Convert.ToInt32(cfg["server_port"]) : 4455;
            string pwd = false.Equals(Get(cfg, "auth_required")) ? null : (Get(cfg, "server_password") as string ?? "");
            try { l = new TcpListener(IPAddress.Loopback, port); l.Start(); Log("websocket on port " + port); }
            catch (Exception e) { Log("websocket failed: " + e.Message); l = null; }
            while (l != null) { var c = l.AcceptTcpClient(); new Thread(() => Serve(c, pwd)) { IsBackground = true }.Start(); }
        }
        Log("websocket off");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static int Relaunch(string[] args)
    {
        string self = typeof(Obs).Assembly.Location, dir = Path.GetDirectoryName(self);
        string host = Path.Combine(Path.GetDirectoryName(dir), Path.GetFileName(dir).ToUpperInvariant(), "obs64.exe");
        if (!File.Exists(host))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(host));
            File.Copy("/proc/self/exe", host + ".tmp", true);
            Syscall.chmod(host + ".tmp", FilePermissions.ACCESSPERMS);
            File.Move(host + ".tmp", host);
        }
        var psi = new ProcessStartInfo(host, string.Join(" ", new[] { self }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
    }

    static object Get(Dict d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v : null; }

    static void Log(string s)
    {
        lock (LogPath) File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\n");
    }

    // ---- obs-websocket 5 over a plain WebSocket (RFC 6455) ----
    static void Serve(TcpClient c, string pwd)
    {
        try
        {
            using (c)
            {
                var s = c.GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n")) { int b = s.ReadByte(); if (b < 0) return; head.Append((char)b); }
                var key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase);
                if (!key.Success) { Raw(s, "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"); return; }
                string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                // The reply always names the obswebsocket.json subprotocol, whatever the client
                // asked for. The real obs-websocket can also negotiate obswebsocket.msgpack, which
                // this stub never offers.
                Raw(s, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept
                    + "\r\nSec-WebSocket-Protocol: obswebsocket.json\r\n\r\n");
                string salt = Rand(), challenge = Rand();
                var hello = O("obsWebSocketVersion", "5.5.2", "rpcVersion", 1);
                if (pwd != null) hello["authentication"] = O("challenge", challenge, "salt", salt);
                Send(s, O("op", 0, "d", hello));
                bool identified = false;
                // Only op 1 (Identify) and op 6 (Request) get answers here. The real server also
                // answers Reidentify (op 3) with Identified (op 2) and RequestBatch (op 8) with op
                // 9. In this stub both are silently ignored, eventSubscriptions is not read, and
                // no Event (op 5) is ever sent.
                for (string m; (m = ReadMsg(s)) != null;)
                {
                    var o = Js.DeserializeObject(m) as Dict;
                    int op = Convert.ToInt32(Get(o, "op"));
                    var d = Get(o, "d") as Dict ?? new Dict();
                    if (op == 1)
                    {
                        if (pwd != null && Get(d, "authentication") as string != Sha(Sha(pwd + salt) + challenge)) { Close(s, 4009, "Authentication failed."); return; }
                        identified = true;
                        Send(s, O("op", 2, "d", O("negotiatedRpcVersion", 1)));
                    }
                    else if (!identified) { Close(s, 4007, "The client sent a message before identifying."); return; }
                    else if (op == 6) Send(s, O("op", 7, "d", Handle(d)));
                }
            }
        }
        catch (EndOfStreamException) { }
        catch (Exception e) { Log("client: " + e.Message); }
    }

    static string Rand() { var b = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return Convert.ToBase64String(b); }
    static string Sha(string s) { using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }
    static void Raw(Stream s, string t) { var b = Encoding.ASCII.GetBytes(t); s.Write(b, 0, b.Length); }
    static void Send(Stream s, Dict o) { Frame(s, 1, Encoding.UTF8.GetBytes(Js.Serialize(o))); }
    static void Close(Stream s, int code, string why)
    {
        var w = Encoding.UTF8.GetBytes(why);
        Frame(s, 8, new[] { (byte)(code >> 8), (byte)code }.Concat(w).ToArray());
    }
    static void Frame(Stream s, int op, byte[] p)
    {
        var h = new List<byte> { (byte)(0x80 | op) };
        if (p.Length < 126) h.Add((byte)p.Length);
        else if (p.Length < 65536) { h.Add(126); h.Add((byte)(p.Length >> 8)); h.Add((byte)p.Length); }
        else { h.Add(127); for (int i = 7; i >= 0; i--) h.Add((byte)((long)p.Length >> (8 * i))); }
        s.Write(h.ToArray(), 0, h.Count);
        s.Write(p, 0, p.Length);
    }
    static byte[] Read(Stream s, int n)
    {
        var b = new byte[n];
        for (int got = 0, r; got < n; got += r) if ((r = s.Read(b, got, n - got)) <= 0) throw new EndOfStreamException();
        return b;
    }
    // A whole text message, or null when the client closes.
    static string ReadMsg(Stream s)
    {
        var msg = new MemoryStream();
        while (true)
        {
            var h = Read(s, 2);
            long n = h[1] & 127;
            if (n >= 126) { var ext = Read(s, n == 126 ? 2 : 8); n = 0; foreach (var x in ext) n = (n << 8) | x; }
            byte[] mask = (h[1] & 128) != 0 ? Read(s, 4) : null, p = Read(s, (int)n);
            if (mask != null) for (int i = 0; i < p.Length; i++) p[i] ^= mask[i & 3];
            int op = h[0] & 15;
            if (op == 8) { Frame(s, 8, p); return null; }
            if (op == 9) { Frame(s, 10, p); continue; }
            if (op == 10) continue;
            msg.Write(p, 0, p.Length);
            if ((h[0] & 128) != 0) return Encoding.UTF8.GetString(msg.ToArray());
        }
    }

    // ---- requests ----
    static Dict Handle(Dict d)
    {
        string type = Get(d, "requestType") as string;
        var res = O("requestType", type, "requestId", Get(d, "requestId"));
        var data = Get(d, "requestData") as Dict ?? new Dict();
        try
        {
            Dict r;
            lock (Gate) r = Run(type, data);
            res["requestStatus"] = O("result", true, "code", 100);
            if (r != null) res["responseData"] = r;
        }
        catch (Fail f) { res["requestStatus"] = O("result", false, "code", f.Code, "comment", f.Message); }
        catch (Exception e) { res["requestStatus"] = O("result", false, "code", 702, "comment", e.Message); }
        Log(type + " " + Js.Serialize(data) + " -> " + Js.Serialize(res["requestStatus"]));
        return res;
    }

    static Dict Run(string type, Dict q)
    {
        switch (type)
        {
            case "GetVideoSettings":
                return O("baseWidth", Canvas[0], "baseHeight", Canvas[1], "outputWidth", Canvas[2], "outputHeight", Canvas[3]);
            case "SetVideoSettings":
                if (q.ContainsKey("baseWidth") || q.ContainsKey("baseHeight")) { Canvas[0] = Int(q, "baseWidth"); Canvas[1] = Int(q, "baseHeight"); }
                if (q.ContainsKey("outputWidth") || q.ContainsKey("outputHeight")) { Canvas[2] = Int(q, "outputWidth"); Canvas[3] = Int(q, "outputHeight"); }
                if (BasicIni != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(BasicIni));
                    string[] keys = { "BaseCX", "BaseCY", "OutputCX", "OutputCY" };
                    for (int i = 0; i < 4; i++) IniSet(BasicIni, "Video", keys[i], Canvas[i].ToString());
                }
                return null;
            case "SetCurrentSceneTransition":
            {
                string n = Str(q, "transitionName");
                if (n != "Cut" && n != "Fade" && !L(Col, "transitions").Any(t => Get(t as Dict, "name") as string == n))
                    throw new Fail(600, "No transition was found by that name.");
                Col["current_transition"] = n;
                break;
            }
            case "CreateScene":
            {
                string n = Str(q, "sceneName");
                if (Find(n) != null) throw new Fail(601, "A source already exists by that scene name.");
                var sc = NewSource(n, "scene", O("id_counter", 0, "custom_size", false, "items", new List<object>()));
                L(Col, "scene_order").Add(O("name", n));
                Save();
                return O("sceneUuid", sc["uuid"]);
            }
            case "SetCurrentProgramScene":
                Col["current_program_scene"] = Col["current_scene"] = Scene(Str(q, "sceneName"))["name"];
                break;
            case "CreateInput":
            {
                var sc = Scene(Str(q, "sceneName"));
                string n = Str(q, "inputName"), kind = Str(q, "inputKind");
                if (Find(n) != null) throw new Fail(601, "A source already exists by that input name.");
                if (!Kinds.Contains(kind)) throw new Fail(605, "Your specified input kind is not supported by OBS.");
                var src = NewSource(n, kind, Get(q, "inputSettings") as Dict ?? new Dict());
                var it = NewItem(sc, src, !false.Equals(Get(q, "sceneItemEnabled")));
                Save();
                return O("inputUuid", src["uuid"], "sceneItemId", it["id"]);
            }
            case "CreateSceneItem":
            {
                var sc = Scene(Str(q, "sceneName"));
                var src = Find(Str(q, "sourceName")) ?? throw new Fail(600, "No source was found by the name of `" + q["sourceName"] + "`.");
                if (src == sc) throw new Fail(703, "You cannot create scene item of a scene within itself.");
                var it = NewItem(sc, src, !false.Equals(Get(q, "sceneItemEnabled")));
                Save();
                return O("sceneItemId", it["id"]);
            }
            case "SetInputMute":
                Input(Str(q, "inputName"))["muted"] = Bool(q, "inputMuted");
                break;
            case "SetSceneItemTransform":
            {
                var it = Item(q);
                var x = Get(q, "sceneItemTransform") as Dict ?? throw new Fail(300, "Your request is missing the `sceneItemTransform` field.");
                object bt = Get(x, "boundsType");
                if (bt != null && !Bounds.Contains(bt as string)) throw new Fail(400, "The field boundsType has an invalid enum value.");
                foreach (var kv in x)
                    switch (kv.Key)
                    {
                        case "positionX": Sub(it, "pos")["x"] = kv.Value; break;
                        case "positionY": Sub(it, "pos")["y"] = kv.Value; break;
                        case "scaleX": Sub(it, "scale")["x"] = kv.Value; break;
                        case "scaleY": Sub(it, "scale")["y"] = kv.Value; break;
                        case "boundsWidth": Sub(it, "bounds")["x"] = kv.Value; break;
                        case "boundsHeight": Sub(it, "bounds")["y"] = kv.Value; break;
                        case "rotation": it["rot"] = kv.Value; break;
                        case "alignment": it["align"] = kv.Value; break;
                        case "boundsAlignment": it["bounds_align"] = kv.Value; break;
                        case "boundsType": it["bounds_type"] = Array.IndexOf(Bounds, kv.Value); break;
                        case "cropToBounds": it["bounds_crop"] = kv.Value; break;
                    }
                break;
            }
            case "SetSceneItemLocked":
                Item(q)["locked"] = Bool(q, "sceneItemLocked");
                break;
            case "GetSceneList":
            {
                var scenes = L(Col, "scene_order").Select(o => Find(Get(o as Dict, "name") as string)).Where(s => s != null && (s["id"] as string) == "scene").ToList();
                scenes.Reverse();   // OBS lists the bottom scene first, with the highest index on top
                // The preview scene is always null here. Real OBS reports the preview scene when
                // studio mode is on, but this stub keeps no studio mode.
                return O("currentProgramSceneName", Get(Col, "current_program_scene"), "currentPreviewSceneName", null,
                    "scenes", scenes.Select((s, i) => O("sceneIndex", scenes.Count - 1 - i, "sceneName", s["name"], "sceneUuid", s["uuid"])).ToList());
            }
            case "GetSceneItemList":
                return O("sceneItems", Items(Scene(Str(q, "sceneName"))).Cast<Dict>().Select((it, i) => O("sceneItemId", it["id"], "sceneItemIndex", i,
                    "sourceName", it["name"], "sceneItemEnabled", Get(it, "visible"), "sceneItemLocked", Get(it, "locked"),
                    "sceneItemTransform", O("positionX", Get(Sub(it, "pos"), "x"), "positionY", Get(Sub(it, "pos"), "y"),
                        "scaleX", Get(Sub(it, "scale"), "x"), "scaleY", Get(Sub(it, "scale"), "y"), "rotation", Get(it, "rot"),
                        "alignment", Get(it, "align"), "boundsType", Bounds[Convert.ToInt32(Get(it, "bounds_type"))], "boundsAlignment", Get(it, "bounds_align"),
                        "boundsWidth", Get(Sub(it, "bounds"), "x"), "boundsHeight", Get(Sub(it, "bounds"), "y"), "cropToBounds", Get(it, "bounds_crop")))).ToList());
            case "GetInputSettings":
            {
                var src = Input(Str(q, "inputName"));
                return O("inputKind", src["id"], "inputSettings", Get(src, "settings") ?? new Dict());
            }
            case "SetInputSettings":
            {
                var src = Input(Str(q, "inputName"));
                var set = Get(q, "inputSettings") as Dict ?? throw new Fail(300, "Your request is missing the `inputSettings` field.");
                if (false.Equals(Get(q, "overlay"))) src["settings"] = set;
                else { var cur = Get(src, "settings") as Dict ?? new Dict(); foreach (var kv in set) cur[kv.Key] = kv.Value; src["settings"] = cur; }
                break;
            }
            case "RemoveInput":
            {
                var src = Input(Str(q, "inputName"));
                L(Col, "sources").Remove(src);
                foreach (var k in Devices.Where(k => Get(Col, k) == src).ToList()) Col.Remove(k);
                foreach (var sc in Sources().Where(s => (s["id"] as string) == "scene")) Items(sc).RemoveAll(it => Get(it as Dict, "name") as string == src["name"] as string);
                break;
            }
            // Any request type not listed above fails here with code 204 (InvalidRequestType).
            // Real obs-websocket serves many more types, such as GetVersion or GetInputList, so a
            // client that calls them gets an error from this stub and data from OBS.
            default:
                throw new Fail(204, "Your request type is not valid.");
        }
        Save();
        return null;
    }

    static Dict O(params object[] kv) { var d = new Dict(); for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
    static List<object> L(Dict d, string k)
    {
        object v = Get(d, k);
        var l = v as List<object> ?? new List<object>(v as object[] ?? new object[0]);
        d[k] = l;
        return l;
    }
    static Dict Sub(Dict d, string k) { var s = Get(d, k) as Dict; if (s == null) d[k] = s = O("x", 0.0, "y", 0.0); return s; }
    static List<object> Items(Dict scene) { return L(Sub(scene, "settings"), "items"); }
    static IEnumerable<Dict> Sources() { return L(Col, "sources").OfType<Dict>().Concat(Devices.Select(k => Get(Col, k) as Dict).Where(d => d != null)); }
    static Dict Find(string name) { return Sources().FirstOrDefault(s => Get(s, "name") as string == name); }

    static string Str(Dict q, string k) { return Get(q, k) as string ?? throw new Fail(300, "Your request is missing the `" + k + "` field."); }
    static int Int(Dict q, string k) { object v = Get(q, k); if (v == null) throw new Fail(300, "Your request is missing the `" + k + "` field."); return Convert.ToInt32(v); }
    static bool Bool(Dict q, string k) { object v = Get(q, k); if (!(v is bool)) throw new Fail(300, "Your request is missing the `" + k + "` field."); return (bool)v; }
    static Dict Scene(string n)
    {
        var s = Find(n) ?? throw new Fail(600, "No source was found by the name of `" + n + "`.");
        if ((s["id"] as string) != "scene") throw new Fail(602, "The specified source is not a scene.");
        return s;
    }
    static Dict Input(string n)
    {
        var s = Find(n) ?? throw new Fail(600, "No source was found by the name of `" + n + "`.");
        if ((s["id"] as string) == "scene") throw new Fail(602, "The specified source is not an input.");
        return s;
    }
    static Dict Item(Dict q)
    {
        var sc = Scene(Str(q, "sceneName"));
        int id = Int(q, "sceneItemId");
        return Items(sc).OfType<Dict>().FirstOrDefault(it => Convert.ToInt32(Get(it, "id")) == id)
            ?? throw new Fail(600, "No scene items were found in the specified scene by that ID.");
    }

    static Dict NewSource(string name, string kind, Dict settings)
    {
        var s = O("prev_ver", (30 << 24) | (2 << 16) | 3, "name", name, "uuid", Guid.NewGuid().ToString(), "id", kind, "versioned_id", kind,
            "settings", settings, "mixers", kind == "scene" ? 0 : 255, "sync", 0, "flags", 0, "volume", 1.0, "balance", 0.5, "enabled", true, "muted", false,
            "push-to-mute", false, "push-to-mute-delay", 0, "push-to-talk", false, "push-to-talk-delay", 0, "hotkeys", new Dict(),
            "deinterlace_mode", 0, "deinterlace_field_order", 0, "monitoring_type", 0, "private_settings", new Dict());
        L(Col, "sources").Add(s);
        return s;
    }
    static Dict NewItem(Dict scene, Dict src, bool visible)
    {
        var st = Sub(scene, "settings");
        int id = Math.Max(Convert.ToInt32(Get(st, "id_counter") ?? 0), Items(scene).OfType<Dict>().Select(i => Convert.ToInt32(Get(i, "id"))).DefaultIfEmpty(0).Max()) + 1;
        st["id_counter"] = id;
        var it = O("name", src["name"], "source_uuid", src["uuid"], "visible", visible, "locked", false, "rot", 0.0, "align", 5,
            "bounds_type", 0, "bounds_align", 0, "bounds_crop", false, "crop_left", 0, "crop_top", 0, "crop_right", 0, "crop_bottom", 0,
            "id", id, "group_item_backup", false, "pos", O("x", 0.0, "y", 0.0), "scale", O("x", 1.0, "y", 1.0), "bounds", O("x", 0.0, "y", 0.0),
            "scale_filter", "disable", "blend_method", "default", "blend_type", "normal", "private_settings", new Dict());
        Items(scene).Add(it);
        return it;
    }
    static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ColPath));
        File.WriteAllText(ColPath, Js.Serialize(Col), new UTF8Encoding(false));
    }

    // ---- INI ----
    static string IniGet(string path, string sec, string key)
    {
        if (path == null || !File.Exists(path)) return null;
        string cur = null;
        foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            string l = raw.Trim();
            if (l.StartsWith("[") && l.EndsWith("]")) { cur = l.Substring(1, l.Length - 2); continue; }
            int i = l.IndexOf('=');
            if (cur == sec && i > 0 && l.Substring(0, i) == key) return l.Substring(i + 1);
        }
        return null;
    }
    static void IniSet(string path, string sec, string key, string val)
    {
        var ln = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).ToList() : new List<string>();
        int s = ln.FindIndex(l => l.Trim() == "[" + sec + "]");
        if (s < 0) { ln.Add("[" + sec + "]"); s = ln.Count - 1; }
        int end = ln.FindIndex(s + 1, l => l.Trim().StartsWith("["));
        if (end < 0) end = ln.Count;
        int hit = ln.FindIndex(s + 1, end - s - 1, l => l.StartsWith(key + "="));
        if (hit >= 0) ln[hit] = key + "=" + val; else ln.Insert(end, key + "=" + val);
        File.WriteAllLines(path, ln, new UTF8Encoding(false));
    }
}
