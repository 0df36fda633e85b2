/*
 * Studio mode: the launcher's library of packages. Run sets the windows up as the main window's
 * start does and shows the Launcher. Imported packages are remembered in a Store, newest first.
 * A folder that already holds an install.cfg is a package as it is; any other is arranged by
 * Layout.Normalize and given an install.cfg that names it and points "obs" at the arranged folder.
 * A ZIP is first extracted into a folder of the program's own. Open shows one package in the main
 * window, and Crash writes any unhandled exception to a file and names that file to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ObtaRio
{
    internal static class Studio
    {
        /// <summary>
        /// The main window's switches given to the studio; the first package opened takes them,
        /// and later ones open plain.
        /// </summary>
        static string[] pending;

        static string Data(string sub)
        { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRio", sub); }

        public static int Run(Cfg cfg, string[] args)
        {
            Program.SetUpWindows();
            Launcher l = new Launcher(cfg);
            // --profile, --plat=X or --shot=PNG open the first package as soon as the launcher shows.
            if (args.Any(a => a == "--profile" || a.StartsWith("--plat=") || a.StartsWith("--shot=")))
            {
                pending = args;
                l.Shown += delegate { l.OpenFirst(); };
            }
            Application.Run(l);
            return 0;
        }

        /// <summary>
        /// Never throws: a failure to write the file or to show the box is dropped.
        /// </summary>
        public static void Crash(Exception ex)
        {
            try
            {
                string dir = Data("logs"), stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                Directory.CreateDirectory(dir);
                string f = Path.Combine(dir, "crash-" + stamp + ".txt");
                for (int i = 2; File.Exists(f); i++) f = Path.Combine(dir, "crash-" + stamp + "-" + i + ".txt");
                File.WriteAllText(f, "OBTARIO " + AppInfo.Version + "  " + Environment.OSVersion + "\r\n" + ex, new UTF8Encoding(false));
                MessageBox.Show("صار خطأ ما كان متوقع. حفظت تفاصيله في هالملف — أرسله لنا عشان نصلحه:\n" + f, "OBTARIO",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
            catch { }
        }

        /// <summary>
        /// Folders that no longer exist are left out but stay remembered.
        /// </summary>
        public static List<string> Recent()
        {
            return Saved().Where(Directory.Exists).ToList();
        }

        static List<string> Saved()
        {
            return new Store("studio").Get("recent", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public static void Remember(string dir)
        {
            List<string> l = Saved();
            l.RemoveAll(d => string.Equals(d, dir, StringComparison.OrdinalIgnoreCase));
            l.Insert(0, dir);
            Store st = new Store("studio");
            st.Set("recent", string.Join("\n", l));
            st.Save();
        }

        public static void Open(IWin32Window owner, string dir)
        {
            Program.Root = dir;
            string logo = Path.Combine(dir, "logo.png");
            Program.LogoFile = File.Exists(logo) ? logo : null;
            string[] a = pending ?? new string[0];
            pending = null;
            using (MainForm f = new MainForm(Cfg.LoadFile(Path.Combine(dir, "install.cfg"))))
            {
                Program.TakeSwitches(f, a);
                f.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Extracts into Packages\&lt;zip name&gt; (numbered when taken) and imports that copy,
        /// moving its files. A failed import removes the copy again.
        /// </summary>
        public static string ImportZip(string zip, Action<string> say)
        {
            string dir = Path.Combine(Data("Packages"), Path.GetFileNameWithoutExtension(zip)), d0 = dir;
            for (int n = 2; Directory.Exists(dir); n++) dir = d0 + " " + n;
            try
            {
                say("أفك ضغط الباكج...");
                ZipFile.ExtractToDirectory(zip, dir);
                say("أجهّز الباكج...");
                return Import(dir, true, say);
            }
            catch
            {
                try { Directory.Delete(dir, true); } catch { }
                throw;
            }
        }

        public static string ImportFolder(string path) { return Import(path, false, null); }

        static string Import(string dir, bool move, Action<string> say)
        {
            dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string cfg = Path.Combine(dir, "install.cfg");
            if (File.Exists(cfg)) return dir;
            string obs = Layout.Normalize(dir, move, say);
            if (obs == null)
                throw new UserError("ما عرفت هالمجلد كباكج — ما لقيت فيه شاشة Starting Soon ولا Just Chatting ولا Gameplay. اختار مجلد الباكج نفسه.");
            // "obs" is relative to the package folder, so the package still opens after it moves.
            File.WriteAllText(cfg, "name=" + Path.GetFileName(dir) + "\r\nobs=" + obs.Substring(dir.Length + 1) + "\r\n", new UTF8Encoding(false));
            return dir;
        }
    }
}
