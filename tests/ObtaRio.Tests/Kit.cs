// Test helpers: a package folder with the built exe and its media, and a run of the exe as a user
// starts it (mono, MONO_IOMAP, the Windows DLL stand-ins, an own HOME).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObtaRio.Tests
{
    static class Kit
    {
        public static readonly string Repo = FindRepo();
        static string FindRepo()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d == null ? null : d.FullName;
        }
        public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObtaRio.exe"); } }

        public static string Temp(string tag)
        {
            string d = Path.Combine(Path.GetTempPath(), "obt-" + tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A small valid PNG of the given size.</summary>
        public static void Png(string path, int w = 32, int h = 18)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var b = new System.Drawing.Bitmap(w, h)) b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// A package folder: the exe, an install.cfg-less root (the embedded settings apply) and
        /// media 01 to 09, leaving out the numbers given in skip.
        /// </summary>
        public static string Package(string tag, params string[] skip)
        {
            string d = Temp(tag);
            File.Copy(Exe, Path.Combine(d, "ObtaRio.exe"));
            for (int i = 1; i <= 9; i++)
            {
                string k = i.ToString("00");
                if (Array.IndexOf(skip, k) >= 0) continue;
                if (i == 9) File.WriteAllBytes(Path.Combine(d, "09 Stinger.webm"), new byte[2048]);
                else Png(Path.Combine(d, k + " Scene " + k + ".png"));
            }
            return d;
        }

        /// <summary>A folder of .webm clips with distinct random contents, named as given.</summary>
        public static string Clips(string pkg, string folder, params string[] names)
        {
            string d = Path.Combine(pkg, folder);
            Directory.CreateDirectory(d);
            var rnd = new Random(names.Length);
            foreach (var n in names) { var b = new byte[3000]; rnd.NextBytes(b); File.WriteAllBytes(Path.Combine(d, n + ".webm"), b); }
            return d;
        }

        public static int Run(string pkg, string home, string[] args, Dictionary<string, string> env = null, int timeoutMs = 180000)
        {
            return RunExe(Path.Combine(pkg, "ObtaRio.exe"), home, args, env, timeoutMs);
        }

        public static int RunExe(string exe, string home, string[] args, Dictionary<string, string> env = null, int timeoutMs = 180000)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + Join(args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // In-process tests move the program's folders through these; a run gets only its own.
            foreach (var v in new[] { "BUZZ_TEST_HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME" }) psi.EnvironmentVariables.Remove(v);
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Repo, "stubs", "win");
            psi.EnvironmentVariables["BUZZ_NO_UPDATE_CHECK"] = "1";
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync(); var o = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException("exe timed out: " + Join(args)); }
                p.WaitForExit();
                LastOutput = o.Result + err.Result;
                return p.ExitCode;
            }
        }
        public static string LastOutput;

        static string Join(string[] a)
        {
            var sb = new StringBuilder();
            foreach (var s in a) sb.Append(sb.Length > 0 ? " " : "").Append('"').Append(s.Replace("\"", "\\\"")).Append('"');
            return sb.ToString();
        }
    }
}
