/*
 * Builds scene collection data as nested dictionaries and lists. Input registers sources, and
 * NewScene creates scenes that are stored in the same shape as sources. Add, Full and Rect place
 * items, scaling their position and bounds from a design canvas to the real screen. AllSources
 * returns every input followed by every scene. Options carries the chosen setup settings, and
 * InstallCancelled carries the message shown when setup is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ObtaRio {
    internal class Builder {
        private double SX, SY;  // تحجيم المواقع لأبعاد الشاشة
        private int prevVer;
        public Builder(int w, int h, int prevVer) : this(w, h, prevVer, 1920, 1080) {}
        public List<object> Inputs = new List<object>(); // المصادر الجاهزة قبل المشاهد
        public List<Scene> Scenes = new List<Scene>();
        int DW = 1920, DH = 1080;
        public Builder(int w, int h, int prevVer, int dw, int dh) {
            DW = dw; DH = dh;
            // Scale factors are screen size over design size, so a 1280x720 screen with a
            // 1920x1080 design gives SX = SY = 0.667, and a design x of 960 becomes 640.
            SX = (double)w / dw; SY = (double)h / dh;
            this.prevVer = prevVer;
        }
        public static Dictionary<string, object> O(params object[] kv) {
            var d = new Dictionary<string, object>();
            // Pairs are read as key then value, and a trailing unpaired item is ignored. A
            // repeated key keeps its last value, and a non-string key throws on the cast.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
        /// <summary>
        /// Every source and scene gets a fresh random uuid, which Add later copies into items as
        /// source_uuid.
        /// </summary>
        Dictionary<string, object> Make(string name, string id, Dictionary<string, object> settings, int mixers) {
            return O("prev_ver", prevVer, "name", name, "uuid", Guid.NewGuid().ToString(), "id", id,
                "versioned_id", id, "settings", settings, "mixers", mixers, "sync", 0, "flags", 0,
                "volume", 1.0, "balance", 0.5, "enabled", true, "muted", false,
                "push-to-mute", false, "push-to-mute-delay", 0, "push-to-talk", false, "push-to-talk-delay", 0,
                "hotkeys", O(), "deinterlace_mode", 0, "deinterlace_field_order", 0,
                "monitoring_type", 0, "private_settings", O());
        }
        public Dictionary<string, object> Input(string name, string id, Dictionary<string, object> settings, bool audio) {
            // An audio source gets mixers 255 and any other source gets 0.
            var s = Make(name, id, settings, audio ? 255 : 0);
            Inputs.Add(s);
            return s;
        }
        public Scene NewScene(string name) {
            var sc = new Scene();
            // The settings hold the same list object as sc.Items, so items added later appear in
            // the scene data without copying.
            sc.D = Make(name, "scene", O("id_counter", 0, "custom_size", false, "items", sc.Items), 0);
            sc.D["canvas_uuid"] = "6c69626f-6273-4c00-9d88-c5136d61696e";
            Scenes.Add(sc);
            return sc;
        }
        public void Add(Scene sc, Dictionary<string, object> src, double x, double y, double w, double h, int bounds, bool crop, bool locked) {
            sc.Counter++;
            sc.Items.Add(O("name", src["name"], "source_uuid", src["uuid"], "visible", true, "locked", locked, "rot", 0.0,
                "align", 5, "bounds_type", bounds, "bounds_align", 0, "bounds_crop", crop,
                "crop_left", 0, "crop_top", 0, "crop_right", 0, "crop_bottom", 0, "id", sc.Counter, "group_item_backup", false,
                "pos", O("x", x * SX, "y", y * SY), "scale", O("x", 1.0, "y", 1.0), "bounds", O("x", w * SX, "y", h * SY),
                "scale_filter", "disable", "blend_method", "default", "blend_type", "normal",
                "show_transition", O("duration", 300), "hide_transition", O("duration", 300), "private_settings", O()));
            ((Dictionary<string, object>)sc.D["settings"])["id_counter"] = sc.Counter;
        }
        /// <summary>
        /// Covers the whole design canvas, so the item always fills the screen after scaling.
        /// </summary>
        public void Full(Scene sc, Dictionary<string, object> src, bool locked = false) { Add(sc, src, 0, 0, DW, DH, 2, false, locked); }
        /// <summary>
        /// A null rectangle adds nothing. Otherwise r holds x, y, width and height in design units.
        /// Fill selects bounds type 3 with cropping, and no fill selects type 2.
        /// </summary>
        public void Rect(Scene sc, Dictionary<string, object> src, int[] r, bool fill) {
            if (r == null) return;
            Add(sc, src, r[0], r[1], r[2], r[3], fill ? 3 : 2, fill, false);
        }
        public List<object> AllSources() {
            // Inputs come before scenes, each in the order they were created.
            var a = new List<object>(Inputs);
            foreach (var sc in Scenes) a.Add(sc.D);
            return a;
        }
    }

    internal class Options {
        public Cam Cam;
        public bool TikTok, Live;
        public string Alerts = "", Chat = "", Hotkeys = "ctrl+alt", Quality = "auto", QualityNote;
        public Func<bool> Cancel;
        public InstallLog Log;
    }

    internal class InstallCancelled : UserError {
        /// <summary>
        /// The fixed message tells the user that setup was cancelled and which button restores the
        /// earlier settings.
        /// </summary>
        public InstallCancelled() : base("انلغى التركيب. لو تبي ترجع إعدادات OBS مثل ما كانت اضغط «استرجاع الإعدادات القديمة».") {}
    }
}
