/*
 * Finds donation alert folders in a package, lists the .webm clips in a folder whose names carry a
 * dollar amount, reads a clip's length from its first bytes and builds a content-tagged upload
 * name. Sets yields folders, Files yields sorted entries, and WebmSeconds and UploadName work on
 * one entry's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ObtaRio
{
    internal class DonationFile { public string File; public double Amount; public string Label; }

    internal class SeChannelResult { public string Provider; public string Username; public string OverlayId; public string Url; public int Uploaded; }

    internal static class Donations
    {
        /// <summary>
        /// Matches folders under pkg.ObsDir by a case-insensitive name prefix and sorts them by
        /// path length, then by text. A null package or a missing folder yields an empty list.
        /// </summary>
        public static List<string> Sets(Package pkg)
        {
            if (pkg == null || !Directory.Exists(pkg.ObsDir)) return new List<string>();
            var all = Directory.GetDirectories(pkg.ObsDir);
            var hits = new List<string>();
            foreach (var d in all)
                if (Path.GetFileName(d).StartsWith("Donations by Amount", StringComparison.OrdinalIgnoreCase)) hits.Add(d);
            return hits.OrderBy(d => d.Length).ThenBy(d => d).ToList();
        }

        public static List<DonationFile> Files(string dir)
        {
            var list = new List<DonationFile>();
            foreach (var f in Directory.GetFiles(dir, "*.webm"))
            {
                // The amount is the first "$" followed by digits with an optional decimal part:
                // "$2.50" gives 2.5. Files without one are skipped, and the list is sorted by
                // ascending amount.
                var m = Regex.Match(Path.GetFileName(f), @"\$(\d+(?:\.\d+)?)");
                if (!m.Success) continue;
                // The label is Assets.Clean's result with any leading "Donation $amount -" prefix
                // removed.
                string label = Regex.Replace(Assets.Clean(f), @"^Donation\s*\$[\d.]+\s*-\s*", "");
                list.Add(new DonationFile { File = f, Amount = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), Label = label });
            }
            return list.OrderBy(x => x.Amount).ToList();
        }

        /// <summary>
        /// Scans only the first 64 KB. A three-byte marker whose next byte's low four bits give a
        /// length n is followed by an n-byte big-endian scale, which defaults to 1,000,000. A
        /// two-byte marker followed by 0x88 or 0x84 holds an 8-byte double or a 4-byte float,
        /// stored big-endian and reversed before BitConverter. Seconds = ticks*scale/1e9, so 5000
        /// ticks at the default scale gives 5 s. Results outside 0.5–600 s are passed over, and
        /// returns 0 when nothing matches or any read fails.
        /// </summary>
        public static double WebmSeconds(string file)
        {
            try
            {
                var b = new byte[64 * 1024]; int got;
                using (var s = File.OpenRead(file)) got = s.Read(b, 0, b.Length);
                double scale = 1000000;
                for (int i = 0; i + 4 < got; i++)
                {
                    if (b[i] == 0x2A && b[i + 1] == 0xD7 && b[i + 2] == 0xB1)
                    {
                        int n = b[i + 3] & 0x0F; ulong v = 0;
                        for (int k = 0; k < n && k < 8; k++) v = (v << 8) | b[i + 4 + k];
                        if (v <= 0) break; scale = v; break;
                    }
                }
                for (int i = 0; i + 3 < got; i++)
                {
                    if (b[i] == 0x44 && b[i + 1] == 0x89 && (b[i + 2] == 0x88 || b[i + 2] == 0x84))
                    {
                        double ticks;
                        if (b[i + 2] == 0x88)
                        { var t = new byte[8]; Array.Copy(b, i + 3, t, 0, 8); Array.Reverse(t); ticks = BitConverter.ToDouble(t, 0); }
                        else
                        { var t = new byte[4]; Array.Copy(b, i + 3, t, 0, 4); Array.Reverse(t); ticks = BitConverter.ToSingle(t, 0); }
                        double sec = ticks * scale / 1000000000.0;
                        if (sec > 0.5 && sec < 600) return sec;
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Appends the first 8 lowercase hex digits of the MD5 of the whole file, so "clip.webm"
        /// becomes "clip_&lt;8 hex&gt;.webm". The name is the same for identical contents and
        /// changes when the contents change.
        /// </summary>
        public static string UploadName(string file)
        {
            string h;
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(file)) h = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").Substring(0, 8).ToLowerInvariant();
            return Path.GetFileNameWithoutExtension(file) + "_" + h + Path.GetExtension(file);
        }
    }
}
