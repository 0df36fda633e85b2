/*
 * Provides shared helpers for the installer. These are the version string, folder locations that a
 * test run can redirect, a per-install log file, and the check for the nine numbered media files a
 * package needs. Paths sends AppData and Documents to a scratch folder whenever BUZZ_TEST_HOME is
 * set. InstallLog picks a log file it has not used before and appends timestamped lines under a
 * lock. MediaCheck lists each expected file that is absent or empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ObtaRio
{
    static class AppInfo
    {
        public static Version Ver { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        public static string Version
        {
            // Build is -1 when the assembly version has no build part, and Math.Max turns it into
            // 0. For example, 1.4 gives "1.4.0". The revision part is never shown.
            get { Version v = Ver; return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build); }
        }
    }

    static class Paths
    {
        // A test run points the folders at a scratch home given by BUZZ_TEST_HOME,
        // so a real install is never touched.
        static string TestHome
        {
            // An empty variable counts the same as an unset one, so it does not turn on test mode.
            get { string h = Environment.GetEnvironmentVariable("BUZZ_TEST_HOME"); return string.IsNullOrEmpty(h) ? null : h; }
        }
        public static bool IsTest { get { return TestHome != null; } }
        /// <summary>
        /// For example, with BUZZ_TEST_HOME set to C:\t, AppData is C:\t\AppData\Roaming and
        /// Documents is C:\t\Documents.
        /// </summary>
        public static string AppData { get { return IsTest ? Path.Combine(TestHome, @"AppData\Roaming") : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        public static string Documents { get { return IsTest ? Path.Combine(TestHome, "Documents") : Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }

        // True when Documents lies inside a OneDrive folder.
        public static bool DocumentsInOneDrive
        {
            get
            {
                // Test mode always reports false, so MediaHome then stays under the scratch
                // Documents folder.
                if (IsTest) return false;
                string dc = Documents ?? "";
                foreach (string v in new string[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
                {
                    string od = Environment.GetEnvironmentVariable(v);
                    // The trailing backslash keeps C:\U\OneDriveX from matching C:\U\OneDrive. Any
                    // path that contains \OneDrive also counts, even when none of the variables
                    // are set.
                    if (!string.IsNullOrEmpty(od) && dc.StartsWith(od.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                }
                return dc.IndexOf(@"\OneDrive", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        // Where our media really is: under Documents, unless Documents is in OneDrive
        // and the folder is not there, then under local app data.
        public static string MediaHome(string sub)
        {
            string d = Path.Combine(Documents, sub);
            // For example, with Documents in OneDrive and no Documents\sub folder yet, the result
            // is LocalApplicationData\ObtaRio\Files\sub. An existing folder under Documents is
            // always kept.
            return (!DocumentsInOneDrive || Directory.Exists(d)) ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", "Files", sub);
        }
        public static string TestObsExe
        {
            // Returns null when the variable is unset or empty.
            get { string o = Environment.GetEnvironmentVariable("BUZZ_TEST_OBS_EXE"); return string.IsNullOrEmpty(o) ? null : o; }
        }
    }

    // Every install leaves a file we can read afterwards.
    class InstallLog
    {
        public string FilePath;
        readonly object gate = new object();
        /// <summary>
        /// Writes to the logs folder of Installer.KitDir(cfg) and falls back to a temp folder. A
        /// failure to create the fallback folder is thrown. Names look like kind-stamp.txt, then
        /// kind-stamp-2.txt, kind-stamp-3.txt and so on, so an earlier log is never overwritten.
        /// </summary>
        public static InstallLog Begin(Cfg cfg, string kind)
        {
            InstallLog l = new InstallLog();
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss"), dir;
            try { dir = Path.Combine(Installer.KitDir(cfg), "logs"); Directory.CreateDirectory(dir); }
            catch
            {
                dir = Path.Combine(Path.GetTempPath(), "ObtaRio-logs");
                Directory.CreateDirectory(dir);
            }
            string path = Path.Combine(dir, kind + "-" + stamp + ".txt");
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, kind + "-" + stamp + "-" + i + ".txt");
            l.FilePath = path;
            l.Line("OBTARIO " + AppInfo.Version + "  package=" + cfg.Name + "  exe=" + Application.ExecutablePath);
            l.Line("package root=" + Program.Root + "  windows=" + Environment.OSVersion + (Paths.IsTest ? "  TEST HOME" : ""));
            return l;
        }
        public void Line(string s)
        {
            lock (gate)
            {
                // The lock keeps lines from several threads whole and in order. Each line is
                // appended as UTF-8 without a byte-order mark, and write errors are dropped.
                try { File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\r\n", new UTF8Encoding(false)); }
                catch { }
            }
        }
    }

    // The nine media files every package must hold, each non-empty.
    static class MediaCheck
    {
        /// <summary>
        /// Each entry holds a number prefix and a label. The order here is the order used in the
        /// report.
        /// </summary>
        public static readonly string[][] Expected = new string[][]
        {
            new string[]{"01", "Starting Soon"}, new string[]{"02", "Be Right Back"}, new string[]{"03", "Just Chatting"},
            new string[]{"04", "Stream Ending"}, new string[]{"05", "Offline"}, new string[]{"06", "Gameplay Overlay"},
            new string[]{"07", "Webcam Frame"}, new string[]{"08", "Chat Frame"}, new string[]{"09", "Stinger Transition"}
        };
        /// <summary>
        /// An empty result means all nine files are present. A null path from pkg.F lists "NN
        /// Label". A file of zero length, or one whose size cannot be read, gets the label with a
        /// note added.
        /// </summary>
        public static List<string> Missing(Package pkg)
        {
            List<string> miss = new List<string>();
            foreach (string[] e in Expected)
            {
                string f = pkg.F(e[0]);
                long size = -1;
                if (f != null) { try { size = new FileInfo(f).Length; } catch { } }
                if (f == null) miss.Add(e[0] + " " + e[1]);
                else if (size <= 0) miss.Add(e[0] + " " + e[1] + " (الملف فاضي)");
            }
            return miss;
        }
    }
}
