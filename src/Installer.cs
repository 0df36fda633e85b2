/*
 * Installs a streamer's package into the broadcasting app's settings folders and reports progress
 * as it goes. Run wraps RunCore with a log, and RunCore works in fixed stages. It backs up
 * settings, copies media into a kit folder, builds inputs and scenes in a Builder, serialises them
 * with CollectionJson, writes them with WriteCollection, and points the user ini at the result. In
 * live mode it writes an empty scene skeleton and then fills it over a websocket, falling back to
 * an offline write if the link fails. RunAuto drives the same path from command-line arguments,
 * and RunTikTok adds an optional vertical profile and collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace ObtaRio {
 static class Installer {
  // ---------------- root + names ----------------
  public const string S_START = "⏳ Starting Soon"; public const string S_CHAT = "💬 Just Chatting"; public const string S_GAME = "🎮 Gameplay";
  public const string S_BRB = "☕ Be Right Back"; public const string S_END = "👋 Stream Ending"; public const string S_OFF = "🌙 Offline";
  public const string S_CAMF = "📷 Camera Frame"; public const string S_CHATF = "💬 Chat Frame";
  public static string LastLogPath;
  /// <summary>
  /// Replaces invalid file-name characters with '_' and trims spaces and dots, falling back to
  /// "Stream" when nothing is left; e.g. "A/B." becomes "A_B - OBS Kit" under Paths.MediaHome.
  /// </summary>
  public static string KitDir(Cfg cfg) { string n = new string(cfg.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim(' ', '.'); return Paths.MediaHome((n.Length > 0 ? n : "Stream") + " - OBS Kit"); }
  public static string CollectionName(Cfg cfg) { return cfg.Name + " Package"; }
  /// <summary>
  /// Builds a file-name stem that keeps only ASCII letters and digits, e.g. "My Stream!" becomes
  /// "My_Stream". Non-ASCII letters also turn into '_', so "Zé" becomes "Z" and then gets a hash
  /// suffix.
  /// </summary>
  public static string SafeFile(string s) {
   var sb = new StringBuilder(); bool dirty = false;
   foreach (var c in s) { if (c >= 128) dirty = true; sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_'); }
   var r = sb.ToString().Trim('_');
   if (dirty) r = (r.Length > 0 ? r + "_" : "") + Fnv(s);   // keeps two non-ASCII names distinct
   return r;
  }
  /// <summary>
  /// Hashes the UTF-8 bytes of the text by XOR-ing in each byte and then multiplying, wrapping at
  /// 32 bits, and returns exactly 8 lowercase hex digits.
  /// </summary>
  static string Fnv(string s) { uint h = 2166136261; foreach (byte b in Encoding.UTF8.GetBytes(s)) { h ^= b; h *= 16777619; } return h.ToString("x8"); }
  /// <summary>
  /// Cancellation checkpoint called between stages; the InstallCancelled it throws is logged as
  /// CANCELLED by Run and rethrown to the caller.
  /// </summary>
  static void Step(Options opt, InstallLog log, string next) {
   if (opt.Cancel != null && opt.Cancel()) { log.Line("CANCEL requested — stopping before: " + next); throw new InstallCancelled(); }
  }
  /// <summary>
  /// Any failure to read the image returns the supplied default; the using block releases the file
  /// before the size is returned.
  /// </summary>
  static Size ImageSize(string f, Size def) { try { using (var im = Image.FromFile(f)) return im.Size; } catch { return def; } }

  /// <summary>
  /// LastLogPath and LastSkipped are set before any work, so a caller's finally block can report
  /// the log path even when the install fails; every progress message is both logged and forwarded
  /// to report0.
  /// </summary>
  public static void Run(Cfg cfg, Package pkg, ObsEnv env, Options opt, Action<int, string> report0) {
   var log = opt.Log ?? InstallLog.Begin(cfg, "install");
   LastLogPath = log.FilePath;
   LastSkipped = new List<string>();
   var report = new Action<int, string>((p, m) => { log.Line(p + "% " + m); report0(p, m); });
   log.Line(env.Describe());
   log.Line("options: cam=" + (opt.Cam != null ? opt.Cam.Name : "none") + " alerts=" + (string.IsNullOrEmpty(opt.Alerts) ? "-" : "set")
     + " chat=" + (string.IsNullOrEmpty(opt.Chat) ? "-" : opt.Chat) + " tiktok=" + opt.TikTok + " live=" + opt.Live);
   log.Line("package files: " + string.Join(", ", pkg.Files.OrderBy(x => x.Key).Select(x => Path.GetFileName(x.Value))));
   try { RunCore(cfg, pkg, env, opt, report, log); log.Line("DONE ✔"); }
   catch (Exception ex) { log.Line((ex is InstallCancelled ? "CANCELLED: " : "FAILED: ") + ex); throw; }
  }

  static void RunCore(Cfg cfg, Package pkg, ObsEnv env, Options opt, Action<int, string> report, InstallLog log) {
   if (!pkg.Ok) throw new UserError("ما لقيت ملفات الباكج جنب البرنامج. فك ضغط الـ ZIP أول وشغّل البرنامج من داخل المجلد.");
   // Live building is dropped for a detected major version below 28; an unknown version (null)
   // keeps live mode on.
   if (opt.Live && env.Ver != null && env.Ver.Major < 28) { log.Line("OBS " + env.Ver + " < 28 → offline install"); opt.Live = false; }
   // Missing media is only logged here; later stages skip each scene whose file is absent rather
   // than failing.
   var missing = MediaCheck.Missing(pkg);
   if (missing.Count > 0) log.Line("pre-flight: missing " + string.Join(", ", missing));

   Step(opt, log, "backup");
   report(2, "آخذ نسخة احتياطية من إعدادات OBS...");
   // The backup is taken before anything in the settings folders is written.
   string backup = Backup.Make(cfg, env, "", log.Line);
   log.Line("backup folder: " + (backup ?? "(none)"));

   Step(opt, log, "copy files");
   report(4, "أجهّز مجلد الملفات...");
   string kit = KitDir(cfg); Directory.CreateDirectory(kit);
   var dest = new Dictionary<string, string>();
   // Only keys that parse to 1 through 9 are copied in this stage; they map to backgrounds,
   // overlay, frames and stinger by the dest lookups below.
   var keys = pkg.Files.Keys.Where(k => { int n = int.Parse(k); return n >= 1 && n <= 9; }).OrderBy(k => k).ToList();
   for (int k = 0; k < keys.Count; k++) {
    Step(opt, log, "copy " + keys[k]);
    var src = pkg.Files[keys[k]]; var local = Path.Combine(kit, Path.GetFileName(src));
    // Copy progress spans 6% to 56%; e.g. with 9 files, the fifth (k = 4) reports 6 + 200 / 9 =
    // 28%.
    report(6 + 50 * k / Math.Max(1, keys.Count), "أنسخ: " + Path.GetFileName(src));
    // Skips copying when the package file already is the kit file (case-insensitive full paths),
    // so running from inside the kit folder does not copy a file onto itself.
    if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(local), StringComparison.OrdinalIgnoreCase)) {
     var a = new FileInfo(src); var b = new FileInfo(local);
     // A kit file is refreshed only if it is missing, differs in length, or is older than the
     // source, so unchanged media is reused on reinstall.
     if (!b.Exists || a.Length != b.Length || a.LastWriteTimeUtc > b.LastWriteTimeUtc) File.Copy(src, local, true);
    }
    dest[keys[k]] = local;
   }

   Step(opt, log, "build scenes");
   report(60, "أبني المشاهد...");
   var B = new Builder(env.W, env.H, env.PrevVer);
   // The source name drops the first three characters of the file name, e.g. "01 Starting.mp4"
   // gives "BG - Starting".
   Func<string, Dictionary<string, object>> bgIn = path => B.Input("BG - " + Path.GetFileNameWithoutExtension(path).Substring(3), "ffmpeg_source",
     Builder.O("local_file", path, "is_local_file", true, "looping", true, "restart_on_activate", true, "close_when_inactive", true, "hw_decode", true, "clear_on_media_end", true), true);
   Func<string, string, Dictionary<string, object>> imgIn = (name, path) => B.Input(name, "image_source", Builder.O("file", path), false);
   // Without a chosen camera the input gets empty settings; its audio is muted in both cases.
   var cam = B.Input("Camera", "dshow_input", opt.Cam == null ? Builder.O() : Builder.O("video_device_id", opt.Cam.ObsId, "last_video_device_id", opt.Cam.ObsId), true);
   cam["muted"] = true;
   var gameIn = B.Input(ObsExtras.GAME, "game_capture", Builder.O("capture_mode", "any_fullscreen", "capture_audio", true), true);
   var alertIn = B.Input("Alerts", "browser_source", Builder.O("url", opt.Alerts ?? "", "width", env.W, "height", env.H, "reroute_audio", true, "shutdown", false), true);
   int[] chattingChat = cfg.Rect("chatting_chat"), frameChat = cfg.Rect("frame_chat");
   // Chat size comes from the chatting rectangle, then the frame rectangle, else 400x720; only
   // elements 2 and 3 (width, height) are used for the browser source.
   int[] chatRect = chattingChat ?? frameChat ?? new[] { 0, 0, 400, 720 };
   var chatUrl = opt.Chat ?? ""; string chatCss = null;
   // An empty chat URL is filled from ObsExtras.DefaultChat, which may also return CSS. A popout
   // chat URL of the recognised kind instead gets CSS that makes the page transparent, hides the
   // header, footer and scrollbars, and gives messages white shadowed text.
   if (chatUrl.Length == 0) { string u, c; ObsExtras.DefaultChat(cfg, out u, out c); if (u != null) { chatUrl = u; chatCss = c; } }
   else if (chatUrl.IndexOf("kick.com/popout/", StringComparison.OrdinalIgnoreCase) >= 0)
    chatCss = "body{background-color:rgba(0,0,0,0)!important;margin:0 auto;overflow:hidden}\n"
     + "html,body,main,div,#channel-chatroom,#chatroom-messages{background:transparent!important;background-color:transparent!important;border-color:transparent!important}\n"
     + "#channel-chatroom>.contents>div:first-child,#chatroom-footer{display:none!important}\n"
     + "#channel-chatroom{--chatroom-font-size:19px!important;--chatroom-timestamps-display:none!important}\n"
     + "#chatroom-messages{scrollbar-width:none}\n::-webkit-scrollbar{display:none}\n"
     + "#chatroom-messages [data-index] .rounded-lg{color:#fff!important;font-family:'Segoe UI',Tahoma,sans-serif;font-weight:600;text-shadow:0 0 3px #000,0 2px 4px #000,0 0 8px rgba(0,0,0,.8)}\n"
     + "#chatroom-messages button[title]{text-shadow:0 0 3px #000,0 2px 4px #000}";
   var chatSettings = Builder.O("url", chatUrl, "width", chatRect[2], "height", chatRect[3], "shutdown", false);
   if (chatCss != null) chatSettings["css"] = chatCss;
   // The chat source exists only when there is a chatting rectangle, or a frame rectangle together
   // with the chat-frame image "08"; otherwise it is null and every scene skips it.
   var chatIn = (chattingChat != null || (frameChat != null && dest.ContainsKey("08")))
    ? B.Input("Chat", "browser_source", chatSettings, false) : null;
   // Keys 01–05 are the start, BRB, chatting, ending and offline backgrounds; each scene below is
   // created only when its background was copied.
   Dictionary<string, object> bgStart = dest.ContainsKey("01") ? bgIn(dest["01"]) : null, bgBrb = dest.ContainsKey("02") ? bgIn(dest["02"]) : null,
     bgChat = dest.ContainsKey("03") ? bgIn(dest["03"]) : null, bgEnd = dest.ContainsKey("04") ? bgIn(dest["04"]) : null, bgOff = dest.ContainsKey("05") ? bgIn(dest["05"]) : null;
   var overlay = dest.ContainsKey("06") ? imgIn(cfg.Name + " - Gameplay Overlay", dest["06"]) : null;
   var camFrame = dest.ContainsKey("07") ? imgIn(cfg.Name + " - Webcam Frame", dest["07"]) : null;
   var chatFrame = dest.ContainsKey("08") ? imgIn(cfg.Name + " - Chat Frame", dest["08"]) : null;
   // Scenes are created in this order, and that order becomes scene_order, with the first scene as
   // the current one.
   if (bgStart != null) { var s = B.NewScene(S_START); B.Full(s, bgStart, true); B.Full(s, alertIn, true); }
   if (bgChat != null) { var s = B.NewScene(S_CHAT); B.Full(s, bgChat, true); B.Rect(s, cam, cfg.Rect("chatting_cam"), true); if (chatIn != null) B.Rect(s, chatIn, chattingChat, false); B.Full(s, alertIn, true); }
   { var s = B.NewScene(S_GAME); B.Full(s, gameIn, false);
     // The overlay camera position is used only when the gameplay overlay image exists.
     if (overlay != null) { B.Rect(s, cam, cfg.Rect("overlay_cam"), true); B.Full(s, overlay, true); }
     B.Full(s, alertIn, true); }
   // Each entry from ObsExtras.Screens gives a scene name, a source name and a monitor id at
   // indices 0, 1 and 2.
   foreach (var scr in ObsExtras.Screens()) { var s = B.NewScene(scr[0]); B.Full(s, gameIn, true); B.Full(s, B.Input(scr[1], "monitor_capture", Builder.O("monitor_id", scr[2], "method", 0, "capture_cursor", true), false), false); B.Full(s, alertIn, true); }
   if (bgBrb != null) { var s = B.NewScene(S_BRB); B.Full(s, bgBrb, true); B.Full(s, alertIn, true); }
   if (bgEnd != null) { var s = B.NewScene(S_END); B.Full(s, bgEnd, true); B.Full(s, alertIn, true); }
   // The offline scene is the only full scene without the alerts layer.
   if (bgOff != null) { var s = B.NewScene(S_OFF); B.Full(s, bgOff, true); }
   if (camFrame != null) {
    var s = B.NewScene(S_CAMF); B.Rect(s, cam, cfg.Rect("frame_cam"), true);
    // The frame image is placed at 0,0 at its own pixel size, or 800x500 if the image cannot be
    // read.
    var sz = ImageSize(dest["07"], new Size(800, 500));
    B.Add(s, camFrame, 0, 0, sz.Width, sz.Height, 2, false, true);
   }
   if (chatFrame != null && chatIn != null) {
    var s = B.NewScene(S_CHATF); B.Rect(s, chatIn, frameChat, false);
    var sz = ImageSize(dest["08"], new Size(480, 820));
    B.Add(s, chatFrame, 0, 0, sz.Width, sz.Height, 2, false, true);
   }
   if (!ObsExtras.AudioScene(B, env)) log.Line("app audio capture not supported (OBS " + env.Ver + ") → Desktop Audio stays on");

   Step(opt, log, "collection json");
   report(75, "أجهّز الانتقال والصوت...");
   string colName = CollectionName(cfg);
   var transitions = new List<object>(); string curTransition = "Fade";
   // File 09 becomes a stinger transition whose transition point comes from cfg "stinger_point"
   // (default 800); without it the current transition stays "Fade".
   if (dest.ContainsKey("09")) { curTransition = cfg.Name + " Stinger";
    transitions.Add(Builder.O("name", curTransition, "uuid", System.Guid.NewGuid().ToString(),
     "id", "obs_stinger_transition", "versioned_id", "obs_stinger_transition",
     "settings", Builder.O("path", dest["09"], "transition_point", cfg.Int("stinger_point", 800), "tp_type", 0, "hw_decode", true, "audio_monitoring", 0, "audio_fade_style", 1)));
   }
   // Hotkeys are attached to the scenes before the JSON is built and before the live skeleton
   // copies them.
   ObsExtras.SceneHotkeys(B, opt.Hotkeys);
   // The gameplay scene is always created, so B.Scenes is never empty here.
   var first = B.Scenes[0].D["name"] as string;

   // 4455 is only the starting value; ObsWs.Enable overwrites the port and password in live mode.
   Builder Bl = null; int obsPort = 4455; string obsPwd = null;
   if (opt.Live) {
    if (env.Exe == null) throw new UserError("ما لقيت OBS على الجهاز.");
    // The live skeleton holds only empty scenes with the same names and hotkeys; ObsLive.Play
    // later fills them from B.
    Bl = new Builder(env.W, env.H, env.PrevVer);
    foreach (var sc in B.Scenes) Bl.NewScene(sc.D["name"] as string).D["hotkeys"] = sc.D["hotkeys"];
    ObsWs.Enable(env, out obsPort, out obsPwd);
   }
   string colJson = CollectionJson(env, colName, Bl ?? B, transitions, curTransition, env.W, env.H);

   Step(opt, log, "write collection");
   report(opt.Live ? 55 : 88, "أحفظ المجموعة في OBS...");
   string file = WriteCollection(env, cfg, "_Package", colJson);
   log.Line("collection written: " + Path.Combine(env.ScenesDir, file + ".json"));

   Directory.CreateDirectory(Path.GetDirectoryName(env.UserIni));
   // The user ini is copied once per package name before it is first changed; an existing .before-
   // copy is never overwritten, so it keeps the earliest state.
   if (File.Exists(env.UserIni)) { var before = env.UserIni + ".before-" + SafeFile(cfg.Name); if (!File.Exists(before)) File.Copy(env.UserIni, before); }
   Ini.Set(env.UserIni, "Basic", "SceneCollection", colName);
   // The file value must match the style used by the current setting (see CollectionFileValue).
   Ini.Set(env.UserIni, "Basic", "SceneCollectionFile", CollectionFileValue(env, file));
   ObsExtras.ChatDock(env, chatUrl, "Chat");
   Tune.Apply(env, opt, report, log.Line);

   // Different ratio (9:16) → a separate OBS profile + collection.
   if (opt.TikTok) {
    Step(opt, log, "tiktok");
    report(opt.Live ? 58 : 92, "أركّب نسخة TikTok بالطول...");
    RunTikTok(cfg, pkg, env, opt);
   }

   if (opt.Live) {
    Step(opt, log, "live build in OBS");
    try {
     // Play builds the sources from B into the running app and returns the names it skipped, which
     // are kept in LastSkipped for callers.
     var skipped = ObsLive.Play(env, obsPort, obsPwd, B, first, curTransition, report, () => opt.Cancel != null && opt.Cancel(), log.Line);
     LastSkipped = skipped;
     if (skipped.Count > 0) log.Line("skipped sources: " + string.Join(", ", skipped));
    } catch (ObsLinkFailed ex) {
     log.Line("websocket failed (" + ex.Message + ") → offline fallback");
     report(80, "ما قدرت أتصل بـ OBS مباشرة — أركّب بالطريقة العادية...");
     ObsLive.CloseObs(env.Exe, log.Line);
     string offJson = CollectionJson(env, colName, B, transitions, curTransition, env.W, env.H);
     WriteCollection(env, cfg, "_Package", offJson);
     Ini.Set(env.UserIni, "Basic", "SceneCollection", colName);
     Ini.Set(env.UserIni, "Basic", "SceneCollectionFile", CollectionFileValue(env, file));
     ObsExtras.Canvas(env);
     ObsLive.ClearCrashFlag(env, log.Line);
     try { Process.Start(new ProcessStartInfo(env.Exe, "--disable-shutdown-check") { WorkingDirectory = Path.GetDirectoryName(env.Exe), UseShellExecute = true }); } catch {}
    }
   } else ObsExtras.Canvas(env);
   report(100, "تم ✔");
  }

  /// <summary>
  /// Follows the style of the value already in the user ini: if it ends in ".json" (e.g.
  /// "Old.json"), the result is "Name_Package.json". If no value exists, env.NewLayout decides, and
  /// otherwise the bare base name is returned.
  /// </summary>
  static string CollectionFileValue(ObsEnv env, string fileBase) {
   bool jsonStyle = env.CurCollectionFileValue != null
    ? env.CurCollectionFileValue.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
    : env.NewLayout;
   return jsonStyle ? fileBase + ".json" : fileBase;
  }

  /// <summary>
  /// Sources that the live build could not create; reset at the start of every Run.
  /// </summary>
  public static List<string> LastSkipped = new List<string>();
  /// <summary>
  /// Writes &lt;SafeFile(name)&gt;&lt;suffix&gt;.json as UTF-8 without a BOM and returns the base
  /// name without ".json". Any existing file is first copied aside with a timestamp suffix, so
  /// repeated installs overwrite one file per suffix.
  /// </summary>
  static string WriteCollection(ObsEnv env, Cfg cfg, string suffix, string json) {
   Directory.CreateDirectory(env.ScenesDir);
   string safe = SafeFile(cfg.Name) + suffix;
   if (safe == suffix) safe = "Identity" + suffix;   // a name with no usable letters
   string path = Path.Combine(env.ScenesDir, safe + ".json");
   if (File.Exists(path)) { var bak = path + ".old-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"); File.Copy(path, bak, true); }
   File.WriteAllText(path, json, new UTF8Encoding(false)); return safe;
  }

  // Desktop/Mic keep their PREVIOUS settings when the current collection has them.
  static string CollectionJson(ObsEnv env, string colName, Builder B, List<object> transitions, string curTransition, int w, int h) {
   var root = new Dictionary<string, object>(); root["name"] = colName;
   // Reuses each of the six audio device entries that the current collection holds as an object. A
   // read or parse failure falls back to fresh default devices.
   bool reuse = false;
   try {
    if (env.CurCollectionPath != null && File.Exists(env.CurCollectionPath)) {
     var js2 = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
     var old = js2.DeserializeObject(File.ReadAllText(env.CurCollectionPath, Encoding.UTF8)) as Dictionary<string, object>;
     if (old != null) { foreach (var dev in new[] { "DesktopAudioDevice1", "DesktopAudioDevice2", "AuxAudioDevice1", "AuxAudioDevice2", "AuxAudioDevice3", "AuxAudioDevice4" })
      if (old.ContainsKey(dev) && old[dev] is Dictionary<string, object>) { root[dev] = old[dev]; reuse = true; } }
    }
   } catch { reuse = false; }
   if (!reuse) {
    // Fresh defaults are one desktop output and one microphone input, both on the "default"
    // device.
    var defB = new Builder(1920, 1080, env.PrevVer);
    var desktop = defB.Input("Desktop Audio", "wasapi_output_capture", Builder.O("device_id", "default"), true);
    var mic = defB.Input("Mic/Aux", "wasapi_input_capture", Builder.O("device_id", "default"), true);
    root["DesktopAudioDevice1"] = desktop; root["AuxAudioDevice1"] = mic;
   }
   // FixAudio runs on both reused and fresh entries, with the previous version passed in.
   ObsExtras.FixAudio(root, env.PrevVer);
   // With an Audio scene, Desktop stays live and is only muted.
   if (B.Scenes.Any(sc => sc.D["name"] as string == ObsExtras.S_AUDIO) && root.ContainsKey("DesktopAudioDevice1") && root["DesktopAudioDevice1"] is Dictionary<string, object>)
     ((Dictionary<string, object>)root["DesktopAudioDevice1"])["muted"] = true;
   // Current scene and program scene are both the first builder scene, so the collection opens on
   // it.
   string first = B.Scenes[0].D["name"] as string;
   root["sources"] = B.AllSources(); root["groups"] = new List<object>();
   root["scene_order"] = B.Scenes.Select(x => Builder.O("name", x.D["name"])).ToList<object>();
   root["current_scene"] = first; root["current_program_scene"] = first;
   root["current_transition"] = curTransition; root["transition_duration"] = 300;
   root["transitions"] = transitions;
   // Quick transitions Cut, Fade and Fade-to-black are always written with ids 1 to 3 and 300 ms;
   // current_transition can name "Fade" or the stinger from the transitions list.
   root["quick_transitions"] = new List<object> {
    Builder.O("name", "Cut", "duration", 300, "hotkeys", new List<object>(), "id", 1, "fade_to_black", false),
    Builder.O("name", "Fade", "duration", 300, "hotkeys", new List<object>(), "id", 2, "fade_to_black", false),
    Builder.O("name", "Fade", "duration", 300, "hotkeys", new List<object>(), "id", 3, "fade_to_black", true) };
   root["saved_projectors"] = new List<object>(); root["preview_locked"] = false;
   root["scaling_enabled"] = false; root["scaling_level"] = 0; root["scaling_off_x"] = 0.0; root["scaling_off_y"] = 0.0;
   root["modules"] = Builder.O();
   root["resolution"] = Builder.O("x", w, "y", h);
   root["version"] = 2;
   // Uses the same length and recursion limits as the read above, so large collections serialise
   // the same way.
   return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 }.Serialize(root);
  }

  // ---------------- TikTok ----------------
  public static Dictionary<string, string> TikTokFiles(string root) {
   var files = new Dictionary<string, string>();
   if (!Directory.Exists(root)) return files;
   string dir = Assets.PlatformDir(root, "TikTok"); if (dir == null) return files;
   var dirFiles = Directory.GetFiles(dir);
   Func<string, string> pick = word => {
    var all = dirFiles.Where(f => Path.GetFileName(f).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 && Path.GetFileName(f).IndexOf("LIVE", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    return all.FirstOrDefault(f => f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) ?? all.FirstOrDefault(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
   };
   // BRB tries "Right Back" first and then "BRB"; each found file is stored under start, brb, end
   // or overlay.
   string s = pick("Starting"), b = pick("Right Back") ?? pick("BRB"), e = pick("Ending"), o = pick("Overlay");
   if (s != null) files["start"] = s; if (b != null) files["brb"] = b; if (e != null) files["end"] = e; if (o != null) files["overlay"] = o;
   return files;
  }
  public static string TikTokName(Cfg cfg) { return cfg.Name + " TikTok"; }
  static void RunTikTok(Cfg cfg, Package pkg, ObsEnv env, Options opt) {
   var files = TikTokFiles(pkg.Root);
   // With no vertical files, nothing is copied and no profile or collection is written.
   if (files.Count == 0) return;
   string kit = Path.Combine(KitDir(cfg), "TikTok"); Directory.CreateDirectory(kit);
   var dest = new Dictionary<string, string>();
   // Vertical media is recopied only when missing or when its length differs.
   foreach (var kv in files) { var local = Path.Combine(kit, Path.GetFileName(kv.Value)); var a = new FileInfo(kv.Value); var b = new FileInfo(local); if (!b.Exists || a.Length != b.Length) File.Copy(kv.Value, local, true); dest[kv.Key] = local; }
   // The same base name serves as the profile folder and, via WriteCollection's suffix, as the
   // collection file.
   string name = TikTokName(cfg), file = SafeFile(cfg.Name) + "_TikTok";
   string prof = Path.Combine(env.ProfilesDir, file); string profIni = Path.Combine(prof, "basic.ini");
   Directory.CreateDirectory(prof);
   // Start from the real profile's settings; ProfileDir is the folder NAME, not a path.
   if (!File.Exists(profIni)) {
    string cur = Ini.Get(env.UserIni, "Basic", "ProfileDir");
    string src = string.IsNullOrEmpty(cur) ? null : Path.Combine(Path.Combine(env.ProfilesDir, cur), "basic.ini");
    if (src != null && File.Exists(src)) File.Copy(src, profIni);
   }
   Ini.Set(profIni, "General", "Name", name);
   Ini.Set(profIni, "Video", "BaseCX", "1080"); Ini.Set(profIni, "Video", "BaseCY", "1920"); Ini.Set(profIni, "Video", "OutputCX", "1080"); Ini.Set(profIni, "Video", "OutputCY", "1920");

   var B = new Builder(1080, 1920, env.PrevVer, 1080, 1920);
   // An unparsable cfg "bg" colour falls back to black.
   Color bgc; try { bgc = ColorTranslator.FromHtml(cfg.Get("bg", "#000000")); } catch { bgc = Color.Black; }
   // Packs the colour as alpha, blue, green, red from the high byte down; e.g. "#FF0000" gives
   // 0xFF0000FF.
   var bg = B.Input("TikTok - Background", "color_source_v3", Builder.O("color", 0xFF000000L | (long)bgc.B << 16 | (long)bgc.G << 8 | bgc.R, "width", 1080, "height", 1920), false);
   // .mp4 files become looping media sources; any other file is shown as a still image.
   Func<string, string, Dictionary<string, object>> bgm = (label, file2) => file2.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
    ? B.Input(label, "ffmpeg_source", Builder.O("local_file", file2, "is_local_file", true, "looping", true, "restart_on_activate", true, "close_when_inactive", true, "hw_decode", true), true)
    : B.Input(label, "image_source", Builder.O("file", file2), false);
   var cam = B.Input("TikTok - Camera", "dshow_input", opt.Cam != null ? Builder.O("video_device_id", opt.Cam.ObsId, "last_video_device_id", opt.Cam.ObsId) : Builder.O(), true); cam["muted"] = true;
   var game = B.Input("TikTok - Game Capture", "game_capture", Builder.O("capture_mode", "any_fullscreen"), true);
   var ttAlerts = B.Input("TikTok - Alerts", "browser_source", Builder.O("url", opt.Alerts ?? "", "width", 1080, "height", 1920, "reroute_audio", true, "shutdown", false), true);
   var overlay = dest.ContainsKey("overlay") ? B.Input(cfg.Name + " - TikTok Frame", "image_source", Builder.O("file", dest["overlay"]), false) : null;
   // Default rectangles are x, y, width, height: the game is 1008x567, which is 16:9, at y 250,
   // and the camera starts right below it at 250 + 567 = 817.
   var gR = cfg.Rect("tiktok_game") ?? new[] { 36, 250, 1008, 567 };
   var cR = cfg.Rect("tiktok_cam") ?? new[] { 36, 817, 1008, 653 };
   var chR = cfg.Rect("tiktok_chat_cam") ?? new[] { 36, 250, 1008, 1220 };
   if (dest.ContainsKey("start")) { var s = B.NewScene("⏳ TikTok Starting"); B.Full(s, bgm("TikTok - Starting", dest["start"]), true); B.Full(s, ttAlerts, true); }
   { var s = B.NewScene("🎮 TikTok Gameplay"); B.Full(s, bg, true);
     B.Add(s, game, gR[0], gR[1], gR[2], gR[3], 2, false, false);
     B.Add(s, cam, cR[0], cR[1], cR[2], cR[3], 3, true, false);
     if (overlay != null) B.Full(s, overlay, true); B.Full(s, ttAlerts, true); }
   { var s = B.NewScene("💬 TikTok Chatting"); B.Full(s, bg, true);
     B.Add(s, cam, chR[0], chR[1], chR[2], chR[3], 3, true, false); if (overlay != null) B.Full(s, overlay, true); B.Full(s, ttAlerts, true); }
   if (dest.ContainsKey("brb")) { var s = B.NewScene("☕ TikTok BRB"); B.Full(s, bgm("TikTok - BRB", dest["brb"]), true); B.Full(s, ttAlerts, true); }
   if (dest.ContainsKey("end")) { var s = B.NewScene("👋 TikTok Ending"); B.Full(s, bgm("TikTok - Ending", dest["end"]), true); B.Full(s, ttAlerts, true); }
   // The vertical collection has no extra transitions and uses "Fade"; audio devices are reused
   // from the current collection just as in the main install.
   var ttCol = CollectionJson(env, name, B, new List<object>(), "Fade", 1080, 1920);
   // Always the single <Name>_TikTok.json — see WriteCollection.
   WriteCollection(env, cfg, "_TikTok", ttCol);
  }

  /// <summary>
  /// Parses --name=value switches and ignores unknown ones. It writes a summary to the temp log or
  /// to --log, and returns 0 on success or restore and 1 on any error.
  /// </summary>
  public static int RunAuto(Cfg cfg, string[] args) {
   string log = Path.Combine(Path.GetTempPath(), "obs_identity_installer.log");
   var opt = new Options(); string camName = null; int cancelAt = -1; int lastPct = 0;
   bool restore = false;
   foreach (var a in args) {
    if (a.StartsWith("--cam=")) camName = a.Substring(6); else if (a.StartsWith("--alerts=")) opt.Alerts = a.Substring(9);
    else if (a.StartsWith("--chat=")) opt.Chat = a.Substring(7); else if (a.StartsWith("--log=")) log = a.Substring(6);
    else if (a.StartsWith("--cancel-at=")) cancelAt = int.Parse(a.Substring(12));
    else if (a.StartsWith("--quality=")) opt.Quality = a.Substring(10);
    else if (a.StartsWith("--hotkeys=")) opt.Hotkeys = a.Substring(10);
    else if (a == "--tiktok") opt.TikTok = true; else if (a == "--live") opt.Live = true; else if (a == "--restore") restore = true;
   }
   // Cancels at the first Step after reported progress reaches the threshold; e.g. --cancel-at=60
   // stops after the 60% report, at the "collection json" checkpoint.
   if (cancelAt >= 0) opt.Cancel = () => lastPct >= cancelAt;
   var sb = new StringBuilder();
   try {
    // Tests set BUZZ_TEST_HOME (Paths.IsTest); a running OBS does not block them.
    if ((!Paths.IsTest) && ObsEnv.Running().Length > 0) throw new UserError("OBS is running");
    // Live mode is refused whenever the test home is active.
    if (opt.Live && Paths.IsTest) throw new UserError("--live is not allowed with BUZZ_TEST_HOME");
    var env = ObsEnv.Detect();
    sb.AppendLine("app " + AppInfo.Version + (Paths.IsTest ? "  TEST HOME " + Paths.AppData : ""));
    sb.AppendLine(env.Describe());
    // Restore uses the latest backup and returns before any camera, package or install work.
    if (restore) {
     string b = Backup.Latest(cfg); if (b == null) throw new UserError("no backup");
     sb.AppendLine("restore from " + b);
     sb.AppendLine("restored files: " + Backup.Restore(cfg, b, s => sb.AppendLine(s)));
     File.WriteAllText(log, sb.ToString(), Encoding.UTF8); return 0;
    }
    var cams = Cam.List();
    foreach (var c in cams) sb.AppendLine("cam: " + c.Name + "  id=" + c.ObsId);
    // "none" means no camera; a given name picks the first camera whose name contains it (null if
    // none match); with no switch the first listed camera is used.
    if (camName != "none") opt.Cam = camName != null ? cams.FirstOrDefault(c => c.Name.IndexOf(camName, StringComparison.OrdinalIgnoreCase) >= 0) : cams.FirstOrDefault();
    var pkg = Package.Locate(cfg);
    var miss = MediaCheck.Missing(pkg); sb.AppendLine("pre-flight missing: " + (miss.Count == 0 ? "none" : string.Join(", ", miss)));
    // The callback records the last percentage for --cancel-at; the finally block adds the install
    // log path even when Run throws.
    try { Run(cfg, pkg, env, opt, (p, m) => { lastPct = p; sb.AppendLine(p + "% " + m); }); }
    finally { sb.AppendLine("install log: " + LastLogPath); }
    File.WriteAllText(log, sb.ToString(), Encoding.UTF8); return 0;
   } catch (Exception ex) { sb.AppendLine("ERROR: " + ex); File.WriteAllText(log, sb.ToString(), Encoding.UTF8); return 1; }
  }
 }
}
