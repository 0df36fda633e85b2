/*
 * Reads the display adapters, processor name, thread count and total memory from the registry and
 * Windows, and can also time an upload, then turns the result into a streaming plan. Apply is the
 * entry point. It finds the active OBS profile's basic.ini, then either runs Scan followed by
 * Decide or builds a bitrate-only plan from the user's number, and writes the plan into basic.ini
 * and streamEncoder.json. Decide picks output height and frame rate from whichever is lower, the
 * bandwidth tier or the hardware tier. Bar paints a clamped progress fill, and DPanel is a
 * double-buffered panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ObtaRio
{
    /// <summary>Scans the PC and picks OBS stream settings that fit it (and the internet).</summary>
    internal static class Tune
    {
        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        {
            /// <summary>
            /// GlobalMemoryStatusEx expects dwLength to hold the structure size before the call, so
            /// it is set here when the object is created.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);

        /// <summary>
        /// Matches on lowercase substrings, checking NVIDIA first. A name with both "amd" and "gtx"
        /// counts as nvidia. An empty result means the adapter is ignored by Scan.
        /// </summary>
        static string VendorOf(string name)
        {
            string s = (name ?? "").ToLowerInvariant();
            if (s.Contains("nvidia") || s.Contains("geforce") || s.Contains("rtx") || s.Contains("gtx") || s.Contains("quadro")) return "nvidia";
            if (s.Contains("amd") || s.Contains("radeon")) return "amd";
            if (s.Contains("intel")) return "intel";
            return "";
        }

        public static PcInfo Scan(bool measureUpload, Action<string> log)
        {
            PcInfo pc = new PcInfo();
            try // display adapters (registry: real names incl. VRAM)
            {
                // Only subkeys named with exactly four digits are read, as the adapter entries.
                // Sibling keys with other names are skipped.
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                    if (cls != null)
                        foreach (string n in cls.GetSubKeyNames().Where(s => s.Length == 4 && s.All(char.IsDigit)))
                        {
                            // A failure on one adapter key, including a null key, is swallowed so
                            // the remaining adapters are still read.
                            try
                            {
                                using (RegistryKey k = cls.OpenSubKey(n))
                                {
                                    string desc = k.GetValue("DriverDesc") as string;
                                    // Adapters with no description, or with "Basic" in the name,
                                    // are skipped.
                                    if (string.IsNullOrEmpty(desc) || desc.IndexOf("Basic", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                    long bytes = 0;
                                    // The 64-bit size value may come back as a QWORD or as raw
                                    // bytes. If it is missing or zero, the 32-bit value is tried
                                    // next.
                                    object o = k.GetValue("HardwareInformation.qwMemorySize");
                                    if (o is long) bytes = (long)o;
                                    else if (o is byte[] && ((byte[])o).Length >= 8) bytes = BitConverter.ToInt64((byte[])o, 0);
                                    if (bytes == 0)
                                    {
                                        o = k.GetValue("HardwareInformation.MemorySize");
                                        // The DWORD arrives as a signed int and is cast through
                                        // uint, so sizes at or above 2 GB stay positive.
                                        if (o is int) bytes = (uint)(int)o;
                                        else if (o is byte[] && ((byte[])o).Length >= 4) bytes = BitConverter.ToUInt32((byte[])o, 0);
                                    }
                                    long mb = bytes / (1024 * 1024);
                                    string v = VendorOf(desc);
                                    // prefer more VRAM; on a tie, NVIDIA
                                    bool better = pc.Gpu == "" || mb > pc.VramMb || (mb == pc.VramMb && v == "nvidia");
                                    // The first recognised adapter wins while Gpu is still empty.
                                    // After that, an adapter only replaces it with more VRAM, or
                                    // with equal VRAM if it is NVIDIA. For example, Intel 128 MB
                                    // then NVIDIA 8192 MB leaves NVIDIA.
                                    if (better && v != "")
                                    {
                                        pc.Gpu = desc; pc.VramMb = mb; pc.Vendor = v;
                                    }
                                }
                            }
                            catch { }
                        }
            }
            catch (Exception ex) { log("gpu scan: " + ex.Message); }

            try // CPU name
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    if (k != null) pc.Cpu = ((k.GetValue("ProcessorNameString") as string) ?? "").Trim();
            }
            catch { }
            // Counts logical processors, not physical cores, which is the value Decide compares
            // against 12.
            pc.Cores = Environment.ProcessorCount;
            try
            {
                MEMORYSTATUSEX m = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(m)) pc.RamMb = (long)(m.ullTotalPhys / (1024 * 1024));
            }
            catch { }

            // UploadMbps stays at its default unless a measurement is asked for. When every
            // attempt fails, Upload returns 0.
            if (measureUpload) pc.UploadMbps = Upload(log);
            log("pc: gpu=" + pc.Gpu + " vendor=" + pc.Vendor + " vram=" + pc.VramMb + "MB cpu=" + pc.Cpu + " threads=" + pc.Cores + " ram=" + pc.RamMb + "MB upload=" + pc.UploadMbps.ToString("0.0") + "Mbps");
            return pc;
        }

        /// <summary>
        /// Posts 4 MiB of random data three times and keeps the fastest rate, so one slow attempt
        /// does not lower the result. Example: 4194304 bytes × 8 = 33554432 bits, and over 8 s that
        /// gives about 4.19 Mbps. Failed attempts are logged and add nothing.
        /// </summary>
        static double Upload(Action<string> log)
        {
            double best = 0;
            byte[] data = new byte[4 * 1024 * 1024];
            new Random().NextBytes(data);
            for (int t = 0; t < 3; t++)
            {
                try
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    HttpWebRequest r = (HttpWebRequest)WebRequest.Create("https://speed.cloudflare.com/__up");
                    r.Method = "POST"; r.ContentType = "application/octet-stream";
                    r.Timeout = 25000; r.ReadWriteTimeout = 25000;
                    r.UserAgent = "ObtaRio-SpeedCheck";
                    r.ContentLength = data.Length;
                    Stopwatch sw = Stopwatch.StartNew();
                    using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                    using (r.GetResponse()) { }
                    // The timer covers both the body write and the wait for the response. The 0.05
                    // s floor keeps the division away from zero.
                    double sec = Math.Max(0.05, sw.Elapsed.TotalSeconds);
                    best = Math.Max(best, (data.Length * 8.0 / sec) / 1e6);
                }
                catch (Exception ex) { log("upload test " + (t + 1) + ": " + ex.Message); }
            }
            return best;
        }

        /// <summary>
        /// Encoder stays null on a plan built from a manual bitrate, and Apply uses that to stop
        /// after writing the bitrate.
        /// </summary>
        public class Plan { public string Encoder; public int Kbps, OutW, OutH, Fps; public string Note; }

        // output pixel height x fps per tier
        static readonly int[][] Heights = new int[][] { new[]{1080,60}, new[]{936,60}, new[]{720,60}, new[]{720,30} };

        /// <summary>
        /// Example: 5 Mbps upload gives 5*750/500 = 7.5, truncated to 7, so 3500 kbps and bandwidth
        /// tier 2. With 8 GB VRAM the hardware tier is 1, and max(2,1) = 2 gives 720p60. On a
        /// 1920x1080 base that is 1280x720.
        /// </summary>
        public static Plan Decide(PcInfo pc, int baseW, int baseH)
        {
            Plan p = new Plan();
            p.Encoder = pc.Vendor == "nvidia" ? "nvenc" : pc.Vendor == "amd" ? "amd" : pc.Vendor == "intel" ? "qsv" : "x264";
            // Bitrate is sized to the measured upload, within a 2500-6000 band in 500 steps.
            if (pc.UploadMbps > 0)
                p.Kbps = Math.Max(2500, Math.Min(6000, (int)(pc.UploadMbps * 750 / 500) * 500)); // ~75% of upload, 2500-6000 band
            else p.Kbps = 4500; // speed test failed -> a middle setting that fits most uploads
            // Higher bitrate gives a lower index, meaning a better row in Heights. 6000 and above
            // maps to 1080p60, 2500 to 720p30.
            int bk = p.Kbps >= 6000 ? 0 : p.Kbps >= 4500 ? 1 : p.Kbps >= 3500 ? 2 : 3;
            int ek;
            if (p.Encoder == "x264") ek = pc.Cores >= 12 ? 2 : 3; // CPU encoding, no VRAM limit
            else
            {
                if (pc.VramMb >= 11264L) ek = 0; // 11GB+ -> 1080p
                else if (pc.VramMb >= 6144L) ek = 1; // 6GB -> 936p
                else ek = 2; // <6GB or unknown -> 720p60
            }
            // When RAM is unknown (0) no cap applies.
            if (pc.RamMb > 0 && pc.RamMb < 12 * 1024) ek = Math.Max(ek, 2); // <12GB system RAM -> never the top tier
            // The larger index is the more modest tier, so whichever limit is stricter decides.
            int t = Math.Max(bk, ek);
            // OutH never goes above the base height, so the canvas is never upscaled.
            p.OutH = Math.Min(baseH, Heights[t][0]);
            // Width keeps the base aspect and is rounded to an even number. Example: 936*1920/1080
            // = 1664, halved to 832, rounded, doubled back to 1664.
            p.OutW = (int)Math.Round(p.OutH * (double)baseW / baseH / 2) * 2;
            p.Fps = Heights[t][1];
            string encName = p.Encoder == "nvenc" ? "NVENC (NVIDIA)" : p.Encoder == "amd" ? "AMD" : p.Encoder == "qsv" ? "Intel QuickSync" : "المعالج (x264)";
            p.Note = encName + "  •  " + p.Kbps + " kbps  •  " + p.OutH + "p" + p.Fps;
            return p;
        }

        public static void Apply(ObsEnv env, Options opt, Action<int, string> report, Action<string> log)
        {
            // Quality is "keep", "auto", or a bitrate number. Any other text falls through to the
            // manual branch and becomes 6000 kbps.
            string choice = (opt.Quality ?? "auto").ToLowerInvariant();
            if (choice == "keep")
            {
                log("stream settings: kept as they are");
                return;
            }
            string prof = Ini.Get(env.UserIni, "Basic", "ProfileDir");
            string profDir = string.IsNullOrEmpty(prof) ? null : Path.Combine(env.ProfilesDir, prof);
            string basic = profDir == null ? null : Path.Combine(profDir, "basic.ini");
            // Without an existing basic.ini there is no profile to edit, so nothing is written and
            // the note asks the user to run the tool again.
            if (basic == null || !File.Exists(basic))
            {
                log("stream settings: no OBS profile yet (fresh OBS) — skipped");
                opt.QualityNote = "ما قدرت أضبط إعدادات البث (OBS جديد ما فيه بروفايل) — شغّل البرنامج مرة ثانية بعد أول فتح لـ OBS.";
                return;
            }
            // Advanced output mode keeps its own encoder, so the encoder keys below are written
            // only in Simple mode. The bitrate keys are written in both modes.
            bool adv = string.Equals(Ini.Get(basic, "Output", "Mode"), "Advanced", StringComparison.OrdinalIgnoreCase);
            Plan plan;
            if (choice == "auto")
            {
                report(opt.Live ? 52 : 86, "أفحص جهازك وسرعة النت عشان أختار أنسب إعدادات بث...");
                // The scan, including the three upload attempts, runs only after a profile has
                // been found.
                PcInfo pc = Scan(true, log);
                plan = Decide(pc, env.W, env.H);
                opt.QualityNote = "إعدادات البث حسب جهازك: " + plan.Note + "\n     (" + pc.Describe() + ")";
            }
            else
            {
                int kbps; if (!int.TryParse(choice, out kbps)) kbps = 6000;
                plan = new Plan { Kbps = kbps };
                opt.QualityNote = "البت ريت: " + kbps + " kbps (اختيارك)";
            }
            log("stream settings: " + (plan.Encoder ?? "-") + " " + plan.Kbps + "kbps " + plan.OutW + "x" + plan.OutH + "@" + plan.Fps + (adv ? " (advanced output: encoder untouched)" : ""));
            Ini.Set(basic, "SimpleOutput", "VBitrate", plan.Kbps.ToString());
            Ini.Set(basic, "SimpleOutput", "ABitrate", "160");
            try
            {
                string se = Path.Combine(profDir, "streamEncoder.json");
                JavaScriptSerializer jse = new JavaScriptSerializer();
                Dictionary<string, object> j = null;
                // An unreadable or non-object JSON file is replaced by a new dictionary, so keys
                // already in a readable file are kept and only these three are overwritten.
                try { if (File.Exists(se)) j = jse.DeserializeObject(File.ReadAllText(se, System.Text.Encoding.UTF8)) as Dictionary<string, object>; }
                catch { }
                if (j == null) j = new Dictionary<string, object>();
                j["rate_control"] = "CBR";
                j["bitrate"] = plan.Kbps;
                j["keyint_sec"] = 2;
                // The file is written as UTF-8 without a byte-order mark.
                File.WriteAllText(se, jse.Serialize(j), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { log("streamEncoder.json: " + ex.Message); }
            // Manual bitrate plans stop here, leaving encoder, resolution and frame rate as they
            // were.
            if (plan.Encoder == null) return;
            if (!adv)
            {
                Ini.Set(basic, "SimpleOutput", "StreamEncoder", plan.Encoder);
                if (plan.Encoder == "nvenc") Ini.Set(basic, "SimpleOutput", "NVENCPreset2", "p4");
                if (plan.Encoder == "x264") Ini.Set(basic, "SimpleOutput", "Preset", "veryfast");
            }
            // Only plans from Decide carry output dimensions. FPSType 0 selects the common-value
            // field that FPSCommon fills.
            if (plan.OutW > 0 && plan.OutH > 0)
            {
                Ini.Set(basic, "Video", "OutputCX", plan.OutW.ToString());
                Ini.Set(basic, "Video", "OutputCY", plan.OutH.ToString());
                Ini.Set(basic, "Video", "FPSType", "0");
                Ini.Set(basic, "Video", "FPSCommon", plan.Fps.ToString());
            }
        }
    }

    /// <summary>
    /// Value is clamped to 0–100 when painting. The fill is anchored to the right edge. Example:
    /// Width 200 and Value 40 give a fill 80 px wide that starts at x = 120. Callers must
    /// Invalidate after changing Value, since the field does not trigger a repaint.
    /// </summary>
    internal class Bar : Control
    {
        public int Value;
        public Color Track, Fill;
        public Bar() { DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Track);
            int w = (int)(Width * Math.Max(0, Math.Min(100, Value)) / 100.0);
            using (SolidBrush b = new SolidBrush(Fill)) e.Graphics.FillRectangle(b, Width - w, 0, w, Height);
        }
    }

    internal class DPanel : Panel { public DPanel() { DoubleBuffered = true; } }
}
