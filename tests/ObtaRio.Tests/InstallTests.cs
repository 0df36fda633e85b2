// The installer's jobs through the exe as a user starts it: --auto, --auto --restore, --cancel-at.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace ObtaRio.Tests
{
    public class InstallTests
    {
        // A home with an OBS profile "Main" whose basic.ini the run edits.
        static string Home(out string obs)
        {
            string home = Kit.Temp("home");
            obs = Path.Combine(home, "t", "AppData", "Roaming", "obs-studio");
            Directory.CreateDirectory(Path.Combine(obs, "basic", "profiles", "Main"));
            File.WriteAllText(Path.Combine(obs, "global.ini"), "[Basic]\nProfileDir=Main\n");
            File.WriteAllText(Path.Combine(obs, "basic", "profiles", "Main", "basic.ini"), "[Output]\nMode=Simple\n\n[SimpleOutput]\nVBitrate=2500\n\n[Video]\nBaseCX=1920\nBaseCY=1080\n");
            return home;
        }

        static int Auto(string pkg, string home, params string[] args)
        {
            return Kit.Run(pkg, home, new[] { "--auto", "--cam=none", "--log=" + Path.Combine(home, "run.log") }.Concat(args).ToArray(),
                new Dictionary<string, string> { { "BUZZ_TEST_HOME", Path.Combine(home, "t") } });
        }

        static string Bitrate(string obs) { return Ini.Get(Path.Combine(obs, "basic", "profiles", "Main", "basic.ini"), "SimpleOutput", "VBitrate"); }

        [Fact]
        public void Auto_writes_collection_kit_profile_and_tiktok()
        {
            string obs, home = Home(out obs), pkg = Kit.Package("auto");
            Kit.Png(Path.Combine(pkg, "TikTok", "Starting LIVE.png"), 18, 32);
            Kit.Png(Path.Combine(pkg, "TikTok", "Overlay LIVE.png"), 18, 32);
            Assert.Equal(0, Auto(pkg, home, "--tiktok", "--quality=4500", "--hotkeys=alt", "--alerts=https://alerts.example/a", "--chat=https://chat.example/c"));

            var col = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(Path.Combine(obs, "basic", "scenes", "Stream_Package.json")));
            var order = ((object[])col["scene_order"]).Select(o => (string)((Dictionary<string, object>)o)["name"]).ToList();
            Assert.Equal(new[] { Installer.S_START, Installer.S_CHAT, Installer.S_GAME }, order.Take(3));
            Assert.True(order.IndexOf(Installer.S_BRB) < order.IndexOf(Installer.S_END) && order.IndexOf(Installer.S_END) < order.IndexOf(Installer.S_OFF));
            Assert.Contains(order, n => n.EndsWith("Main Screen"));
            Assert.Equal(Installer.S_START, col["current_scene"]);
            var sources = ((object[])col["sources"]).Cast<Dictionary<string, object>>().ToList();
            var start = sources.First(x => (string)x["name"] == Installer.S_START);
            Assert.Contains("\"alt\":true", new JavaScriptSerializer().Serialize(start["hotkeys"]));
            Assert.DoesNotContain("control", new JavaScriptSerializer().Serialize(start["hotkeys"]));
            Assert.Equal("https://alerts.example/a", ((Dictionary<string, object>)sources.First(x => (string)x["name"] == "Alerts")["settings"])["url"]);
            Assert.Contains("https://chat.example/c", Ini.Get(Path.Combine(obs, "global.ini"), "BasicWindow", "ExtraBrowserDocks"));
            Assert.Equal("Stream Package", Ini.Get(Path.Combine(obs, "global.ini"), "Basic", "SceneCollection"));
            Assert.Equal("Stream_Package", Ini.Get(Path.Combine(obs, "global.ini"), "Basic", "SceneCollectionFile"));

            string kit = Path.Combine(home, "t", "Documents", "Stream - OBS Kit");
            Assert.Equal(9, Directory.GetFiles(kit).Length);
            Assert.Contains("DONE", File.ReadAllText(Directory.GetFiles(Path.Combine(kit, "logs")).Single()));

            Assert.Equal("4500", Bitrate(obs));
            Assert.Contains("\"bitrate\":4500", File.ReadAllText(Path.Combine(obs, "basic", "profiles", "Main", "streamEncoder.json")));
            Assert.Equal("1080", Ini.Get(Path.Combine(obs, "basic", "profiles", "Stream_TikTok", "basic.ini"), "Video", "BaseCX"));
            Assert.Contains("TikTok Starting", File.ReadAllText(Path.Combine(obs, "basic", "scenes", "Stream_TikTok.json")));
        }

        [Fact]
        public void Restore_brings_back_the_latest_backup_and_keeps_an_undo()
        {
            string obs, home = Home(out obs), pkg = Kit.Package("restore");
            Assert.Equal(1, Kit.Run(pkg, home, new[] { "--auto", "--restore", "--log=" + Path.Combine(home, "run.log") },
                new Dictionary<string, string> { { "BUZZ_TEST_HOME", Path.Combine(home, "t") } }));
            Assert.Contains("no backup", File.ReadAllText(Path.Combine(home, "run.log")));

            Assert.Equal(0, Auto(pkg, home, "--quality=3000"));
            Assert.Equal(0, Auto(pkg, home, "--quality=5000"));
            Assert.Equal(0, Kit.Run(pkg, home, new[] { "--auto", "--restore", "--log=" + Path.Combine(home, "run.log") },
                new Dictionary<string, string> { { "BUZZ_TEST_HOME", Path.Combine(home, "t") } }));
            // The second install's backup holds what the first one wrote.
            Assert.Equal("3000", Bitrate(obs));
            string undo = Directory.GetDirectories(Path.Combine(home, "t", "Documents", "Stream - OBS Kit", "backup"), "undo-*").Single();
            string saved = Directory.GetFiles(undo, "*basic.ini").Single();
            Assert.Equal("5000", Ini.Get(saved, "SimpleOutput", "VBitrate"));
        }

        [Fact]
        public void Cancel_stops_before_the_collection_is_written()
        {
            string obs, home = Home(out obs), pkg = Kit.Package("cancel");
            Assert.Equal(1, Auto(pkg, home, "--cancel-at=60"));
            string run = File.ReadAllText(Path.Combine(home, "run.log"));
            string log = run.Split('\n').First(l => l.StartsWith("install log: ")).Substring(13).Trim();
            Assert.Contains("CANCELLED", File.ReadAllText(log));
            Assert.False(File.Exists(Path.Combine(obs, "basic", "scenes", "Stream_Package.json")));
        }
    }
}
