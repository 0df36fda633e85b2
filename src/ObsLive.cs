/*
 * Closes any running copies of the streaming app whose executable path matches, clears leftover
 * crash markers, then relaunches the app and rebuilds its canvas size, scenes and items from a
 * Builder over the ObsWs websocket link. Play is the entry point: it launches the app, waits for
 * the link, matches the canvas, and builds with a cut transition so each scene switch takes effect
 * at once. At the end it restores the requested transition and first scene. A failing item is
 * logged and its name goes into the returned skip list, while a UserError or a broken link aborts
 * the whole build. ClearCrashFlag does nothing while any instance runs, so closing has to happen
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObtaRio
{
    internal static class ObsLive
    {
        /// <summary>
        /// Uses the invariant culture so a value like "1.5" reads the same on every machine locale.
        /// </summary>
        static double D(object o) { return Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }

        public static void CloseObs(string exe, Action<string> log)
        {
            // If reading a process's module path throws, the process is counted as a match, so it
            // is closed rather than left running.
            Func<Process, bool> ours = p =>
            {
                try { return String.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase); }
                catch { return true; }
            };
            foreach (Process p in ObsEnv.Running().Where(ours))
            {
                try
                {
                    p.CloseMainWindow();
                    // Each process gets 15 s to exit after the close request, then is killed and
                    // given up to 5 s more.
                    if (!p.WaitForExit(15000)) { log("OBS did not close → kill"); p.Kill(); p.WaitForExit(5000); }
                }
                catch (Exception ex) { log("close OBS: " + ex.Message); }
            }
            // The short pause lets exited processes drop out of the list before the final check;
            // any match still present aborts with a UserError.
            Thread.Sleep(800);
            if (ObsEnv.Running().Where(ours).Any())
                throw new UserError("ما قدرت أسكّر OBS. سكّره بنفسك (حتى من أيقونته جنب الساعة) وشغّل البرنامج مرة ثانية.");
        }

        public static void ClearCrashFlag(ObsEnv env, Action<string> log)
        {
            try
            {
                var dir = Path.Combine(env.Root, ".sentinel");
                // The run_* files under .sentinel in env.Root are removed only when no instance is
                // running at all; any error is just logged.
                if (!Directory.Exists(dir) || ObsEnv.Running().Length > 0) return;
                foreach (var f in Directory.GetFiles(dir, "run_*")) { File.Delete(f); log("cleared crash flag " + Path.GetFileName(f)); }
            }
            catch (Exception ex) { log("crash flag: " + ex.Message); }
        }

        /// <summary>
        /// The base resolution is set to w×h only when it differs. The output resolution is kept if
        /// it has the new aspect ratio and is not wider, otherwise it is forced to w×h. Example:
        /// base 1280x720, output 1280x720, target 1920x1080 gives 1280*1080 = 720*1920, and 1280 ≤
        /// 1920, so the output stays 1280x720.
        /// </summary>
        static void MatchCanvas(ObsWs ws, int w, int h, Action<string> log)
        {
            try
            {
                var vs = ws.Call("GetVideoSettings", null);
                int bw = Convert.ToInt32(vs["baseWidth"]), bh = Convert.ToInt32(vs["baseHeight"]);
                if (bw == w && bh == h) return;
                var req = Builder.O("baseWidth", w, "baseHeight", h);
                int ow = Convert.ToInt32(vs["outputWidth"]), oh = Convert.ToInt32(vs["outputHeight"]);
                // Cross-multiplying compares aspect ratios without floating-point division.
                if (ow * h != oh * w || ow > w) { req["outputWidth"] = w; req["outputHeight"] = h; }
                ws.Call("SetVideoSettings", req);
                log("canvas " + bw + "x" + bh + " → " + w + "x" + h);
            }
            catch (Exception ex) { log("canvas check: " + ex.Message); }
        }

        public static List<string> Play(ObsEnv env, int port, string password, Builder B,
            string firstScene, string transition, Action<int, string> report, Func<bool> cancel, Action<string> log)
        {
            var skipped = new List<string>();
            report(62, "أفتح OBS...");
            ClearCrashFlag(env, log);
            Process.Start(new ProcessStartInfo(env.Exe, "--disable-shutdown-check") { WorkingDirectory = Path.GetDirectoryName(env.Exe), UseShellExecute = true });
            using (var ws = new ObsWs())
            {
                Thread.Sleep(1000);
                report(63, "أنتظر OBS يفتح ويجهز الاتصال...");
                // Waits up to 60 s for the link; failure throws ObsLinkFailed instead of a
                // UserError.
                bool up = ws.TryConnect(port, password, 60000);
                if (!up) throw new ObsLinkFailed("no websocket answer on port " + port);
                Thread.Sleep(1500);
                MatchCanvas(ws, env.W, env.H, log);
                // A cut transition makes each SetCurrentProgramScene during the build switch
                // immediately; a failure here is ignored.
                try { ws.Call("SetCurrentSceneTransition", Builder.O("transitionName", "Cut")); } catch { }

                // Inputs are keyed by name, so a duplicate name makes ToDictionary throw. made
                // records inputs already created so later scenes only reference them.
                var inputs = B.Inputs.Cast<Dictionary<string, object>>().ToDictionary(x => (string)x["name"]);
                var made = new HashSet<string>();
                // Progress runs from 65 to 95 over all items in integer steps: 10 done of 40 gives
                // 65 + 300/40 = 72. Math.Max avoids dividing by zero when there are no items.
                int total = B.Scenes.Sum(s => s.Items.Count), done = 0;
                for (int si = 0; si < B.Scenes.Count; si++)
                {
                    // Cancel is checked only between scenes, so a request waits for the current
                    // scene to finish.
                    if (cancel != null && cancel()) throw new InstallCancelled();
                    var scene = B.Scenes[si];
                    string sceneName = (string)scene.D["name"];
                    // A failing CreateScene is ignored and the items are still added under that
                    // scene name.
                    try { ws.Call("CreateScene", Builder.O("sceneName", sceneName)); } catch { }
                    try { ws.Call("SetCurrentProgramScene", Builder.O("sceneName", sceneName)); } catch { }
                    report(65 + 30 * done / Math.Max(1, total), "أبني مشهد: " + sceneName);
                    Thread.Sleep(500);
                    foreach (Dictionary<string, object> it in scene.Items)
                    {
                        string iname = (string)it["name"];
                        // A UserError passes straight through. Any other error becomes a skip
                        // unless the link is broken, in which case the build stops. Skipped names
                        // are recorded once, and done still counts them.
                        try { PlayItem(ws, inputs, made, sceneName, it); }
                        catch (UserError) { throw; }
                        catch (Exception ex)
                        {
                            if (ws.Broken) throw new UserError("انقطع الاتصال بـ OBS وسط التركيب. شغّل البرنامج مرة ثانية.");
                            log("skip " + iname + " in " + sceneName + ": " + ex.Message);
                            if (!skipped.Contains(iname)) skipped.Add(iname);
                        }
                        done++;
                        report(65 + 30 * done / Math.Max(1, total), "أضيف: " + iname + "  ←  " + sceneName);
                        Thread.Sleep(450);
                    }
                    Thread.Sleep(400);
                }
                // Restores the caller's transition, then shows firstScene; both failures are
                // ignored.
                try { ws.Call("SetCurrentSceneTransition", Builder.O("transitionName", transition)); } catch { }
                Thread.Sleep(400);
                try { ws.Call("SetCurrentProgramScene", Builder.O("sceneName", firstScene)); } catch { }
            }
            return skipped;
        }

        /// <summary>
        /// Indexed by the item's bounds_type after clamping to 0..3, so 7 maps to the last entry
        /// and -1 to the first.
        /// </summary>
        static readonly string[] BOUNDS = new string[] { "OBS_BOUNDS_NONE", "OBS_BOUNDS_STRETCH", "OBS_BOUNDS_SCALE_INNER", "OBS_BOUNDS_SCALE_OUTER" };

        /// <summary>
        /// There are three cases. A name that is not among the Builder inputs is added as a scene
        /// item of an existing source. An input's first use creates it in this scene, records it in
        /// made and applies its mute flag. Later uses only add a scene item. Every path yields the
        /// sceneItemId the transform needs.
        /// </summary>
        static void PlayItem(ObsWs ws, Dictionary<string, Dictionary<string, object>> inputs, HashSet<string> made,
                             string scene, Dictionary<string, object> it)
        {
            string name = (string)it["name"];
            int id;
            if (!inputs.ContainsKey(name))
            {
                id = Convert.ToInt32(ws.Call("CreateSceneItem", Builder.O("sceneName", scene, "sourceName", name, "sceneItemEnabled", true))["sceneItemId"]);
            }
            else if (!made.Contains(name))
            {
                var s = inputs[name];
                var r = ws.Call("CreateInput", Builder.O("sceneName", scene, "inputName", name,
                    "inputKind", s["id"], "inputSettings", s["settings"], "sceneItemEnabled", true));
                id = Convert.ToInt32(r["sceneItemId"]);
                made.Add(name);
                if (true.Equals(s["muted"])) { try { ws.Call("SetInputMute", Builder.O("inputName", name, "inputMuted", true)); } catch { } }
            }
            else
            {
                id = Convert.ToInt32(ws.Call("CreateSceneItem", Builder.O("sceneName", scene, "sourceName", name, "sceneItemEnabled", true))["sceneItemId"]);
            }
            var pos = (Dictionary<string, object>)it["pos"];
            var b = (Dictionary<string, object>)it["bounds"];
            int bt = Convert.ToInt32(it["bounds_type"]);
            var xf = Builder.O(
                "positionX", D(pos["x"]), "positionY", D(pos["y"]), "alignment", 5,
                "boundsType", BOUNDS[Math.Max(0, Math.Min(3, bt))], "boundsAlignment", 0,
                "boundsWidth", Math.Max(1, D(b["x"])), "boundsHeight", Math.Max(1, D(b["y"])));
            if (true.Equals(it["bounds_crop"])) xf["cropToBounds"] = true;

            // If the transform is rejected, it is retried once without cropToBounds; a second
            // failure reaches Play and becomes a skip.
            try { ws.Call("SetSceneItemTransform", Builder.O("sceneName", scene, "sceneItemId", id, "sceneItemTransform", xf)); }
            catch { xf.Remove("cropToBounds"); ws.Call("SetSceneItemTransform", Builder.O("sceneName", scene, "sceneItemId", id, "sceneItemTransform", xf)); }

            // A failure to lock the item is ignored.
            if (true.Equals(it["locked"])) { try { ws.Call("SetSceneItemLocked", Builder.O("sceneName", scene, "sceneItemId", id, "sceneItemLocked", true)); } catch { } }
        }
    }
}
