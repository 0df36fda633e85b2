/*
 * Scans a kit folder for one platform and turns its image files, and for one platform also its
 * videos, into Asset records. Find gets the platform's subfolder from PlatformDir, lists files
 * through Imgs in leading-number order, and names them with Clean. Panels also get a suggested
 * link from DefaultLink, which reads link_ keys from the settings. When no subfolder matches, Find
 * falls back to files in the root whose names mention the platform, Offline or Panel. Nothing is
 * cached, so every call rereads the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObtaRio
{
    class Asset
    {
        public string Kind;        // avatar | banner | offline | panel | live | video
        public string File;        // absolute path
        public string Name;        // cleaned display name
        public string Title = "";
        public string Link = "";
        public System.Windows.Forms.Label Status;
        /// <summary>
        /// Thumb is the same-named still for a video, the file itself for an image, or null when
        /// that file is missing; only the separate early-return branch of Find sets it.
        /// </summary>
        public string Thumb;        // للفيديو: الصورة العادية

        /// <summary>
        /// Unknown kinds, including null, fall through to the panel label.
        /// </summary>
        public string KindLabel
        {
            get
            {
                switch (Kind)
                {
                    case "avatar": return "صورة البروفايل";
                    case "banner": return "البانر";
                    case "offline": return "صورة الأوفلاين";
                    case "live": return "شاشة لايف";
                    case "video": return "فيديو";
                    default: return "بانل";
                }
            }
        }
    }

    static class Assets
    {
        /// <summary>
        /// Reads the run of digits at the start of a name, so "03 Banner.png" gives 3. A name with
        /// no leading digits, or too many to fit an int, gives 999 and sorts after the numbered
        /// files.
        /// </summary>
        static int Num(string n)
        {
            int i = 0;
            while (i < n.Length && char.IsDigit(n[i])) i++;
            int v; return int.TryParse(n.Substring(0, i), out v) ? v : 999;
        }

        /// <summary>
        /// Strips the extension, every leading digit and space, then a case-sensitive "Panel - "
        /// prefix, so "02 Panel - About Me.png" becomes "About Me".
        /// </summary>
        public static string Clean(string file)
        {
            string n = Path.GetFileNameWithoutExtension(file);
            int i = 0; while (i < n.Length && (char.IsDigit(n[i]) || n[i] == ' ')) i++;
            n = n.Substring(i);
            if (n.StartsWith("Panel - ")) n = n.Substring(8);
            return n.Trim();
        }

        static string[] Imgs(string dir)
        {
            // A missing folder gives an empty array instead of throwing, so callers can probe a
            // Panels subfolder without checking first.
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir)
                .Where(f => { string ext = Path.GetExtension(f).ToLowerInvariant(); return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif"; })
                .OrderBy(f => Num(Path.GetFileName(f))).ToArray();
        }

        /// <summary>
        /// Returns the first file whose name contains word, ignoring case; files come in number
        /// order, so the lowest number wins. Returns null when nothing matches.
        /// </summary>
        static string Pick(IEnumerable<string> files, string word)
        {
            return files.FirstOrDefault(f => Path.GetFileName(f).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Matches by substring in list order: "My Discord" reads link_discord, and both "support"
        /// and "donat" read link_support. An empty string comes back when nothing matches.
        /// </summary>
        static string DefaultLink(Cfg cfg, string title)
        {
            string t = title.ToLowerInvariant().Trim();
            foreach (string p in new[] { "kick", "twitch", "instagram", "discord", "youtube", "tiktok", "snapchat", "support", "donat" })
                if (t.Contains(p))
                    return cfg.Get("link_" + (p == "donat" ? "support" : p), "");
            // x and twitter need the whole title, so titles that merely contain an x are not
            // caught.
            if (t == "x" || t == "twitter") return cfg.Get("link_x", "");
            return "";
        }

        // مجلد المنصة — يفضّل الاسم المطابق تماماً، ثم اللي ما فيه "Kit" ولا "Edit"
        public static string PlatformDir(string root, string platform)
        {
            // Returns null when root is missing or when no subfolder name contains the platform,
            // ignoring case.
            if (!Directory.Exists(root)) return null;
            var dirs = Directory.GetDirectories(root).Where(d => Path.GetFileName(d).IndexOf(platform, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            // The dummy ".x" gives Clean an extension to strip, so the full folder name survives
            // even if it holds a dot; "01 Alpha" then cleans to "Alpha".
            string best = dirs.FirstOrDefault(d => string.Equals(Clean(d + ".x"), platform, StringComparison.OrdinalIgnoreCase));
            // If every match mentions Kit or Edit, the first match is still used.
            if (best == null) best = dirs.FirstOrDefault(d => Path.GetFileName(d).IndexOf("Kit", StringComparison.OrdinalIgnoreCase) < 0 && Path.GetFileName(d).IndexOf("Edit", StringComparison.OrdinalIgnoreCase) < 0) ?? dirs.FirstOrDefault();
            return best;
        }

        public static List<Asset> Find(string root, string platform, Cfg cfg)
        {
            var list = new List<Asset>();
            if (!Directory.Exists(root)) return list;
            string dir = PlatformDir(root, platform);

            // This platform takes its own path: every media file becomes one asset, and no banner,
            // offline or panel lookup is done.
            if (platform == "TikTok")
            {
                // الملفات قد تكون PNG أو MP4/WebM؛ للفيديو نأخذ صورته العادية من "Still Images"
                if (dir == null) return list;
                string[] files = Directory.GetFiles(dir).Where(f =>
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".mp4" || ext == ".webm";
                }).OrderBy(f => Num(Path.GetFileName(f))).ToArray();
                string still = Path.Combine(dir, "Still Images");
                foreach (string f in files)
                {
                    string nm = Path.GetFileName(f);
                    bool video = nm.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || nm.EndsWith(".webm", StringComparison.OrdinalIgnoreCase);
                    string th = video ? Path.Combine(still, Path.GetFileNameWithoutExtension(f) + ".png") : f;
                    // A video whose still is absent keeps a null Thumb rather than a path that
                    // doesn't exist.
                    if (!File.Exists(th)) th = null;
                    // Profile is checked first, even for videos, then LIVE; any other video is a
                    // video and any other image is also a live screen.
                    string kind = nm.IndexOf("Profile", StringComparison.OrdinalIgnoreCase) >= 0 ? "avatar" : (nm.IndexOf("LIVE", StringComparison.OrdinalIgnoreCase) >= 0 ? "live" : (video ? "video" : "live"));
                    list.Add(new Asset { Kind = kind, File = f, Name = Clean(f), Thumb = th });
                }
                return list;
            }

            // With a platform folder its images are used; otherwise the root's images are filtered
            // to names containing the platform or Offline.
            string[] imgs = dir != null ? Imgs(dir) : Imgs(root).Where(f => Path.GetFileName(f).IndexOf(platform, StringComparison.OrdinalIgnoreCase) >= 0 || Path.GetFileName(f).IndexOf("Offline", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            string[] panels = dir != null ? Imgs(Path.Combine(dir, "Panels")) : Imgs(root).Where(f => Path.GetFileName(f).IndexOf("Panel", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();

            // Banner skips names containing Offline, so an "Offline Banner" file becomes the
            // offline screen and not the banner.
            string profile = Pick(imgs, "Profile"), banner = imgs.FirstOrDefault(f => Path.GetFileName(f).IndexOf("Banner", StringComparison.OrdinalIgnoreCase) >= 0 && Path.GetFileName(f).IndexOf("Offline", StringComparison.OrdinalIgnoreCase) < 0), offline = Pick(imgs, "Offline");
            // Falls back to a whole-tree search for a Profile Picture png, taking the first by
            // full path. If the recursive search throws, the avatar is simply left out.
            if (profile == null) { try { profile = Directory.GetFiles(root, "*Profile Picture*.png", SearchOption.AllDirectories).OrderBy(x => x).FirstOrDefault(); } catch { } }

            // Order is fixed: avatar, banner, offline, then panels in number order. Missing items
            // are skipped, not added empty.
            if (profile != null) list.Add(new Asset { Kind = "avatar", File = profile, Name = "Profile Picture" });
            if (banner != null) list.Add(new Asset { Kind = "banner", File = banner, Name = "Banner" });
            if (offline != null) list.Add(new Asset { Kind = "offline", File = offline, Name = "Offline" });
            foreach (string f in panels)
            {
                string nm = Clean(f);
                list.Add(new Asset { Kind = "panel", File = f, Name = nm, Link = DefaultLink(cfg, nm) });
            }
            return list;
        }
    }
}
