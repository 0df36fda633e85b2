/*
 * Gathers hardware and upload-speed figures into one object and formats them as a single
 * right-to-left summary line.
 */
using System;

namespace ObtaRio
{
    internal class PcInfo
    {
        public string Gpu = "", Vendor = "", Cpu = "";
        public long VramMb;
        public int Cores;
        public long RamMb;
        public double UploadMbps;     // سرعة الرفع (ميقا بت بالثانية) — 0 يعني ما انقاست

        public string Describe()
        {
            // VRAM of 8192 MB shows as "(8 GB)". RAM of 16384 MB rounds to 16. An empty Gpu gets a
            // placeholder.
            return (Gpu.Length > 0 ? Gpu + (VramMb > 0 ? " (" + (VramMb / 1024.0).ToString("0.#") + " GB)" : "") : "كرت غير معروف") +
                "  •  " + Cores + " أنوية  •  رام " + Math.Round(RamMb / 1024.0) + " GB  •  الرفع " +
                (UploadMbps > 0 ? UploadMbps.ToString("0.#") + " Mbps" : "ما انقاس");
        }
    }
}
