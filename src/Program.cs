/*
 * Reads the embedded settings, then hands control to studio mode, to one of several command-line
 * modes, or to the main window. Each command-line mode runs one task, collects its progress lines
 * in a builder and writes them to the file named by the second argument. A caller therefore learns
 * the outcome from that file; these modes always return 0. Cfg parses key=value lines and serves
 * typed lookups with defaults. Package scans the folder those settings point to for numbered media
 * files, which the donation steps draw on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObtaRio {
 static class Program {
  public static string Root = Path.GetDirectoryName(Application.ExecutablePath);
  public static string LogoFile;
  [STAThread]
  static int Main(string[] args) {
   Cfg cfg = Cfg.Load();
   // Studio mode is chosen by the embedded settings, not by the arguments, so it takes precedence
   // over every command-line switch.
   if (cfg.Get("mode","") == "studio") return Studio.Run(cfg, args);
   if (args.Length>0 && args[0]=="--auto") return Installer.RunAuto(cfg, args);
   if (args.Length>0 && args[0]=="--logout") { TwitchAuto.Logout(); return 0; }
   // Clears the stored alert URLs for both providers. Then, only when the software is running and
   // its remote-control settings can be read, it removes the Kick alert source and blanks the main
   // alert source's URL. Each step reports into the output file instead of throwing.
   if (args.Length>1 && args[0]=="--reset-don") {
    var sb = new System.Text.StringBuilder();
    var st = new Store(Installer.SafeFile(cfg.Name));
    st.Set("se|twitch","");
    st.Set("se|kick","");
    st.Save();
    sb.AppendLine("store cleared");
    try {
     // Port and password come from the remote-control config of the detected install; a missing
     // file or key throws and is recorded as ERROR.
     Dictionary<string,object> o = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ObsWs.ConfigPath(ObsEnv.Detect()), Encoding.UTF8)) as Dictionary<string,object>;
     using (var ws = new ObsWs()) if (ObsEnv.Running().Length>0 && ws.TryConnect(Convert.ToInt32(o["server_port"]), o["server_password"] as string)) {
      try { ws.Call("RemoveInput", Builder.O("inputName","Alerts - Kick")); sb.AppendLine("Alerts - Kick removed"); } catch (Exception ex) { sb.AppendLine("remove: "+ex.Message); }
      try { ws.Call("SetInputSettings", Builder.O("inputName","Alerts","inputSettings",Builder.O("url",""),"overlay",true)); sb.AppendLine("Alerts url emptied"); } catch (Exception ex) { sb.AppendLine("alerts: "+ex.Message); }
     } else sb.AppendLine("OBS not reachable");
    } catch (Exception ex) { sb.AppendLine("ERROR "+ex.Message); }
    File.WriteAllText(args[1], sb.ToString(), Encoding.UTF8);
    return 0;
   }
   // Runs the donation-alert setup against the first file set of the package and stores each
   // provider's URL under a "se|" key. It then applies the results as alert sources and calls
   // Cdp.CloseBrowser.
   if (args.Length>1 && args[0]=="--test-don") {
    var sb = new System.Text.StringBuilder();
    try {
     Package pkg = Package.Locate(cfg);
     // Sets(pkg)[0] throws when no set exists; the catch below writes that, with the full
     // exception, to the output file.
     var files = Donations.Files(Donations.Sets(pkg)[0]);
     Action<string> say = s => sb.AppendLine("say: "+s);
     var r = new SeAuto(say);
     var results = r.Run(cfg, files);
     // Only the URL's length goes into the output, not its text.
     foreach (var x in results) sb.AppendLine(x.Provider+" "+x.Username+" uploaded="+x.Uploaded+" overlay="+x.OverlayId+" urlLen="+(x.Url??"").Length);
     var st = new Store(Installer.SafeFile(cfg.Name));
     foreach (var x in results) st.Set("se|"+x.Provider, x.Url??"");
     st.Save();
     sb.AppendLine("obs: "+ObsAlerts.Apply(ObsEnv.Detect(), results));
     Cdp.CloseBrowser(SeAuto.PORT);
     sb.AppendLine("log: "+r.LogPath);
    } catch (Exception ex) { sb.AppendLine("ERROR "+ex); }
    File.WriteAllText(args[1], sb.ToString(), Encoding.UTF8);
    return 0;
   }
   // Same flow for the single widget URL, stored under "sl|url" and applied to its own "Alerts -
   // Streamlabs" source.
   if (args.Length>1 && args[0]=="--test-sl") {
    var sb = new System.Text.StringBuilder();
    try {
     Package pkg = Package.Locate(cfg);
     var files = Donations.Files(Donations.Sets(pkg)[0]);
     Action<string> say = s => sb.AppendLine("say: "+s);
     var r = new SlAuto(say);
     string url = r.Run(cfg, files);
     var st = new Store(Installer.SafeFile(cfg.Name));
     st.Set("sl|url", url);
     st.Save();
     sb.AppendLine("widget urlLen="+url.Length);
     sb.AppendLine("obs: "+ObsAlerts.ApplyExtra(ObsEnv.Detect(), "Alerts - Streamlabs", url));
     Cdp.CloseBrowser(SlAuto.PORT);
     sb.AppendLine("log: "+r.LogPath);
    } catch (Exception ex) { sb.AppendLine("ERROR "+ex); }
    File.WriteAllText(args[1], sb.ToString(), Encoding.UTF8);
    return 0;
   }
   // Takes the platform's first panel asset and replaces its link with the third argument, where
   // "-" means an empty link. It then runs the one-panel test with no-op callbacks. First throws
   // when there is no panel.
   if (args.Length>2 && args[0]=="--test-kick-panel") {
    string outText;
    try {
     var all = Assets.Find(Root, "Kick", cfg);
     Asset p = all.First(x => x.Kind=="panel");
     p.Link = args[2]=="-" ? "" : args[2];
     outText = new KickAuto(s=>{}, (a,st)=>{}).TestOnePanel(p);
    } catch (Exception ex) { outText = "ERROR "+ex; }
    File.WriteAllText(args[1], outText, Encoding.UTF8);
    return 0;
   }
   // Same as the Kick panel test, against the Twitch assets.
   if (args.Length>2 && args[0]=="--test-panel") {
    string outText;
    try {
     var all = Assets.Find(Root, "Twitch", cfg);
     Asset p = all.First(x => x.Kind=="panel");
     p.Link = args[2]=="-" ? "" : args[2];
     outText = new TwitchAuto(s=>{}, (a,st)=>{}).TestOnePanel(p);
    } catch (Exception ex) { outText = "ERROR "+ex; }
    File.WriteAllText(args[1], outText, Encoding.UTF8);
    return 0;
   }
   if (args.Length>1 && args[0]=="--cdptest") {
    string outText;
    try { outText = new TwitchAuto(s=>{}, (a,st)=>{}).Probe(); }
    catch (Exception ex) { outText = "ERROR "+ex; }
    File.WriteAllText(args[1], outText, Encoding.UTF8);
    return 0;
   }
   SetUpWindows();
   var f = new MainForm(cfg);
   TakeSwitches(f, args);
   Application.Run(f);
   return 0;
  }

  /// <summary>
  /// The window set-up of the main window's start and of the studio's.
  /// </summary>
  public static void SetUpWindows() {
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   // This must run before any form is created, as MainForm is below, or it throws. With
   // CatchException, UI-thread exceptions raise ThreadException instead of ending the process, so
   // both handlers reach Studio.Crash.
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
   Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Studio.Crash(e.Exception); };
   AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Studio.Crash(e.ExceptionObject as Exception); };
  }

  /// <summary>
  /// The main window's switches: --profile, --plat=X and --shot=PNG.
  /// </summary>
  public static void TakeSwitches(MainForm f, string[] args) {
   if (Array.Exists(args, a => a=="--profile")) f.StartOnProfile = true;
   foreach (string a in args) {
    // Both prefixes are 7 characters long, so "--plat=Kick" gives "Kick". A platform switch also
    // implies the profile page.
    if (a.StartsWith("--plat=")) { f.StartOnProfile = true; f.StartPlat = a.Substring(7); }
    if (a.StartsWith("--shot=")) f.ShotPath = a.Substring(7);
   }
  }
 }

 class UserError : Exception { public UserError(string m) : base(m) {} }

 /// <summary>
 /// Keys are compared case-insensitively, so "Mode" and "mode" are the same setting.
 /// </summary>
 class Cfg {
  public Dictionary<string,string> V = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// An empty value counts as missing, so a line "k=" still yields the default.
  /// </summary>
  public string Get(string k, string def) { string v; return (V.TryGetValue(k,out v) && v.Length>0) ? v : def; }
  public string Name { get { return Get("name","Stream"); } }
  public int Int(string k, int def) { int v; return int.TryParse(Get(k,""), out v) ? v : def; }
  /// <summary>
  /// Returns null when the key is missing or does not have exactly four parts. "10, 20,300,40"
  /// gives {10,20,300,40}, while a non-numeric part such as "0,0,a,10" throws FormatException.
  /// </summary>
  public int[] Rect(string k) {
   string v = Get(k,null); if (v==null) return null;
   string[] p = v.Split(',');
   if (p.Length!=4) return null;
   return Array.ConvertAll(p, s => int.Parse(s.Trim()));
  }
  /// <summary>
  /// Splits at the first "=", so values may contain "=". Lines without a key before "=" are
  /// ignored, and a later duplicate key overwrites an earlier one.
  /// </summary>
  static Cfg Parse(TextReader r) {
   Cfg c = new Cfg();
   string line;
   while ((line=r.ReadLine()) != null) {
    line = line.Trim();
    if (line.Length==0 || line.StartsWith("#")) continue;
    int i = line.IndexOf('=');
    if (i>0) c.V[line.Substring(0,i).Trim()] = line.Substring(i+1).Trim();
   }
   return c;
  }
  public static Cfg Load() {
   using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("install.cfg")) {
    // Without the embedded resource the settings are empty, so every lookup returns its default.
    if (s==null) return new Cfg();
    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return Parse(r);
   }
  }
  public static Cfg LoadFile(string path) {
   using (StreamReader r = new StreamReader(path, Encoding.UTF8)) return Parse(r);
  }
  public static Image Logo() {
   // The logo file is read fully into memory, so the file itself is not held open. Any failure
   // falls back to the embedded logo, and null is returned when that is missing too.
   if (Program.LogoFile != null && File.Exists(Program.LogoFile)) try {
    return Image.FromStream(new MemoryStream(File.ReadAllBytes(Program.LogoFile)));
   } catch {}
   // the image keeps reading from its stream, so the stream stays open
   Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
   return s==null ? null : Image.FromStream(s);
  }
 }

 /// <summary>
 /// Media files of the pack, keyed by the two-digit prefix of their names.
 /// </summary>
 class Package {
  public string Root, ObsDir;
  public Dictionary<string,string> Files = new Dictionary<string,string>();
  public static Package Locate(Cfg cfg) {
   Package p = new Package();
   p.Root = Program.Root;
   // The "obs" setting is relative to the executable's folder and defaults to that folder itself.
   p.ObsDir = Path.GetFullPath(Path.Combine(p.Root, cfg.Get("obs",".")));
   if (Directory.Exists(p.ObsDir)) {
    // Sorted by path, so when two files share a prefix the alphabetically first wins, e.g. "01
    // a.png" over "01 b.mp4".
    foreach (string f in Directory.GetFiles(p.ObsDir).OrderBy(x => x)) {
     string n = Path.GetFileName(f);
     // Accepts only names like "01 Intro.mp4": two digits, a space, and one of the listed
     // extensions.
     if (n.Length>3 && char.IsDigit(n[0]) && char.IsDigit(n[1]) && n[2]==' ') {
      string ext = Path.GetExtension(n).ToLowerInvariant();
      if (ext==".mp4" || ext==".webm" || ext==".png" || ext==".mov" || ext==".jpg") {
       string k = n.Substring(0,2);
       if (!p.Files.ContainsKey(k)) p.Files[k] = f;
      }
     }
    }
   }
   return p;
  }
  public string F(string k) { string v; return Files.TryGetValue(k,out v) ? v : null; }
  public bool Has(string k) { return Files.ContainsKey(k); }
  /// <summary>
  /// The pack counts as usable when at least one of the 01, 03 or 06 files exists.
  /// </summary>
  public bool Ok { get { return Has("01") || Has("03") || Has("06"); } }
 }
}
