// Studio mode in-process under the X display: the launcher's list, its ZIP and folder imports, the
// main window opened over it, the messages, and the crash report.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObtaRio.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets its
    /// own HOME with fresh config and data folders.
    /// </summary>
    public class StudioTests : IDisposable
    {
        /// <summary>
        /// Program.Root is saved to be put back in Dispose, since opening a package changes it.
        /// </summary>
        readonly string home = Kit.Temp("studio-home"), root = Program.Root;

        public StudioTests()
        {
            // Store and the program's data and logs folders follow these under Mono.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // Static state is reset so the next test does not start on the last test's package.
            Program.Root = root; Program.LogoFile = null;
        }

        /// <summary>A seller's package as it comes: loose names, a wrapper folder, a sample folder.</summary>
        static string Seller(string name)
        {
            // d is the outer folder and c a wrapper of the same name inside it, holding three
            // loose pictures and a Preview folder with a duplicate.
            string d = Path.Combine(Kit.Temp("seller"), name), c = Path.Combine(d, name);
            foreach (string f in new[] { "Starting Soon.png", "Just Chatting.png", "Gameplay.png", "Preview/Starting Soon.png" })
                Kit.Png(Path.Combine(c, f));
            return d;
        }

        /// <summary>
        /// Runs start on an STA thread with its message loop. The first other window that opens (a
        /// message box, the main window) is described and closed, then the launcher closes too.
        /// </summary>
        static string Ui(Action start)
        {
            string seen = null; Exception err = null;
            var t = new Thread(() =>
            {
                try
                {
                    // This timer runs on the thread's message loop, so it only ticks while start
                    // is inside Application.Run.
                    var tm = new System.Windows.Forms.Timer { Interval = 150 };
                    tm.Tick += delegate
                    {
                        // One window per tick: the first non-launcher form is described and
                        // closed, then the tick returns.
                        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is Launcher)).ToList())
                        {
                            var text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                            // A form with a private msgbox_text field is described as a box with
                            // its text, the main window by the package root it opened, anything
                            // else by its type name.
                            seen = text != null ? "box: " + text.GetValue(f) : f is MainForm ? "main: " + Program.Root : f.GetType().Name;
                            f.Close();
                            return;
                        }
                        // Once something was seen and no other window is left, every form, the
                        // launcher too, is closed, which ends Application.Run.
                        if (seen != null) { tm.Stop(); foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); }
                    };
                    tm.Start();
                    start();
                }
                catch (Exception e) { err = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // If no window ever opens, nothing closes the launcher and the join fails after 60 s.
            Assert.True(t.Join(60000), "window loop timed out");
            Assert.Null(err);
            return seen;
        }

        /// <summary>The launcher, with act run on it once it shows.</summary>
        static string OnLauncher(Action<Launcher> act)
        {
            // act runs from Shown, once the launcher is on screen and its loop is running, so any
            // window it opens is caught by the timer.
            return Ui(() => { var l = new Launcher(new Cfg()); l.Shown += delegate { act(l); }; Application.Run(l); });
        }

        static void Call(Launcher l, string method, string arg)
        {
            // Invokes a private one-string method by name; a wrong name makes GetMethod return
            // null and the call throw.
            typeof(Launcher).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(l, new object[] { arg });
        }

        static string[] Rows(Launcher l)
        {
            var list = (ListBox)typeof(Launcher).GetField("list", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(l);
            return list.Items.Cast<string>().ToArray();
        }

        [Fact]
        public void LauncherListsRememberedPackagesNewestFirstAndOpensTheFirst()
        {
            string a = Kit.Temp("pa"), b = Kit.Temp("pb"), gone = Kit.Temp("gone");
            File.WriteAllText(Path.Combine(a, "install.cfg"), "name=Alpha\nobs=.");
            File.WriteAllText(Path.Combine(b, "install.cfg"), "name=Beta\nobs=.");
            // Remembering b, gone, a, b gives newest first b, a, gone, with the repeated b kept
            // once; gone is then deleted, so the list drops it.
            Studio.Remember(b); Studio.Remember(gone); Studio.Remember(a); Studio.Remember(b);
            Directory.Delete(gone);
            string[] rows = null;
            string seen = OnLauncher(l => { rows = Rows(l); l.OpenFirst(); });
            Assert.Equal(new[] { b, a }, rows);
            Assert.Equal("main: " + b, seen);
            // OpenFirst made b the program root, so the config read there is Beta's.
            Assert.Equal("Beta", Cfg.LoadFile(Path.Combine(Program.Root, "install.cfg")).Name);
        }

        [Fact]
        public void StudioProgramWithAShotSwitchPicturesTheFirstPackagesMainWindow()
        {
            string a = Kit.Package("pa"), png = Path.Combine(home, "shot.png");
            File.WriteAllText(Path.Combine(a, "install.cfg"), "name=Alpha");
            Studio.Remember(a);
            // The launcher stays open after the main window has pictured itself and closed.
            Assert.Throws<TimeoutException>(() => Kit.RunExe(Path.Combine(Kit.Repo, "studio", "bin", "Debug", "net48", "ObtaRioStudio.exe"),
                home, new[] { "--plat=Kick", "--shot=" + png }, new Dictionary<string, string> { { "XDG_CONFIG_HOME", Path.Combine(home, "config") } }, 10000));
            // RunExe's 10000 ms limit is expected to run out; by then the picture must exist and
            // not be empty. XDG_CONFIG_HOME is passed so the exe reads the list Remember wrote
            // here.
            Assert.True(new FileInfo(png).Length > 0);
        }

        [Fact]
        public void AddingAFolderArrangesACopyRemembersAndOpensIt()
        {
            string src = Seller("Nova Stream");
            // The folder is arranged in place: install.cfg is written into src, and the name comes
            // from the folder.
            string seen = OnLauncher(l => Call(l, "AddFolderPath", src));
            Assert.Equal("main: " + src, seen);
            Assert.Equal(src, Studio.Recent()[0]);
            var cfg = Cfg.LoadFile(Path.Combine(src, "install.cfg"));
            Assert.Equal("Nova Stream", cfg.Name);
            Assert.Equal(new[] { "01", "03", "06" }, Package.Locate(cfg).Files.Keys.OrderBy(k => k));
            Assert.True(File.Exists(Path.Combine(src, "Nova Stream", "Starting Soon.png")), "a folder import copies");
            // Importing the arranged folder again returns the same path without making a second
            // arrangement.
            Assert.Equal(src, Studio.ImportFolder(src));
            Assert.False(Directory.Exists(Path.Combine(src, "Nova Stream", "0 Stream (OBS) 2")), "a package is used as it is");
        }

        [Fact]
        public void AddingAZipExtractsItsOwnCopyRemembersAndOpensIt()
        {
            string src = Seller("Nova Stream"), zip = Path.Combine(Kit.Temp("zip"), "Nova Stream Package.zip");
            ZipFile.CreateFromDirectory(src, zip);
            string seen = OnLauncher(l => Call(l, "AddZipFile", zip));
            // The extracted copy lives under XDG_DATA_HOME in Packages, named after the zip
            // without its extension.
            string dir = Path.Combine(home, "data", "ObtaRio", "Packages", "Nova Stream Package");
            Assert.Equal("main: " + dir, seen);
            Assert.Equal(dir, Studio.Recent()[0]);
            var cfg = Cfg.LoadFile(Path.Combine(dir, "install.cfg"));
            Assert.Equal("Nova Stream Package", cfg.Name);
            Assert.True(Package.Locate(cfg).Ok);
            // In the extracted copy the wrapper's pictures end up moved out, unlike in a folder
            // import.
            Assert.False(File.Exists(Path.Combine(dir, "Nova Stream", "Starting Soon.png")), "the own copy is moved");
        }

        [Fact]
        public void ImportsThatFailGiveTheirMessages()
        {
            string odd = Kit.Temp("odd"), zip = Path.Combine(odd, "broken.zip");
            Kit.Png(Path.Combine(odd, "holiday.png"));
            // A seven-byte file that the zip import must reject.
            File.WriteAllBytes(zip, new byte[] { 0x50, 0x4b, 3, 4, 1, 2, 3 });
            Assert.Contains("ما عرفت هالمجلد كباكج", OnLauncher(l => Call(l, "AddFolderPath", odd)));
            Assert.Contains("ناقص أو خربان", OnLauncher(l => Call(l, "AddZipFile", zip)));
            // Neither failure remembers anything, writes install.cfg or leaves an extraction
            // folder behind.
            Assert.Empty(Studio.Recent());
            Assert.False(File.Exists(Path.Combine(odd, "install.cfg")));
            Assert.False(Directory.Exists(Path.Combine(home, "data", "ObtaRio", "Packages", "broken")));

            // A package on a disk that fills up while it is arranged: the disk's message, and no
            // half-made arrangement left in it.
            string disk = Kit.Temp("disk"), full = Path.Combine(disk, "Full");
            // Mounting tmpfs needs the rights to mount; without them the test fails here.
            Assert.Equal(0, Sh("mount -t tmpfs -o size=128k tmpfs '" + disk + "'"));
            try
            {
                var rnd = new Random(1);
                // Random(1) gives the same bytes on each run; 2 × 40000 bytes fill most of 128 KiB
                // (131072 bytes), so a second copy of them cannot fit on the disk.
                foreach (var f in new[] { "Starting Soon.mp4", "Just Chatting.mp4" })
                { var b = new byte[40000]; rnd.NextBytes(b); Directory.CreateDirectory(full); File.WriteAllBytes(Path.Combine(full, f), b); }
                Kit.Png(Path.Combine(full, "Gameplay.png"));
                string seen = OnLauncher(l => Call(l, "AddFolderPath", full));
                Assert.DoesNotContain("ما عرفت هالمجلد كباكج", seen);
                // Exactly the three original entries remain, so whatever the failed arrangement
                // wrote was removed.
                Assert.Equal(3, Directory.GetFileSystemEntries(full).Length);
            }
            finally { Sh("umount '" + disk + "'"); }

            // A package whose settings are bad is imported but does not open: the open message.
            string bad = Kit.Temp("bad"), badZip = Path.Combine(Kit.Temp("zip"), "Bad.zip");
            File.WriteAllText(Path.Combine(bad, "install.cfg"), "name=Bad\naccent=not a colour");
            ZipFile.CreateFromDirectory(bad, badZip);
            // The bad accent lets the import finish, but the package then fails to open, which
            // gives the open message.
            Assert.Contains("ما قدرت أفتح الباكج", OnLauncher(l => Call(l, "AddZipFile", badZip)));
        }

        static int Sh(string cmd)
        {
            // cmd goes inside double quotes after -c, so the paths in it are single-quoted and cmd
            // must not hold a double quote.
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sh", "-c \"" + cmd + "\"") { UseShellExecute = false }))
            { p.WaitForExit(); return p.ExitCode; }
        }

        [Fact]
        public void AnExceptionInAWindowEndsInTheCrashMessageWithItsFile()
        {
            bool thrown = false;
            string seen = Ui(() =>
            {
                var tm = new System.Windows.Forms.Timer { Interval = 300 };
                tm.Tick += delegate
                {
                    tm.Stop();
                    var p = new Panel { Bounds = new System.Drawing.Rectangle(0, 0, 50, 50) };
                    // thrown makes only the first paint throw, so the crash happens once.
                    p.Paint += delegate { if (!thrown) { thrown = true; throw new InvalidOperationException("boom in a window"); } };
                    // The panel goes on the first open form 300 ms after the timer starts, and
                    // painting it raises the exception while Studio.Run is running.
                    Application.OpenForms[0].Controls.Add(p);
                    p.BringToFront();
                };
                tm.Start();
                Studio.Run(new Cfg(), new string[0]);
            });
            // Exactly one crash-*.txt must be written under the data logs folder, and the window
            // Ui described must name that file.
            string log = Directory.GetFiles(Path.Combine(home, "data", "ObtaRio", "logs"), "crash-*.txt").Single();
            Assert.Contains("boom in a window", File.ReadAllText(log));
            Assert.Contains(log, seen);
        }
    }
}
