/*
 * Copies the user's OBS settings files into a timestamped folder under the kit's backup root, and
 * copies them back on request. Targets gathers the candidate paths from ObsEnv and the current
 * profile. Make copies the ones that exist and writes a manifest of stored-name|original-path
 * lines. Restore reads that manifest to put each file back, but first saves the files it is about
 * to overwrite into an undo- folder in the same format, so that folder can be restored too. Latest
 * and When find and date saved folders by their names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ObtaRio
{
    internal static class Backup
    {
        // The user's OWN OBS settings get backed up before we make anything — restorable any time via
        // Uninstall → Restore. This is what makes a careful person comfortable letting us do the setup.
        public static string Root(Cfg cfg) { return Path.Combine(Installer.KitDir(cfg), "backup"); }

        /// <summary>
        /// Returns candidate paths whether or not they exist; Make keeps only the existing ones
        /// afterwards.
        /// </summary>
        static List<string> Targets(ObsEnv env)
        {
            var files = new List<string> { env.UserIni };
            if (env.GlobalIni != null) files.Add(env.GlobalIni);
            if (env.CurCollectionPath != null) files.Add(env.CurCollectionPath);
            // The active profile's folder name comes from the Basic section of the user ini; when
            // it is missing or empty, the profile's basic.ini and streamEncoder.json are left out.
            string profName = Ini.Get(env.UserIni, "Basic", "ProfileDir");
            if (!string.IsNullOrEmpty(profName))
            {
                string prof = Path.Combine(env.ProfilesDir, profName);
                files.Add(Path.Combine(prof, "basic.ini"));
                files.Add(Path.Combine(prof, "streamEncoder.json"));
            }
            files.Add(ObsWs.ConfigPath(env));                               // remembers the connection password
            // Nulls are dropped and duplicates removed ignoring case, since Windows paths are
            // case-insensitive, so the same file is never copied twice.
            return files.Where(p => p != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Returns the backup folder, or null if there's nothing to back up yet (fresh OBS).
        public static string Make(Cfg cfg, ObsEnv env, string prefix, Action<string> log)
        {
            var files = Targets(env).Where(File.Exists).ToList();
            if (files.Count == 0) { log("backup: no OBS settings found yet (fresh OBS) — nothing to save"); return null; }
            // prefix is joined straight onto the timestamp, so only an empty prefix gives a name
            // that When can parse as a date and that Latest accepts.
            string folder = Path.Combine(Root(cfg), prefix + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // Two backups in the same second get -2, -3 and so on appended after the stamp.
            for (int n = 2; Directory.Exists(folder); n++) folder = Path.Combine(Root(cfg), prefix + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + n);
            Directory.CreateDirectory(folder);
            var manifest = new StringBuilder();
            int i = 0;
            foreach (string f in files)
            {
                // The counter keeps same-named sources apart: two different basic.ini files become
                // 01_basic.ini and 02_basic.ini instead of one overwriting the other.
                string stored = (++i).ToString("00") + "_" + Path.GetFileName(f);
                File.Copy(f, Path.Combine(folder, stored), true);
                // One line per file, stored name then original full path; Restore splits each line
                // at its first bar.
                manifest.AppendLine(stored + "|" + f);
                log("backup: " + f + "  ->  " + stored);
            }
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(folder, "manifest.txt"), manifest.ToString(), new UTF8Encoding(false));
            return folder;
        }

        public static string Latest(Cfg cfg)
        {
            try
            {
                string root = Root(cfg);
                if (!Directory.Exists(root)) return null;
                // Counts only folders whose name starts with a digit and that contain
                // manifest.txt, which leaves out undo- folders. Any I/O error yields null.
                return Directory.GetDirectories(root)
                    .Where(d => char.IsDigit(Path.GetFileName(d)[0]) && File.Exists(Path.Combine(d, "manifest.txt")))
                    .OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal).LastOrDefault();
            }
            catch { return null; }
        }

        // When a backup folder was made (date taken from the folder name). Display only.
        public static DateTime When(string dir)
        {
            string n = Path.GetFileName(dir);
            DateTime t;
            // The first 15 characters must be exactly the yyyyMMdd-HHmmss stamp, so undo- or
            // prefixed names fall back to the folder's creation time.
            if (n.Length >= 15 && DateTime.TryParseExact(n.Substring(0, 15), "yyyyMMdd-HHmmss", null, System.Globalization.DateTimeStyles.None, out t))
                return t;
            return Directory.GetCreationTime(dir);
        }

        // Puts the original setups back. Before overwriting anything it saves what's there NOW
        // (named undo-*) — so a restore is itself reversible.
        public static int Restore(Cfg cfg, string dir, Action<string> log)
        {
            var entries = new List<string[]>();
            foreach (string line in File.ReadAllLines(Path.Combine(dir, "manifest.txt"), Encoding.UTF8))
            {
                int bar = line.IndexOf('|');
                // Lines with no bar, or starting with one, are ignored; each entry pairs the
                // stored copy with the path it came from.
                if (bar > 0) entries.Add(new[] { Path.Combine(dir, line.Substring(0, bar)), line.Substring(bar + 1) });
            }
            // save the current ones first (so the restore can be undone)
            string undo = Path.Combine(Root(cfg), "undo-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            var u = new StringBuilder();
            int n = 0;
            // Only originals that exist now are saved, and the undo folder is created inside the
            // loop, so nothing is made when none exist.
            foreach (var e in entries.Where(e => File.Exists(e[1])))
            {
                Directory.CreateDirectory(undo);
                string stored = (++n).ToString("00") + "_" + Path.GetFileName(e[1]);
                File.Copy(e[1], Path.Combine(undo, stored), true);
                u.AppendLine(stored + "|" + e[1]);
            }
            if (n > 0)
            {
                File.WriteAllText(Path.Combine(undo, "manifest.txt"), u.ToString(), new UTF8Encoding(false));
                log("restore: current files saved to " + undo);
            }

            int done = 0;
            foreach (var e in entries)
            {
                // A stored copy missing from the backup is logged and skipped while the rest are
                // still restored; the returned count covers only files actually copied.
                if (!File.Exists(e[0])) { log("restore: missing in backup " + e[0]); continue; }
                // Recreates the original folder in case it was deleted after the backup, such as a
                // removed profile folder.
                Directory.CreateDirectory(Path.GetDirectoryName(e[1]));
                File.Copy(e[0], e[1], true);
                log("restore: " + e[1]);
                done++;
            }
            return done;
        }
    }
}
