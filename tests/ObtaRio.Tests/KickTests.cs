// The Kick jobs against the kick.com stand-in in the headless browser: the one-panel test of
// --test-kick-panel, and KickAuto.Run uploading the avatar, both banners and every panel.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ObtaRio.Tests
{
    public class KickTests
    {
        static string KickPackage()
        {
            string pkg = Kit.Package("kick"), k = Path.Combine(pkg, "Kick");
            Kit.Png(Path.Combine(k, "01 Profile Picture.png"), 64, 64);
            Kit.Png(Path.Combine(k, "02 Banner.png"), 160, 40);
            Kit.Png(Path.Combine(k, "03 Offline Banner.png"), 160, 90);
            Kit.Png(Path.Combine(k, "Panels", "01 Panel - About Me.png"), 64, 32);
            Kit.Png(Path.Combine(k, "Panels", "02 Panel - Discord.png"), 64, 32);
            return pkg;
        }

        [Fact]
        public void TestKickPanelStoresFirstPanelOrSaysNotLoggedIn()
        {
            string pkg = KickPackage(), o = Path.Combine(pkg, "out.txt");
            using (var web = new WebKit(Kit.Temp("kick-home"), WebKit.SignedIn("kick", null)))
            {
                Assert.Equal(0, Kit.Run(pkg, web.Home, new[] { "--test-kick-panel", o, "example.com/me" }, web.Env));
                Assert.Equal("not logged in", File.ReadAllText(o).Trim('\uFEFF'));
                Assert.Empty((object[])web.State("kick.com")["panels"]);
            }
            using (var web = new WebKit(Kit.Temp("kick-home"), WebKit.SignedIn("kick", "Rio")))
            {
                Assert.Equal(0, Kit.Run(pkg, web.Home, new[] { "--test-kick-panel", o, "example.com/me" }, web.Env));
                Assert.StartsWith("ok=1 fail=0 log=", File.ReadAllText(o).Trim('\uFEFF'));
                var p = (Dictionary<string, object>)((object[])web.State("kick.com")["panels"]).Single();
                Assert.Equal("rio", p["channel"]);
                Assert.Equal("https://example.com/me", p["link"]);
                Assert.Equal("01 Panel - About Me.png", ((Dictionary<string, object>)p["image"])["filename"]);
            }
        }

        [Fact]
        public void RunUploadsProfileImagesAndEveryPanel()
        {
            string pkg = KickPackage();
            var items = Assets.Find(pkg, "Kick", new Cfg());
            var marks = new Dictionary<string, int>();
            using (var web = new WebKit(Kit.Temp("kick-home"), WebKit.SignedIn("kick", "Rio")))
            {
                web.StartBrowser("https://kick.com/");
                var k = new KickAuto(s => { }, (a, st) => marks[a.Name] = st) { LogPath = Path.Combine(web.Home, "kick.txt") };
                k.Run(items);
                Assert.Equal("rio", k.Login);
                Assert.Equal(5, k.Ok);
                Assert.Equal(0, k.Bad);
                Assert.All(items, a => Assert.Equal(1, marks[a.Name]));
                var st = web.State("kick.com");
                Assert.Equal("01 Profile Picture.png", ((Dictionary<string, object>)st["avatar"])["filename"]);
                Assert.Equal("02 Banner.png", ((Dictionary<string, object>)st["banner"])["filename"]);
                Assert.Equal("03 Offline Banner.png", ((Dictionary<string, object>)st["offline"])["filename"]);
                Assert.Equal(new[] { "01 Panel - About Me.png", "02 Panel - Discord.png" },
                    ((object[])st["panels"]).Select(p => (string)((Dictionary<string, object>)((Dictionary<string, object>)p)["image"])["filename"]));
            }
        }

        [Fact]
        public void RunCountsAPictureTheSiteRefusesAsFailed()
        {
            string pkg = Kit.Temp("kick");
            Kit.Png(Path.Combine(pkg, "Kick", "01 Profile Picture.png"), 600, 600);
            var items = Assets.Find(pkg, "Kick", new Cfg());
            var marks = new Dictionary<string, int>();
            var site = new Dictionary<string, object> { { "kick", new Dictionary<string, object> { { "user", "Rio" }, { "max_kb", 1 } } } };
            using (var web = new WebKit(Kit.Temp("kick-home"), site))
            {
                web.StartBrowser("https://kick.com/");
                var k = new KickAuto(s => { }, (a, st) => marks[a.Name] = st) { LogPath = Path.Combine(web.Home, "kick.txt") };
                k.Run(items);
                Assert.Equal(new[] { 0, 1 }, new[] { k.Ok, k.Bad });
                Assert.Equal(2, marks["Profile Picture"]);
                Assert.Null(web.State("kick.com")["avatar"]);
            }
        }
    }
}
