// The Twitch jobs against the twitch.tv stand-in with the program's own browser start:
// --test-panel, --cdptest, --logout, and the profile page's upload run (TwitchAuto.Run).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ObtaRio.Tests
{
    public class TwitchTests
    {
        static string Pkg()
        {
            string p = Kit.Package("tw"), d = Path.Combine(p, "Twitch");
            Kit.Png(Path.Combine(d, "01 Profile Picture.png"), 64, 64); Kit.Png(Path.Combine(d, "02 Banner.png"), 120, 40); Kit.Png(Path.Combine(d, "03 Offline.png"), 160, 90);
            Kit.Png(Path.Combine(d, "Panels", "01 Panel - Discord.png"), 80, 40); Kit.Png(Path.Combine(d, "Panels", "02 Panel - About Me.png"), 80, 40);
            return p;
        }
        /// <summary>
        /// Each call gets a fresh temp HOME, and the server's settings sign the given user into the
        /// "twitch" site.
        /// </summary>
        static WebKit Web(string user) { return new WebKit(Kit.Temp("tw-home"), WebKit.SignedIn("twitch", user)); }
        static Dictionary<string, object> Channel(WebKit w, string name) { return (Dictionary<string, object>)((Dictionary<string, object>)w.State("www.twitch.tv")["channels"])[name]; }
        /// <summary>
        /// Runs the program once under w's HOME and environment. Every literal "OUT" argument is
        /// replaced by the path of out.txt. The job must exit with 0. The result is the file's
        /// text, or "" when the job wrote none (as with --logout).
        /// </summary>
        static string Job(WebKit w, string pkg, params string[] args)
        {
            // Deleting first keeps a stale out.txt from an earlier job in the same HOME from being
            // returned. File.Delete does not throw for a missing file.
            string o = Path.Combine(w.Home, "out.txt"); File.Delete(o);
            Assert.Equal(0, Kit.Run(pkg, w.Home, args.Select(a => a == "OUT" ? o : a).ToArray(), w.Env));
            return File.Exists(o) ? File.ReadAllText(o) : "";
        }

        [Fact]
        public void TestPanelStoresThePanelWithTitleAndLink()
        {
            string pkg = Pkg();
            using (var w = Web("alice"))
            {
                Assert.StartsWith("ok=1 fail=0", Job(w, pkg, "--test-panel", "OUT", "discord.gg/x"));
                // Single also asserts that exactly one panel was stored.
                var p = (Dictionary<string, object>)((object[])Channel(w, "alice")["panels"]).Single();
                Assert.Equal("", p["title"]); Assert.Equal("https://discord.gg/x", p["link"]);
                Assert.Equal("01 Panel - Discord.png", ((Dictionary<string, object>)p["image"])["filename"]);
            }
        }

        [Fact]
        public void CdpTestReportsPageLoginAndNetwork()
        {
            using (var w = Web("alice"))
            {
                string r = Job(w, Pkg(), "--cdptest", "OUT");
                Assert.Contains("url: https://www.twitch.tv/\n", r); Assert.Contains("title: Twitch\n", r); Assert.Contains("login: alice\n", r);
                // \S+ matches whatever field the report puts between REQ/RES and the method or
                // status.
                Assert.Matches(@"REQ \S+ GET https://www.twitch.tv/\n", r); Assert.Matches(@"RES \S+ 200 https://www.twitch.tv/\n", r);
            }
        }

        [Fact]
        public void LogoutRemovesTheProfileAndTheNextJobIsNotLoggedIn()
        {
            string pkg = Pkg();
            using (var w = Web("alice"))
            {
                Assert.StartsWith("ok=1", Job(w, pkg, "--test-panel", "OUT", "-"));
                // The first job leaves a browser profile here, and --logout must remove it.
                string prof = Path.Combine(w.Home, ".local", "share", "ObtaRio", "browser");
                Assert.True(Directory.Exists(prof));
                Job(w, pkg, "--logout");
                Assert.False(Directory.Exists(prof));
                // The whole output must be exactly this text, not just start with it.
                Assert.Equal("not logged in", Job(w, pkg, "--test-panel", "OUT", "-"));
            }
        }

        [Fact]
        public void RunUploadsThePicturesAndEveryPanel()
        {
            string pkg = Pkg();
            using (var w = Web("bob"))
            {
                // The browser is opened before the in-process run so that its DevTools port
                // already has a Twitch page.
                w.StartBrowser("https://www.twitch.tv/");
                var items = Assets.Find(pkg, "Twitch", new Cfg());
                foreach (var a in items) if (a.Kind == "panel") { a.Title = a.Name + " title"; a.Link = "example.com/" + a.Name; }   // the profile page's boxes
                var marks = new Dictionary<Asset, int>();
                var t = new TwitchAuto(s => { }, (a, st) => marks[a] = st) { LogPath = Path.Combine(w.Home, "twitch.txt") };
                t.Run(items);
                Assert.Equal(5, items.Count); Assert.All(items, a => Assert.Equal(1, marks[a]));
                var c = Channel(w, "bob");
                Assert.Equal("01 Profile Picture.png", ((Dictionary<string, object>)c["profile-picture"])["filename"]);
                Assert.Equal("02 Banner.png", ((Dictionary<string, object>)c["profile-banner"])["filename"]);
                Assert.Equal("03 Offline.png", ((Dictionary<string, object>)c["video-player-banner"])["filename"]);
                // Each entry is title, link and image filename joined by spaces, in file order 01
                // then 02.
                Assert.Equal(new[] { "Discord title https://example.com/Discord 01 Panel - Discord.png", "About Me title https://example.com/About Me 02 Panel - About Me.png" },
                    ((object[])c["panels"]).Cast<Dictionary<string, object>>().Select(p => p["title"] + " " + p["link"] + " " + ((Dictionary<string, object>)p["image"])["filename"]));
            }
        }
    }
}
