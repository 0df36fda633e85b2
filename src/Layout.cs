/*
 * Finds the usable media in an overlay package folder and arranges them under fixed numbered names
 * in a new output folder. Root skips wrapper folders and Skip drops files under sample or platform
 * folders. Normalize matches the remaining files to thirteen slots by words in file and folder
 * names, then copies or moves them and keeps donation videos together in one subfolder. In move
 * mode it also renames files in the package's TikTok folder. Without a starting, chatting or
 * gameplay file, nothing is written and null is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObtaRio
{
    internal static class Layout
    {
        /// <summary>
        /// Media covers videos and stills; Video is the subset preferred for animated slots.
        /// </summary>
        static readonly string[] Media = { ".mp4", ".webm", ".mov", ".png", ".jpg" };
        static readonly string[] Video = { ".mp4", ".webm", ".mov" };

        // Sample / reference / paid-kit folders that come WITH the package but aren't part of the setup.
        // Left exactly where they are — we only read them.
        static bool Skip(string rel)
        {
            // A name matches only when a backslash follows it, so only folder names are tested.
            // Extras\a.png is skipped, but a top-level Extras.png is kept.
            return Regex.IsMatch(rel,
                @"(^|\\)([^\\]*(معاينة|preview|still images|صور ثابتة|tiktok|kick|twitch|discord|youtube|instagram|logo|panels|edit kit|extras)[^\\]*)\\",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when any word occurs anywhere in s, ignoring case, so Sub also matches Subscribe.
        /// </summary>
        static bool Has(string s, params string[] words)
        { return words.Any(w => s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0); }

        // Walks down through wrapper folders until the real content sits at the top.
        static string Root(string dir)
        {
            string cur = dir;
            // Descends at most two levels, and only while a folder holds exactly one subfolder and
            // no media files. For example, Pack\Pack\content with two empty wrappers ends at
            // content.
            for (int guard = 0; guard < 2; guard++)
            {
                string[] dirs = Directory.GetDirectories(cur);
                string[] files = Directory.GetFiles(cur);
                if (dirs.Length != 1) break;
                if (!files.All(x => !Media.Contains(Path.GetExtension(x).ToLowerInvariant()))) break;
                cur = dirs[0];
            }
            return cur;
        }

        // Returns a NEW folder that holds the package arranged the way OBS reads it,
        // or NULL when nothing in the package is recognised. Unless moving, the chosen files are
        // only copied, exactly as the seller's own help page asks:
        //   01 Intro.mp4, 03 Chatting.mp4, 06 Game overlay.mp4, Donation/3.webm …
        // IMPORTANT: OBTARIO's layout has "Alert - New Follower.webm" AND
        // "Donation - New Follower.webm" in the SAME folder. Sorting things into per-trigger folders
        // puts whichever of the two comes first into the unstarred slot and silently drops the other —
        // so donations stay together here, in one folder. Donations are grouped by their name
        // (Donation (3) …), which is how they're told apart.
        public static string Normalize(string dir, bool move, Action<string> say)
        {
            string outDir = null;
            try
            {
                string root = Root(dir);
                // Skip gets paths relative to root, with backslashes as on Windows. The
                // case-insensitive sort makes each Pick's first match predictable, e.g. 01
                // Intro.mp4 before 02 Intro.mp4.
                var all = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                    .Where(f => Media.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .Where(f => !Skip(f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '\\')))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                Func<string, string> name   = f => Path.GetFileNameWithoutExtension(f);
                Func<string, string> folder = f => Path.GetFileName(Path.GetDirectoryName(f)) ?? "";
                Func<string, bool> isVideo  = f => Video.Contains(Path.GetExtension(f).ToLowerInvariant());
                // A file counts as an alert or a donation by its own name or by its immediate
                // folder's name.
                Func<string, bool> isAlert  = f => Has(folder(f), "Alert") || Has(name(f), "Alert");
                Func<string, bool> isDonation = f => Has(name(f), "Donation", "Donate", "دونيشن") || Has(folder(f), "Donation");

                // Among files passing ok, takes the first video (or, when videoFirst is false, the
                // first still), falling back to the first match of any kind, or null when none
                // match.
                Func<Func<string, bool>, bool, string> Pick = (ok, videoFirst) =>
                {
                    var c = all.Where(ok).ToList();
                    return videoFirst ? (c.FirstOrDefault(isVideo) ?? c.FirstOrDefault())
                                      : (c.FirstOrDefault(f => !isVideo(f)) ?? c.FirstOrDefault());
                };
                // Screen slots never take alerts or donations.
                Func<string, bool> screen = f => !isAlert(f) && !isDonation(f);

                var map = new System.Collections.Generic.Dictionary<string, string>();
                // A file already placed is never placed again and null is ignored, so the order of
                // the put calls decides ties. A file named Intro Gameplay.mp4 goes to 01, and 06
                // then looks for another file.
                Action<string, string> put = (k, f) => { if (f != null && !map.Values.Contains(f)) map[k] = f; };

                put("01 Starting Soon",  Pick(f => screen(f) && Has(name(f), "Starting", "Start Soon", "Intro"), true));
                put("02 Be Right Back",  Pick(f => screen(f) && Has(name(f), "Right Back", "BRB", "Break", "Pause"), true));
                put("03 Just Chatting",  Pick(f => screen(f) && Has(name(f), "Chatting", "Talk"), true));
                put("04 Stream Ending",  Pick(f => screen(f) && Has(name(f), "Ending", "Stream End", "Thanks", "Outro", "Goodbye"), true));
                put("05 Offline",        Pick(f => screen(f) && Has(name(f), "Offline"), true));
                // Gameplay and chat frame prefer stills and try a stricter match first, using the
                // looser one only when it finds nothing. Gameplay's strict match rules out Empty
                // or Transparent names, and the chat fallback rules out Chatting.
                put("06 Gameplay Overlay", Pick(f => screen(f) && Has(name(f), "Gameplay", "Overlay", "Game") && !Has(name(f), "Empty", "Transparent"), false)
                                        ?? Pick(f => screen(f) && Has(name(f), "Gameplay", "Overlay"), false));
                put("07 Webcam Frame",   Pick(f => screen(f) && Has(name(f), "Webcam", "Cam Frame", "Camera", "Cam "), false));
                put("08 Chat Frame",     Pick(f => screen(f) && Has(name(f), "Chat Frame", "Chat Box", "Chatbox"), false)
                                        ?? Pick(f => screen(f) && Has(name(f), "Chat") && !Has(name(f), "Chatting"), false));
                // Stinger is not limited to screen files, so a stinger inside an Alert folder can
                // still land here.
                put("09 Stinger Transition", Pick(f => Has(name(f), "Stinger", "Transition"), true));
                // Alerts\Donation - New Follower.webm is an alert by its folder but a donation by
                // its name. It is kept out of slot 10 and ends up among the donations, leaving
                // slot 10 to Alert - New Follower.webm.
                put("10 Alert - New Follower", Pick(f => isAlert(f) && !isDonation(f) && Has(name(f), "Follow"), true));
                put("11 Alert - New Sub",  Pick(f => isAlert(f) && !isDonation(f) && Has(name(f), "Sub") && !Has(name(f), "Gift"), true));
                put("12 Alert - Gifted Subs", Pick(f => isAlert(f) && !isDonation(f) && Has(name(f), "Gift"), true));
                put("13 Alert - Raid",   Pick(f => isAlert(f) && !isDonation(f) && Has(name(f), "Raid", "Host"), true));

                // Recognised = one of the anchors the package is always known by.
                bool recognised = map.ContainsKey("01 Starting Soon") || map.ContainsKey("03 Just Chatting")
                               || map.ContainsKey("06 Gameplay Overlay");
                // Nothing has been created yet at this point, so an unrecognised package is left
                // untouched.
                if (!recognised) return null;

                // The tidy arrangement goes into a new folder inside the package's root.
                outDir = Path.Combine(root, "1 Stream (OBS)");
                // If the first output name exists, numbered alternatives are tried until a free
                // one is found, so an earlier arrangement is not overwritten.
                for (int n = 2; Directory.Exists(outDir); n++) outDir = Path.Combine(root, "0 Stream (OBS) " + n);
                Directory.CreateDirectory(outDir);
                if (say != null) say("ترتيب الباكج مختلف — أرتّبه على طريقة OBTARIO...");

                Action<string, string> link = (from, to) =>
                {
                    // An existing target is left as it is; in move mode the source file leaves the
                    // package.
                    if (File.Exists(to)) return;
                    if (move) File.Move(from, to); else File.Copy(from, to);
                };
                // Each slot file keeps its lower-cased extension, e.g. 01 Starting Soon.mp4.
                foreach (var kv in map)
                    link(kv.Value, Path.Combine(outDir, kv.Key + Path.GetExtension(kv.Value).ToLowerInvariant()));

                // Donations stay in ONE folder; one file per name, the .webm preferred.
                var donations = all.Where(f => isVideo(f) && isDonation(f) && !map.Values.Contains(f) && File.Exists(f)).ToList();
                if (donations.Count > 0)
                {
                    string donDir = Path.Combine(outDir, "Donations by Amount");
                    Directory.CreateDirectory(donDir);
                    // Grouping by base name, ignoring case, keeps one file per donation: Donation
                    // (3).mp4 and Donation (3).webm yield only the .webm. Same-named files in
                    // different folders also collapse to one.
                    foreach (var g in donations.GroupBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase))
                    {
                        string pick = g.FirstOrDefault(x => x.EndsWith(".webm", StringComparison.OrdinalIgnoreCase)) ?? g.First();
                        link(pick, Path.Combine(donDir, Path.GetFileName(pick)));
                    }
                }

                // Platform folders and platform graphics — tidy the package itself too (MOVE mode only,
                // because that is when we are allowed to change its folder at all). Numbered files joining
                // their LIVE / Profile siblings, and stills into the plural folder the owner uses.
                string tt = Directory.GetDirectories(root).FirstOrDefault(d => Has(Path.GetFileName(d), "TikTok"));
                if (tt != null && move)
                {
                    foreach (string f in Directory.GetFiles(tt, "*", SearchOption.AllDirectories))
                    {
                        string fn0 = Path.GetFileName(f);
                        // Files already named LIVE or Profile keep their names. Others get LIVE -
                        // inserted after a leading number, so 03 Banner.png becomes 03 LIVE -
                        // Banner.png and Banner.png becomes LIVE - Banner.png. A failed rename is
                        // ignored.
                        if (Has(fn0, "LIVE", "Profile")) continue;
                        var m = Regex.Match(fn0, @"^(\d+\s+)(.*)$");
                        string to = (m.Success ? m.Groups[1].Value + "LIVE - " + m.Groups[2].Value : "LIVE - " + fn0);
                        try { File.Move(f, Path.Combine(Path.GetDirectoryName(f), to)); } catch { }
                    }
                    foreach (string sub in Directory.GetDirectories(tt).Where(d => Has(Path.GetFileName(d), "صور ثابتة", "Stills", "Still")))
                    {
                        // A folder already called Still Images is left alone. Another stills
                        // folder is renamed to that name only while no such folder exists, so at
                        // most one is moved.
                        if (string.Equals(Path.GetFileName(sub), "Still Images", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!Directory.Exists(Path.Combine(tt, "Still Images"))) try { Directory.Move(sub, Path.Combine(tt, "Still Images")); } catch { }
                    }
                }
                // Returns the output folder. An exception of type UserError passes to the caller;
                // any other failure returns null before the output folder exists, and after it is
                // passed on, a copy's partial folder removed (a move's files stay in it).
                return outDir;
            }
            catch (UserError) { throw; }
            catch
            {
                if (outDir == null) return null;
                if (!move) try { Directory.Delete(outDir, true); } catch { }
                throw;
            }
        }
    }
}
