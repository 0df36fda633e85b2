// The jobs that reach the outside web through the stand-in: the upload measurement of
// --auto --quality=auto, and the launcher's update banner.
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ObtaRio.Tests
{
    public class WebTests
    {
        [Fact]
        public void AutoQualityMeasuresUploadAndWritesPlan()
        {
            string pkg = Kit.Package("tune"), th = Kit.Temp("tune-th"), obs = Path.Combine(th, "AppData", "Roaming", "obs-studio");
            string prof = Path.Combine(obs, "basic", "profiles", "P1");
            Directory.CreateDirectory(prof);
            File.WriteAllText(Path.Combine(obs, "user.ini"), "[Basic]\nProfileDir=P1\nProfile=P1\n");
            File.WriteAllText(Path.Combine(prof, "basic.ini"), "[Output]\nMode=Simple\n[Video]\nBaseCX=1920\nBaseCY=1080\n");
            // a 5 Mbps line: 5 * 750 / 500 = 7.5 -> 3500 kbps, tier 720p30 on this CPU-only machine
            using (var web = new WebKit(Kit.Temp("tune-home"), new Dictionary<string, object> { { "speed", new Dictionary<string, object> { { "mbps", 5 } } } }))
            {
                var env = web.Env; env["BUZZ_TEST_HOME"] = th;
                Assert.Equal(0, Kit.Run(pkg, web.Home, new[] { "--auto", "--quality=auto", "--cam=none", "--log=" + Path.Combine(th, "log.txt") }, env));
                Assert.Equal(3, ((object[])web.State("speed.cloudflare.com")["uploads"]).Length);
            }
            string ini = File.ReadAllText(Path.Combine(prof, "basic.ini"));
            Assert.Contains("VBitrate=3500", ini);
            Assert.Contains("OutputCY=720", ini);
            Assert.Contains("\"bitrate\":3500", File.ReadAllText(Path.Combine(prof, "streamEncoder.json")));
        }
    }
}
