// The alert jobs through the exe and the web stand-in: --test-don (StreamElements donation
// overlay per channel) and --test-sl (Streamlabs alert box), each run twice on one account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace ObtaRio.Tests
{
    public class AlertTests
    {
        static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static string Run(string pkg, WebKit web, string job)
        {
            string outf = Path.Combine(web.Home, "out.txt");
            File.Delete(outf);
            var env = web.Env; env["BUZZ_TEST_OBS_EXE"] = ObsKit.Exe;
            Assert.Equal(0, Kit.Run(pkg, web.Home, new[] { job, outf }, env));
            return File.ReadAllText(outf);
        }

        // The package installed into OBS's settings under home (a test home whose AppData is
        // home's, so another OBS running on this machine does not stop the install), and the OBS
        // stand-in started there.
        static void Obs(string pkg, string home)
        {
            ObsKit.Config(home);
            Directory.CreateDirectory(Path.Combine(home, "t", "AppData"));
            System.Diagnostics.Process.Start("ln", "-s ../../.config \"" + Path.Combine(home, "t", "AppData", "Roaming") + "\"").WaitForExit();
            Assert.Equal(0, Kit.Run(pkg, home, new[] { "--auto", "--quality=keep", "--cam=none" }, ObsKit.Env("BUZZ_TEST_HOME", Path.Combine(home, "t"))));
            ObsKit.Start(home);
        }

        // Every scene holding Alerts also holds name, whose one source has the url.
        static void Placed(string home, string name, string url)
        {
            var col = ObsKit.Collection(home);
            Assert.Equal(url, ((Dictionary<string, object>)ObsKit.Sources(col).Single(s => (string)s["name"] == name)["settings"])["url"]);
            var scenes = ObsKit.Sources(col).Where(s => (string)s["id"] == "scene" && ObsKit.Items(s).Any(i => (string)i["name"] == "Alerts")).ToList();
            Assert.NotEmpty(scenes);
            foreach (var sc in scenes) Assert.Single(ObsKit.Items(sc), i => (string)i["name"] == name);
        }

        static Dictionary<string, object> Store(WebKit web)
        {
            return (Dictionary<string, object>)J.DeserializeObject(File.ReadAllText(Path.Combine(web.Home, ".config", "ObtaRio", "Stream.json")));
        }

        static IEnumerable<Dictionary<string, object>> Each(object list) { return ((object[])list).Cast<Dictionary<string, object>>(); }

        [Fact]
        public void DonationOverlayPerChannelSavedOnceAndLinked()
        {
            string pkg = Kit.Package("don");
            Kit.Clips(pkg, "Donations by Amount");
            using (var web = new WebKit(Kit.Temp("don-home"), WebKit.SignedIn("streamelements", "nova")))
            try
            {
                Obs(pkg, web.Home);
                Assert.Contains("ما لقيت فيديوهات دونيشن", Run(pkg, web, "--test-don"));
                Kit.Clips(pkg, "Donations by Amount", "Donation $10 - Big", "Donation $2.50 - Small", "Donation $5 - Mid");
                string first = Run(pkg, web, "--test-don"), second = Run(pkg, web, "--test-don");
                Assert.DoesNotContain("ERROR", first + second);
                var st = Store(web);
                foreach (var ch in Each(web.State("api.streamelements.com")["channels"]))
                {
                    string p = (string)ch["provider"];
                    var o = Each(ch["overlays"]).Single();
                    Assert.Equal(3, ((object[])ch["uploads"]).Length);
                    Assert.Contains(p + " nova uploaded=3 overlay=" + o["_id"], first);
                    Assert.Contains(p + " nova uploaded=3 overlay=" + o["_id"], second);
                    Assert.StartsWith("https://streamelements.com/overlay/" + o["_id"] + "/ey", (string)st["se|" + p]);
                    var tip = (Dictionary<string, object>)((Dictionary<string, object>)Each(o["widgets"]).Single()["variables"])["tip"];
                    Assert.Contains("Small", (string)((Dictionary<string, object>)tip["graphics"])["src"]);
                    Assert.Equal(new object[] { 5, 10 }, Each(tip["variations"]).Select(v => v["requirement"]).ToArray());
                }
                Assert.Contains("obs: ✔", second);
                Placed(web.Home, "Alerts", (string)st["se|twitch"]);
                Placed(web.Home, "Alerts - Kick", (string)st["se|kick"]);
            }
            finally { ObsKit.Stop(web.Home); }
        }

        [Fact]
        public void StreamlabsAlertBoxTiersAndAlertsSet()
        {
            string pkg = Kit.Package("sl");
            Kit.Clips(pkg, "Donations by Amount", "Donation $10 - Big", "Donation $2.50 - Small");
            Kit.Clips(pkg, "Alerts - Full Screen", "Follow Alert", "Sub Alert", "Sub Gift Alert", "Raid Alert");
            using (var web = new WebKit(Kit.Temp("sl-home"), WebKit.SignedIn("streamlabs", "nova")))
            try
            {
                Obs(pkg, web.Home);
                string first = Run(pkg, web, "--test-sl"), second = Run(pkg, web, "--test-sl");
                Assert.DoesNotContain("ERROR", first + second);
                var st = web.State("streamlabs.com");
                var files = Each(st["gallery"]).ToDictionary(f => ((string)f["filename"]).Split('_')[0], f => (string)f["url"]);
                Assert.Equal(6, files.Count);
                var box = (Dictionary<string, object>)st["alert_box"];
                var tipping = (Dictionary<string, object>)((Dictionary<string, object>)box["global"])["tipping"];
                Assert.Equal(files["Donation $2.50 - Small"], tipping["donation_image_href"]);
                var vars = (Dictionary<string, object>)st["variations"];
                Assert.Equal(new[] { "Stream $2.5 — Small", "Stream $10 — Big" }, Each(vars["donation_variations"]).Select(v => (string)v["name"]).ToArray());
                var pl = (Dictionary<string, object>)box["platforms"];
                foreach (var s in new[] { "twitch follows follow Follow", "twitch subscriptions sub Sub", "twitch raids raid Raid", "kick follows kick_follow Follow", "kick subscriptions kick_sub Sub" })
                {
                    var w = s.Split(' ');
                    var sec = (Dictionary<string, object>)((Dictionary<string, object>)pl[w[0]])[w[1]];
                    Assert.Equal(files[w[3] + " Alert"], sec[w[2] + "_image_href"]);
                }
                foreach (var v in Each(vars["sub_variations"]).Concat(Each(vars["kick_sub_variations"])))
                    Assert.Equal(files[((string)v["condition"]).Contains("GIFT") ? "Sub Gift Alert" : "Sub Alert"], ((Dictionary<string, object>)((Dictionary<string, object>)v["settings"])["image"])["href"]);
                string url = (string)Store(web)["sl|url"];
                Assert.StartsWith("https://streamlabs.com/alert-box/v3/", url);
                Assert.Contains("obs: ✔", second);
                Placed(web.Home, "Alerts - Streamlabs", url);
            }
            finally { ObsKit.Stop(web.Home); }
        }
    }
}
