using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DualSenseRain
{
    /// <summary>
    /// Свой нативный поток вывода (dsr_audio.dll рядом с плагином): 4 канала float,
    /// ровный гул моторов и клипы динамика смешиваются на его стороне.
    /// Библиотеки может не быть — тогда Load() возвращает false.
    /// </summary>
    internal static class NativeAudio
    {
        private const string Lib = "dsr_audio";
        private static bool tried, loaded;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);

        /// <summary>
        /// Loads dsr_audio.dll by full path from this assembly's folder, so the DllImports below
        /// bind to that module. Tried once; the result is remembered.
        /// </summary>
        public static bool Load()
        {
            if (tried) return loaded;
            tried = true;
            try
            {
                string dir = Path.GetDirectoryName(typeof(NativeAudio).Assembly.Location);
                string dll = Path.Combine(dir ?? "", "dsr_audio.dll");
                // 0x0008 = LOAD_WITH_ALTERED_SEARCH_PATH, как у dsr_vgm в GameAudio.
                loaded = File.Exists(dll) && LoadLibraryExW(dll, IntPtr.Zero, 0x0008) != IntPtr.Zero;
            }
            catch
            {
                loaded = false;
            }
            return loaded;
        }

        // endpoint id устройства, период в мс; 0 = OK, иначе HRESULT
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int dsr_start(string endpointId, int periodMs);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int dsr_alive();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dsr_clip_gain(float gain);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dsr_rumble(float lowL, float lowR, float highL, float highR, float gain);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int dsr_buffered();
        // interleaved: 4 канала float на кадр
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dsr_write(float[] samples, int frames);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dsr_stats(out float peak, out float avg);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern float dsr_power_k();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern float dsr_power_avg();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int dsr_underruns();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dsr_stop();
        // id 0 — клип без ключа; тот же id заменяет прежний клип
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dsr_clip(float[] samples, int length, float volume, int id);
    }
}
