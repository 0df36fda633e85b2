// The jobs that talk to a running OBS (the stand-in in stubs/obs): the live install, its offline
// fallback, and resetting the donation alerts.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ObtaRio.Tests
{
    /// <summary>
    /// End-to-end tests that run the packaged program against the obs64 stub in a per-test HOME;
    /// each finally stops every stub under that HOME.
    /// </summary>
    public class ObsTests
    {
        static string InstallLog(string log)
        {
            // Follows a pointer line: the last line starting with 'install log: ' holds a path
            // after its 13-character prefix, backslashes become slashes so the path opens here,
            // and the file it names is read.
            return File.ReadAllText(File.ReadAllLines(log).Last(l => l.StartsWith("install log: ")).Substring(13).Replace('\\', '/'));
        }

        // Every scene holds items, each of a source the collection has.
        static void AllScenesBuilt(Dictionary<string, object> col)
        {
            var names = new HashSet<string>(ObsKit.Sources(col).Select(s => (string)s["name"]));
            // Scenes are the sources whose id is scene; at least six must exist, and every item in
            // each must name a source of the collection.
            var scenes = ObsKit.Sources(col).Where(s => (string)s["id"] == "scene").ToList();
            Assert.True(scenes.Count >= 6, "scenes: " + scenes.Count);
            foreach (var sc in scenes)
            {
                Assert.NotEmpty(ObsKit.Items(sc));
                foreach (var it in ObsKit.Items(sc)) Assert.Contains((string)it["name"], names);
            }
            var game = ObsKit.Items(scenes.First(s => (string)s["name"] == "🎮 Gameplay"));
            var alerts = game.Single(i => (string)i["name"] == "Alerts");
            Assert.Equal(true, alerts["locked"]);
            Assert.Equal(2, alerts["bounds_type"]);
            // Bounds x is compared through decimal since the serializer may return the number as
            // int or decimal.
            Assert.Equal(1920m, System.Convert.ToDecimal(((Dictionary<string, object>)alerts["bounds"])["x"]));
        }

        [Fact]
        public void LiveInstallBuildsEverySceneInRunningObs()
        {
            string home = Kit.Temp("obs-live"), pkg = Kit.Package("obs-live"), log = Path.Combine(home, "auto.log");
            // Only the websocket settings are written and Start is not called, so the single obs64
            // found afterwards was launched by the program itself.
            ObsKit.Config(home);
            try
            {
                Assert.Equal(0, Kit.Run(pkg, home, new[] { "--auto", "--live", "--quality=keep", "--cam=none", "--log=" + log }, ObsKit.Env()));
                string install = InstallLog(log);
                Assert.Contains("DONE", install);
                Assert.DoesNotContain("skip", install);
                Assert.Single(ObsKit.Pids(home));
                AllScenesBuilt(ObsKit.Collection(home));
                // Single requires exactly one log, so OBS was started once, and CreateInput in it
                // shows the inputs were made over the websocket.
                Assert.Contains("CreateInput", File.ReadAllText(ObsKit.Logs(home).Single()));
            }
            finally { ObsKit.Stop(home); }
        }

        [Fact]
        public void LiveInstallFallsBackWhenWebsocketIsSilent()
        {
            string home = Kit.Temp("obs-fall"), pkg = Kit.Package("obs-fall"), log = Path.Combine(home, "auto.log");
            ObsKit.Config(home);
            try
            {
                // STUB_OBS_NO_WS=1 reaches the stub through the program's environment and keeps
                // its websocket silent; the run must still exit 0 and name the offline fallback.
                Assert.Equal(0, Kit.Run(pkg, home, new[] { "--auto", "--live", "--quality=keep", "--cam=none", "--log=" + log }, ObsKit.Env("STUB_OBS_NO_WS", "1")));
                string install = InstallLog(log);
                Assert.Contains("offline fallback", install);
                AllScenesBuilt(ObsKit.Collection(home));
                // the first OBS was closed and a second one started
                Assert.True(ObsKit.Until(() => ObsKit.Logs(home).Length == 2 && ObsKit.Pids(home).Length == 1));
            }
            finally { ObsKit.Stop(home); }
        }

        [Fact]
        public void ResetDonClearsLinksAndAlertSources()
        {
            string home = Kit.Temp("obs-reset"), pkg = Kit.Package("obs-reset"), root = ObsKit.Root(home), outf = Path.Combine(home, "out.txt");
            // A hand-written collection T: two browser sources holding the links from the store,
            // and scene S holding an item of each; user.ini points at T.
            Directory.CreateDirectory(Path.Combine(root, "basic", "scenes"));
            Directory.CreateDirectory(Path.Combine(home, ".config", "ObtaRio"));
            File.WriteAllText(Path.Combine(root, "user.ini"), "[Basic]\nSceneCollection=T\nSceneCollectionFile=T\n");
            File.WriteAllText(Path.Combine(root, "basic", "scenes", "T.json"), "{\"name\":\"T\",\"sources\":["
                + "{\"name\":\"Alerts\",\"id\":\"browser_source\",\"uuid\":\"a\",\"settings\":{\"url\":\"https://se/tw\",\"width\":1920}},"
                + "{\"name\":\"Alerts - Kick\",\"id\":\"browser_source\",\"uuid\":\"k\",\"settings\":{\"url\":\"https://se/kick\"}},"
                + "{\"name\":\"S\",\"id\":\"scene\",\"uuid\":\"s\",\"settings\":{\"id_counter\":2,\"items\":[{\"name\":\"Alerts\",\"id\":1},{\"name\":\"Alerts - Kick\",\"id\":2}]}}],"
                + "\"scene_order\":[{\"name\":\"S\"}]}");
            string store = Path.Combine(home, ".config", "ObtaRio", "Stream.json");
            File.WriteAllText(store, "{\"se|twitch\":\"https://se/tw\",\"se|kick\":\"https://se/kick\"}");
            ObsKit.Config(home);
            // OBS is started beforehand because the reset talks to a running instance; the second
            // run after Stop covers the case with none.
            ObsKit.Start(home);
            try
            {
                Assert.Equal(0, Kit.Run(pkg, home, new[] { "--reset-don", outf }, ObsKit.Env()));
                string said = File.ReadAllText(outf);
                Assert.Contains("Alerts - Kick removed", said);
                Assert.Contains("Alerts url emptied", said);
                // The keys stay in the store with empty values.
                Assert.Equal("{\"se|twitch\":\"\",\"se|kick\":\"\"}", File.ReadAllText(store));
                var col = ObsKit.Collection(home);
                // Alerts - Kick is gone from the sources and from the items of S, while Alerts
                // stays with its url emptied.
                Assert.Equal(new[] { "Alerts", "S" }, ObsKit.Sources(col).Select(s => (string)s["name"]));
                Assert.Equal("", ((Dictionary<string, object>)ObsKit.Sources(col).First()["settings"])["url"]);
                Assert.Equal(new[] { "Alerts" }, ObsKit.Items(ObsKit.Sources(col).Last()).Select(i => (string)i["name"]));
            }
            finally { ObsKit.Stop(home); }
            // With no OBS under this HOME the reset still exits 0 and reports it in the output
            // file.
            Assert.Equal(0, Kit.Run(pkg, home, new[] { "--reset-don", outf }, ObsKit.Env()));
            Assert.Contains("OBS not reachable", File.ReadAllText(outf));
        }
    }
}
