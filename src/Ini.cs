/*
 * Finds the local installation of the streaming software and reads its INI settings. Ini gives
 * line-based get and set on INI files. ObsEnv.Detect locates the executable, checks for a portable
 * install and follows global.ini's Locations overrides to the config, scene and profile folders.
 * From those folders it picks the user settings file, reads the canvas size from the current
 * profile and resolves the current scene collection file. Missing files and keys fall back to
 * defaults instead of throwing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ObtaRio {
 static class Ini {
  /// <summary>
  /// Returns the value after the first "=" of the first matching key in any section named sec.
  /// Lines before any header are skipped, and the value is not trimmed. Null when the file, section
  /// or key is missing.
  /// </summary>
  public static string Get(string path, string sec, string key) {
   if (path==null || !File.Exists(path)) return null;
   string cur = null;
   foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
    string l = raw.Trim();
    if (l.StartsWith("[") && l.EndsWith("]")) { cur = l.Substring(1,l.Length-2); continue; }
    if (cur==null || !string.Equals(cur,sec,StringComparison.OrdinalIgnoreCase)) continue;
    int i = l.IndexOf('=');
    if (i>0 && string.Equals(l.Substring(0,i).Trim(),key,StringComparison.OrdinalIgnoreCase)) return l.Substring(i+1);
   }
   return null;
  }
  // replaces the value of sec/key, creating the section or the key when missing
  public static void Set(string path, string sec, string key, string val) {
   // A missing file is treated as empty and is created on write.
   string raw = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
   // Keeps the file's line ending: CRLF if any appears, otherwise LF.
   string nl = raw.Contains("\r\n") ? "\r\n" : "\n";
   List<string> ln = raw.Length==0 ? new List<string>() : new List<string>(raw.Replace("\r\n","\n").Split('\n'));
   while (ln.Count>0 && ln[ln.Count-1].Length==0) ln.RemoveAt(ln.Count-1);
   // insertAt ends at the header following sec, or at the end when sec is last. Only the first sec
   // section is searched, and hitLine keeps the last matching key inside it.
   int secLine = -1, insertAt = ln.Count, hitLine = -1;
   for (int i=0;i<ln.Count;i++) {
    string l = ln[i].Trim();
    if (l.StartsWith("[") && l.EndsWith("]")) {
     if (secLine>=0) { insertAt = i; break; }
     if (string.Equals(l.Substring(1,l.Length-2),sec,StringComparison.OrdinalIgnoreCase)) secLine = i;
     continue;
    }
    if (secLine<0) continue;
    int p = l.IndexOf('=');
    if (p>0 && string.Equals(l.Substring(0,p).Trim(),key,StringComparison.OrdinalIgnoreCase)) hitLine = i;
   }
   string entry = key+"="+val;
   if (hitLine>=0) ln[hitLine] = entry;
   else if (secLine>=0) {
    int at = insertAt;
    while (at>secLine+1 && ln[at-1].Trim().Length==0) at--;
    ln.Insert(at, entry);
   } else {
    // A blank line separates a new section from existing content.
    if (ln.Count>0) ln.Add("");
    ln.Add("["+sec+"]");
    ln.Add(entry);
   }
   // Written without a BOM, ending in one line break; trailing blank lines removed above are not
   // restored.
   File.WriteAllText(path, string.Join(nl,ln.ToArray())+nl, new UTF8Encoding(false));
  }
 }

 class ObsEnv {
  public string Exe, Root, UserIni, GlobalIni, ScenesDir, ProfilesDir, CurCollectionPath, CurCollectionFileValue;
  public Version Ver;
  public bool NewLayout;
  public string PortableRoot;
  /// <summary>
  /// Canvas size stays 1920x1080 unless the current profile supplies positive base values.
  /// </summary>
  public int W = 1920, H = 1080;

  // the last executable found, used while it can no longer be located otherwise
  static string lastExe;

  // null when the install is not portable, otherwise the root two levels above the executable
  static string FindPortableRoot(string exe) {
   if (string.IsNullOrEmpty(exe)) return null;
   try {
    string dir = Path.GetDirectoryName(exe);
    // The marker may sit beside the executable or two levels up, but the root returned is always
    // the folder two levels up: X\bin\64bit\obs64.exe gives X.
    string parent = Path.GetFullPath(Path.Combine(dir, "..\\.."));
    string[] markers = { "portable_mode.txt", "portable_mode", "obs_portable_mode.txt", "obs_portable_mode" };
    foreach (string root in new[] { dir, parent })
     foreach (string m in markers)
      if (File.Exists(Path.Combine(root, m))) return parent;
   } catch {}
   return null;
  }

  public string Describe() {
   return "obs="+(Exe??"(not found)")+" v"+Ver+(PortableRoot != null ? "  PORTABLE root="+PortableRoot : "")+"  config="+Root+"  ini="+UserIni+"  scenes="+ScenesDir+"  canvas="+W+"x"+H+"  current="+(CurCollectionPath??"-");
  }

  /// <summary>
  /// Covers the 64-bit, 32-bit and plain process names; callers treat a non-empty result as the
  /// software running.
  /// </summary>
  public static Process[] Running() {
   Process[] a = Process.GetProcessesByName("obs64"), b = Process.GetProcessesByName("obs32"), c = Process.GetProcessesByName("obs");
   return a.Concat(b).Concat(c).ToArray();
  }

  /// <summary>
  /// Halves doubled backslashes and returns the path only if that folder exists, so a stale
  /// override falls back to the default.
  /// </summary>
  static string Unesc(string v) {
   if (string.IsNullOrEmpty(v)) return null;
   v = v.Replace("\\\\","\\");
   return Directory.Exists(v) ? v : null;
  }

  static string FindExe() {
   if (Paths.TestObsExe != null) return Paths.TestObsExe; // tests must NEVER resolve against the real machine
   // A successful search is remembered. A later failed search reuses it only while that file still
   // exists.
   string found = FindExeCore();
   if (found != null) lastExe = found;
   else if (lastExe != null && File.Exists(lastExe)) found = lastExe;
   return found;
  }

  /// <summary>
  /// Yields the Steam root plus each library path from libraryfolders.vdf, with doubled backslashes
  /// halved. An error returns whatever was gathered so far.
  /// </summary>
  static IEnumerable<string> SteamLibraries() {
   var res = new List<string>();
   try {
    string root = null;
    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
     if (k!=null) root = ((k.GetValue("SteamPath") as string)??"").Replace('/','\\');
    if (string.IsNullOrEmpty(root)) return res;
    res.Add(root);
    string vdf = Path.Combine(root,@"steamapps\libraryfolders.vdf");
    if (File.Exists(vdf))
     foreach (Match m in Regex.Matches(File.ReadAllText(vdf),"\"path\"\\s+\"([^\"]+)\"")) res.Add(m.Groups[1].Value.Replace(@"\\","\\"));
   } catch {}
   return res;
  }

  /// <summary>
  /// Search order is a running process, the registry install location in the native and 32-bit
  /// views, fixed default folders, Steam libraries, then running processes once more. A process
  /// whose module cannot be read is skipped.
  /// </summary>
  static string FindExeCore() {
   foreach (Process p in Running()) {
    try { return p.MainModule.FileName; } catch {}
   }
   foreach (string rk in new[]{ @"SOFTWARE\OBS Studio", @"SOFTWARE\WOW6432Node\OBS Studio" }) {
    try {
     using (RegistryKey k = Registry.LocalMachine.OpenSubKey(rk)) {
      if (k==null) continue;
      string loc = k.GetValue("") as string;
      if (string.IsNullOrEmpty(loc)) continue;
      string exe = Path.Combine(loc, @"bin\64bit\obs64.exe");
      if (File.Exists(exe)) return exe;
     }
    } catch {}
   }
   string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
   string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
   string[] candidates = {
    Path.Combine(pf, @"obs-studio\bin\64bit\obs64.exe"),
    @"C:\Program Files\obs-studio\bin\64bit\obs64.exe",
    Path.Combine(pf86, @"Steam\steamapps\common\OBS Studio\bin\64bit\obs64.exe")
   };
   foreach (string c in candidates) if (File.Exists(c)) return c;
   foreach (string lib in SteamLibraries()) {
    string c = Path.Combine(lib, @"steamapps\common\OBS Studio\bin\64bit\obs64.exe");
    if (File.Exists(c)) return c;
   }
   foreach (Process p in Running()) {
    try { return p.MainModule.FileName; } catch {}
   }
   return null;
  }

  // obs_encode_version(31,0,1) style: major<<24 | minor<<16 | patch
  public int PrevVer { get { var v = Ver ?? new Version(30,0,0); return (v.Major<<24) | (v.Minor<<16) | Math.Max(0,v.Build); } }

  public static ObsEnv Detect() {
   ObsEnv e = new ObsEnv();
   e.Exe = FindExe();
   // An unreadable version leaves Ver null, which the layout check below treats as an older
   // version.
   if (e.Exe != null) { try { FileVersionInfo v = FileVersionInfo.GetVersionInfo(e.Exe); e.Ver = new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart); } catch {} }
   e.PortableRoot = FindPortableRoot(e.Exe);
   // A portable install keeps everything under its own config folder and ignores global.ini's
   // Locations overrides.
   string cfgBase = e.PortableRoot != null ? Path.Combine(e.PortableRoot, "config") : Paths.AppData;
   bool notPortable = e.PortableRoot == null;
   string gpath = Path.Combine(cfgBase, @"obs-studio\global.ini");
   e.GlobalIni = gpath;
   string cfg = notPortable ? Unesc(Ini.Get(gpath,"Locations","Configuration")) : null;
   if (cfg==null) cfg = cfgBase;
   string scn = notPortable ? Unesc(Ini.Get(gpath,"Locations","SceneCollections")) : null;
   if (scn==null) scn = cfgBase;
   string prf = notPortable ? Unesc(Ini.Get(gpath,"Locations","Profiles")) : null;
   if (prf==null) prf = cfgBase;
   e.Root = Path.Combine(cfg, @"obs-studio");
   e.ScenesDir = Path.Combine(scn, @"obs-studio\basic\scenes");
   e.ProfilesDir = Path.Combine(prf, @"obs-studio\basic\profiles");
   string user = Path.Combine(e.Root,"user.ini");
   // user.ini holds user settings when it exists or the version is 31 or newer; otherwise they
   // live in global.ini.
   e.NewLayout = File.Exists(user) || (e.Ver!=null && e.Ver.Major>=31);
   e.UserIni = e.NewLayout ? user : gpath;
   string pdir = Ini.Get(e.UserIni,"Basic","ProfileDir");
   if (!string.IsNullOrEmpty(pdir)) {
    string b = Path.Combine(Path.Combine(e.ProfilesDir,pdir),"basic.ini");
    int cw, ch;
    // Both values must parse and be positive, or the default canvas size stays.
    if (int.TryParse(Ini.Get(b,"Video","BaseCX"),out cw) && int.TryParse(Ini.Get(b,"Video","BaseCY"),out ch) && cw>0 && ch>0) { e.W=cw; e.H=ch; }
   }
   e.CurCollectionFileValue = Ini.Get(e.UserIni,"Basic","SceneCollectionFile");
   if (!string.IsNullOrEmpty(e.CurCollectionFileValue)) {
    string p = e.CurCollectionFileValue;
    // The setting may omit the extension, so "Main" resolves to Main.json in the scenes folder.
    if (!p.EndsWith(".json",StringComparison.OrdinalIgnoreCase)) p += ".json";
    e.CurCollectionPath = Path.Combine(e.ScenesDir, p);
   }
   return e;
  }
 }
}
