// Test helpers for the OBS stand-in (stubs/obs): its websocket settings for a HOME, starting and
// stopping it there, and reading OBS's own files it keeps.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObtaRio.Tests
{
    /// <summary>
    /// Every helper here is keyed by a HOME directory: the config root, the websocket settings, the
    /// process lookup and the logs all live under or match it, so tests that use separate HOMEs
    /// don't see each other's OBS.
    /// </summary>
    static class ObsKit
    {
        public static string Exe { get { return Path.Combine(Kit.Repo, "stubs", "obs", "bin", "64bit", "obs64.exe"); } }
        public static string Root(string home) { return Path.Combine(home, ".config", "obs-studio"); }

        /// <summary>The env for Kit.Run: the program finds the stand-in as its OBS.</summary>
        public static Dictionary<string, string> Env(params string[] kv)
        {
            var e = new Dictionary<string, string> { { "BUZZ_TEST_OBS_EXE", Exe } };
            // Later pairs overwrite earlier keys, the exe key included; an odd trailing key has no
            // value and is dropped, so Env("A","1","B") adds only A=1.
            for (int i = 0; i + 1 < kv.Length; i += 2) e[kv[i]] = kv[i + 1];
            return e;
        }

        /// <summary>Writes OBS's websocket settings on a free port; returns the port.</summary>
        public static int Config(string home, string password = "pw")
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped at once so
            // the port can be written out for OBS to take up.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            string p = Path.Combine(Root(home), "plugin_config", "obs-websocket", "config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "server_enabled", true }, { "server_port", port }, { "auth_required", true }, { "server_password", password } }));
            return port;
        }

        /// <summary>Ids of the running stand-ins (processes named obs64) whose HOME is home.</summary>
        public static int[] Pids(string home)
        {
            return Process.GetProcessesByName("obs64").Select(p => p.Id).Where(id =>
            {
                // The entries of /proc/<id>/environ are NUL-separated, so the match is on the
                // exact HOME=<home> entry; a process that is gone or unreadable counts as not
                // matching.
                try { return File.ReadAllText("/proc/" + id + "/environ").Split('\0').Contains("HOME=" + home); } catch { return false; }
            }).ToArray();
        }

        public static void Start(string home)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            Process.Start(psi);
            // Start waits until the process is up and one of its logs mentions websocket; Until's
            // result is not checked, so after about 20 s it returns anyway.
            Until(() => Pids(home).Length > 0 && Logs(home).Any(f => File.ReadAllText(f).Contains("websocket")));
        }

        public static bool Until(Func<bool> ok)
        {
            // Up to 100 polls 200 ms apart, about 20 s, then one more check whose result is
            // returned.
            for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(200);
            return ok();
        }

        public static void Stop(string home)
        {
            // Kill errors, such as for a process that already exited, are ignored; the wait
            // afterwards means later tests start with no process under this HOME.
            foreach (int id in Pids(home)) try { Process.GetProcessById(id).Kill(); } catch { }
            Until(() => Pids(home).Length == 0);
        }

        /// <summary>The stand-in's logs, one a start.</summary>
        public static string[] Logs(string home)
        {
            string d = Path.Combine(Root(home), "logs");
            return Directory.Exists(d) ? Directory.GetFiles(d) : new string[0];
        }

        /// <summary>The current scene collection, as named in user.ini or global.ini.</summary>
        public static Dictionary<string, object> Collection(string home)
        {
            string ini = Path.Combine(Root(home), "user.ini");
            if (!File.Exists(ini)) ini = Path.Combine(Root(home), "global.ini");
            // First throws when no SceneCollectionFile line exists; 20 is the length of that
            // prefix, so SceneCollectionFile=T gives T and then T.json.
            string f = File.ReadAllLines(ini).First(l => l.StartsWith("SceneCollectionFile=")).Substring(20);
            if (!f.EndsWith(".json")) f += ".json";
            // The length limit is lifted so large collections parse; objects come back as
            // dictionaries and arrays as object[], the shapes Sources and Items cast to.
            return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .DeserializeObject(File.ReadAllText(Path.Combine(Root(home), "basic", "scenes", f), Encoding.UTF8));
        }

        public static IEnumerable<Dictionary<string, object>> Sources(Dictionary<string, object> col)
        {
            return ((object[])col["sources"]).Cast<Dictionary<string, object>>();
        }
        public static Dictionary<string, object>[] Items(Dictionary<string, object> scene)
        {
            return ((object[])((Dictionary<string, object>)scene["settings"])["items"]).Cast<Dictionary<string, object>>().ToArray();
        }
    }
}
