// The jobs that reach the outside web through the stand-in: the upload measurement of
// --auto --quality=auto, and the launcher's update banner.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObtaRio.Tests
{
    public class WebTests
    {
        [Fact]
        public void AutoQualityMeasuresUploadAndWritesPlan()
        {
            // Builds an OBS settings tree under th. user.ini selects profile P1, whose basic.ini
            // starts in Simple output mode at a 1920x1080 base.
            string pkg = Kit.Package("tune"), th = Kit.Temp("tune-th"), obs = Path.Combine(th, "AppData", "Roaming", "obs-studio");
            string prof = Path.Combine(obs, "basic", "profiles", "P1");
            Directory.CreateDirectory(prof);
            File.WriteAllText(Path.Combine(obs, "user.ini"), "[Basic]\nProfileDir=P1\nProfile=P1\n");
            File.WriteAllText(Path.Combine(prof, "basic.ini"), "[Output]\nMode=Simple\n[Video]\nBaseCX=1920\nBaseCY=1080\n");
            // a 5 Mbps line: 5 * 750 / 500 = 7.5 -> 3500 kbps, tier 720p30 on this CPU-only machine
            using (var web = new WebKit(Kit.Temp("tune-home"), new Dictionary<string, object> { { "speed", new Dictionary<string, object> { { "mbps", 5 } } } }))
            {
                // BUZZ_TEST_HOME points the run at th, where that tree was built.
                var env = web.Env; env["BUZZ_TEST_HOME"] = th;
                Assert.Equal(0, Kit.Run(pkg, web.Home, new[] { "--auto", "--quality=auto", "--cam=none", "--log=" + Path.Combine(th, "log.txt") }, env));
                // The run must have posted three uploads to the measurement site.
                Assert.Equal(3, ((object[])web.State("speed.cloudflare.com")["uploads"]).Length);
            }
            // These checks read the files after the using block, so the server is already gone by
            // then.
            string ini = File.ReadAllText(Path.Combine(prof, "basic.ini"));
            Assert.Contains("VBitrate=3500", ini);
            Assert.Contains("OutputCY=720", ini);
            Assert.Contains("\"bitrate\":3500", File.ReadAllText(Path.Combine(prof, "streamEncoder.json")));
        }
    
        /// <summary>
        /// Shows the launcher in-process while the stand-in publishes version (null: the site is
        /// down) and gives the text of the banner it shows, or null when none comes within secs.
        /// </summary>
        static string Banner(string version, int secs)
        {
            // The current BUZZ_NO_UPDATE_CHECK is saved so the finally block can restore it. It is
            // then cleared so the launcher performs its update check. The XDG variables keep the
            // launcher's config and data inside this temp home.
            string home = Kit.Temp("upd-home"), seen = null, check = Environment.GetEnvironmentVariable("BUZZ_NO_UPDATE_CHECK");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("BUZZ_NO_UPDATE_CHECK", null);
            var web = new WebKit(home, new Dictionary<string, object> { { "updates", new Dictionary<string, object> { { "version", version }, { "url", "https://updates.example/get" } } } });
            try
            {
                web.UseInProcess();
                // WinForms needs its own STA thread here, because Application.Run blocks until the
                // form closes.
                var t = new Thread(() =>
                {
                    var l = new Launcher(new Cfg());
                    // Every 200 ms the timer looks for the first LinkLabel. It closes the form
                    // once one appears or secs have passed.
                    var tm = new System.Windows.Forms.Timer { Interval = 200 }; DateTime end = DateTime.Now.AddSeconds(secs);
                    tm.Tick += delegate
                    {
                        var b = l.Controls.OfType<LinkLabel>().FirstOrDefault();
                        if (b != null) seen = b.Text;
                        if (b != null || DateTime.Now > end) { tm.Stop(); l.Close(); }
                    };
                    l.Shown += delegate { tm.Start(); };
                    // With no server left, the launcher's request fails. The finally block calls
                    // Dispose a second time.
                    if (version == null) web.Dispose();
                    Application.Run(l);
                });
                t.SetApartmentState(ApartmentState.STA); t.Start();
                // Allows the launcher 60 seconds to close.
                Assert.True(t.Join(60000));
                // This proves the check really reached the server, so a null result for the
                // current version comes from the comparison, not from a missing request.
                if (version != null) Assert.Contains("GET /version.json", ((object[])web.State("updates.example")["requests"]).Cast<string>());
            }
            finally
            {
                web.Dispose();
                Environment.SetEnvironmentVariable("BUZZ_NO_UPDATE_CHECK", check);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            }
            // seen is written on the launcher thread and read only after Join.
            return seen;
        }

        [Fact]
        public void LauncherShowsUpdateBannerOnlyForNewerVersion()
        {
            // A newer version must give a banner naming it. The running version and an unreachable
            // site must give none.
            Assert.Contains("99.0.0", Banner("99.0.0", 20));
            Assert.Null(Banner(AppInfo.Version, 5));
            Assert.Null(Banner(null, 5));
        }
    }
}
