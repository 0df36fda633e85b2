// The rules the installer jobs rest on: settings, ini editing, names, the stream plan, the assets
// and donation clips found in a package.
using System.IO;
using System.Linq;
using Xunit;

namespace ObtaRio.Tests
{
    /// <summary>
    /// Unit tests of the rules, called directly without OBS or a window.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void Ini_set_keeps_line_endings_and_places_keys_in_their_section()
        {
            string f = Path.Combine(Kit.Temp("ini"), "a.ini");
            File.WriteAllText(f, "[General]\r\nName=x\r\n\r\n[Video]\r\nBaseCX=1\r\n");
            Ini.Set(f, "General", "Mode", "Simple");
            Ini.Set(f, "Video", "BaseCX", "1920");
            Ini.Set(f, "Output", "Mode", "Advanced");
            // Mode is appended at the end of General before its blank line, BaseCX is replaced in
            // place, and the missing Output section is added at the end after a blank line, all
            // with CRLF like the rest of the file.
            Assert.Equal("[General]\r\nName=x\r\nMode=Simple\r\n\r\n[Video]\r\nBaseCX=1920\r\n\r\n[Output]\r\nMode=Advanced\r\n", File.ReadAllText(f));
            // Lookups ignore the case of section and key; a missing key gives null.
            Assert.Equal("Simple", Ini.Get(f, "general", "MODE"));
            Assert.Null(Ini.Get(f, "Video", "Missing"));
        }

        [Fact]
        public void Cfg_and_file_names()
        {
            var c = new Cfg();
            c.V["frame_cam"] = "10, 20,300,40"; c.V["bad"] = "1,2,3"; c.V["name"] = "";
            // Rect takes four comma-separated ints, spaces allowed; three values give null.
            Assert.Equal(new[] { 10, 20, 300, 40 }, c.Rect("frame_cam"));
            Assert.Null(c.Rect("bad"));
            // An empty name falls back to Stream.
            Assert.Equal("Stream", c.Name);
            // The space becomes an underscore and ! is dropped; names differing only in an accent
            // must still give different files.
            Assert.Equal("My_Stream", Installer.SafeFile("My Stream!"));
            Assert.NotEqual(Installer.SafeFile("Zé"), Installer.SafeFile("Zè"));
        }

        [Fact]
        public void Stream_plan_takes_the_stricter_of_bandwidth_and_hardware()
        {
            // 5 Mbps -> 3500 kbps (720p60); 8 GB of VRAM alone would allow 936p.
            var p = Tune.Decide(new PcInfo { Vendor = "nvidia", VramMb = 8192, RamMb = 32768, UploadMbps = 5 }, 1920, 1080);
            // 1280 follows from 720 lines at the 1920x1080 aspect: 720 × 1920 / 1080 = 1280.
            Assert.Equal("nvenc", p.Encoder); Assert.Equal(3500, p.Kbps); Assert.Equal(720, p.OutH); Assert.Equal(1280, p.OutW); Assert.Equal(60, p.Fps);
            // A fast line on a strong card with little RAM is held back to 720p.
            p = Tune.Decide(new PcInfo { Vendor = "nvidia", VramMb = 12288, RamMb = 8192, UploadMbps = 50 }, 1920, 1080);
            Assert.Equal(6000, p.Kbps); Assert.Equal(720, p.OutH);
            // A failed speed test gives the middle bitrate; CPU encoding on few cores gives 720p30.
            p = Tune.Decide(new PcInfo { Vendor = "", Cores = 4 }, 1920, 1080);
            // An empty vendor means CPU encoding with x264, and an UploadMbps of 0 counts as the
            // failed test.
            Assert.Equal("x264", p.Encoder); Assert.Equal(4500, p.Kbps); Assert.Equal(30, p.Fps);
        }

        [Fact]
        public void Assets_come_from_the_platform_folder_in_a_fixed_order()
        {
            string root = Kit.Temp("assets");
            // Kick Kit is a different folder from Kick, so x.png there is not one of Kick's
            // assets.
            Kit.Png(Path.Combine(root, "Kick Kit", "x.png"));
            Kit.Png(Path.Combine(root, "Kick", "02 Offline Banner.png"));
            Kit.Png(Path.Combine(root, "Kick", "01 Banner.png"));
            Kit.Png(Path.Combine(root, "Kick", "03 Profile Picture.png"));
            Kit.Png(Path.Combine(root, "Kick", "Panels", "02 Panel - Discord.png"));
            Kit.Png(Path.Combine(root, "Kick", "Panels", "01 Panel - About Me.png"));
            var c = new Cfg(); c.V["link_discord"] = "https://discord.gg/x";
            var a = Assets.Find(root, "Kick", c);
            // The order is avatar, banner, offline, then panels by their number prefix, not by the
            // order the files were made.
            Assert.Equal(new[] { "avatar", "banner", "offline", "panel", "panel" }, a.Select(x => x.Kind));
            Assert.EndsWith("01 Banner.png", a[1].File);
            Assert.EndsWith("02 Offline Banner.png", a[2].File);
            // A panel's name is what follows 'Panel - ', and link_discord attaches to the panel
            // named Discord.
            Assert.Equal(new[] { "About Me", "Discord" }, a.Skip(3).Select(x => x.Name));
            Assert.Equal("https://discord.gg/x", a[4].Link);
            // Without its own folder a platform still finds the profile picture anywhere in the package.
            Assert.Equal(new[] { "avatar" }, Assets.Find(root, "Twitch", c).Select(x => x.Kind));
        }

        [Fact]
        public void Donation_clips_are_sorted_by_their_amount()
        {
            string root = Kit.Temp("don");
            var pkg = new Package { Root = root, ObsDir = root };
            string set = Path.Combine(root, "Donations by Amount");
            Directory.CreateDirectory(set);
            Directory.CreateDirectory(Path.Combine(root, "Donations by Amount - Extra"));
            foreach (var n in new[] { "Donation $10 - Big.webm", "Donation $2.50 - Small.webm", "No amount.webm", "Donation $5.png" })
                File.WriteAllBytes(Path.Combine(set, n), new byte[8]);
            // The plain set comes before the one ending in - Extra.
            Assert.Equal(set, Donations.Sets(pkg)[0]);
            var files = Donations.Files(set);
            // Files with no amount and the .png are left out; 2.50 sorts before 10 by value,
            // though $10 comes first by name.
            Assert.Equal(new[] { 2.5, 10 }, files.Select(x => x.Amount));
            // The label is the part after ' - ' without the extension.
            Assert.Equal("Small", files[0].Label);
            Assert.NotEqual(Donations.UploadName(files[0].File), Donations.UploadName(files[1].File));
        }
    }
}
