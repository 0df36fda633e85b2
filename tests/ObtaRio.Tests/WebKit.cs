// Test helper for the web stand-in (stubs/web) and the browser stand-in (stubs/browser): starts
// the proxy with given settings for a HOME, trusts its CA there, registers the browser there, and
// gives the environment for Kit.Run; reads a site's /__state; stops the proxy and any browser
// started under that HOME.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObtaRio.Tests
{
    sealed class WebKit : IDisposable
    {
        /// <summary>Settings that sign user in on site's first visit (null: nobody).</summary>
        public static Dictionary<string, object> SignedIn(string site, string user)
        { return new Dictionary<string, object> { { site, new Dictionary<string, object> { { "user", user } } } }; }

        public readonly string Home;
        public readonly int Port;
        Process proc;
        static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Starts stubs/web/server.py on a free port with the given settings (each site reads its
        /// own section, e.g. {"kick": {...}}); port and ca_dir are filled in. Waits until it
        /// listens, runs cert-sync --user under home and registers stubs/browser/chrome as
        /// App Paths\chrome.exe in Mono's registry under home.
        /// </summary>
        public WebKit(string home, Dictionary<string, object> settings = null)
        {
            Home = home; Directory.CreateDirectory(home);
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var s = new Dictionary<string, object>(settings ?? new Dictionary<string, object>());
            s["port"] = Port; s["ca_dir"] = Path.Combine(home, "web-ca");
            string cfg = Path.Combine(home, "web.json");
            File.WriteAllText(cfg, J.Serialize(s));
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Kit.Repo, "stubs", "web", "server.py") + "\" \"" + cfg + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            proc = Process.Start(psi);
            proc.OutputDataReceived += (o, e) => { }; proc.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (Log) Log.Add(e.Data); };
            proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, Port); break; } }
                catch { if (i > 150 || proc.HasExited) throw new Exception("web stand-in did not start: " + string.Join("\n", Log)); Thread.Sleep(200); }
            }
            var cs = new ProcessStartInfo("cert-sync", "--quiet --user \"" + Path.Combine(home, "web-ca", "ca.pem") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            cs.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(cs)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
            string reg = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "app paths", "chrome.exe");
            Directory.CreateDirectory(reg);
            File.WriteAllText(Path.Combine(reg, "values.xml"), "<values>\n<value name=\"\"\ntype=\"string\">" + Browser + "</value>\n</values>\n");
        }

        /// <summary>What server.py wrote to stderr (tracebacks; requests too with settings "log": true).</summary>
        public readonly List<string> Log = new List<string>();

        public static string Browser { get { return Path.Combine(Kit.Repo, "stubs", "browser", "chrome"); } }

        /// <summary>The environment for Kit.Run: HOME, http_proxy, no_proxy, STUB_WEB_PORT.</summary>
        public Dictionary<string, string> Env
        {
            get { return new Dictionary<string, string> { { "HOME", Home }, { "http_proxy", "http://127.0.0.1:" + Port }, { "no_proxy", "127.0.0.1,localhost" }, { "STUB_WEB_PORT", Port.ToString() } }; }
        }

        /// <summary>GET /__state of the site serving host, parsed.</summary>
        public Dictionary<string, object> State(string host)
        {
            var r = (HttpWebRequest)WebRequest.Create("http://" + host + "/__state");
            r.Proxy = new WebProxy("127.0.0.1", Port);
            using (var resp = r.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream()))
                return (Dictionary<string, object>)J.DeserializeObject(sr.ReadToEnd());
        }

        /// <summary>
        /// Starts the browser stand-in itself on the program's DevTools port, on url, with a
        /// profile under Home (for in-process runs, whose Cdp first looks for an open page there).
        /// </summary>
        public void StartBrowser(string url)
        {
            var psi = new ProcessStartInfo(Browser, "--remote-debugging-port=9333 --lang=en-US --user-data-dir=\"" + Path.Combine(Home, "browser") + "\" " + url) { UseShellExecute = false };
            psi.EnvironmentVariables["STUB_WEB_PORT"] = Port.ToString(); psi.EnvironmentVariables["HOME"] = Home;
            Process.Start(psi).Dispose();
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                try { using (var wc = new WebClient { Proxy = null }) if (wc.DownloadString("http://127.0.0.1:9333/json/list").Contains(url)) return; } catch { }
            }
            throw new Exception("browser did not start");
        }

        /// <summary>
        /// For in-process runs: sends this process's web requests through the stand-in and trusts
        /// certificates issued by its CA (what http_proxy and cert-sync do for a run of the exe),
        /// until Dispose.
        /// </summary>
        public void UseInProcess()
        {
            var ca = new X509Certificate2(Path.Combine(Home, "web-ca", "ca.pem"));
            oldProxy = WebRequest.DefaultWebProxy; WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
            ServicePointManager.ServerCertificateValidationCallback = (o, cert, chain, err) =>
            {
                if (err == SslPolicyErrors.None) return true;
                var c = new X509Chain();
                c.ChainPolicy.ExtraStore.Add(ca); c.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                c.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                return c.Build(new X509Certificate2(cert)) && c.ChainElements[c.ChainElements.Count - 1].Certificate.Thumbprint == ca.Thumbprint;
            };
            inProcess = true;
        }
        bool inProcess; IWebProxy oldProxy;

        /// <summary>Ends the stand-in and every process whose command line names Home (the browser).</summary>
        public void Dispose()
        {
            foreach (var d in Directory.GetDirectories("/proc"))
            {
                int pid; if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(Home)) using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); } } catch { }
            }
            try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(3000); } catch { }
            if (inProcess) { ServicePointManager.ServerCertificateValidationCallback = null; WebRequest.DefaultWebProxy = oldProxy; inProcess = false; }
        }
    }
}
