/*
 * Streams the output of ToneSynth to the default output device as 16-bit stereo PCM at 48 kHz
 * through the winmm waveOut API. Start opens the device, allocates four unmanaged 20 ms buffers
 * with their headers, prepares them and marks each as done so the background Loop treats them as
 * free. Loop polls each header's done flag, refills free buffers from the synth scaled by Volume
 * and queues them. Dispose clears running, waits briefly for the thread, resets and closes the
 * device, then frees the unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DualSenseRain
{
    /// <summary>
    /// Свой аудиопоток через WaveOut в устройство вывода по умолчанию:
    /// синтезированные тоны идут туда вместе со звуком игры.
    /// </summary>
    internal sealed class PcAudio : IDisposable
    {
        /// <summary>
        /// Pack = 1 matches the packed native WAVEFORMATEX layout, so the 16-bit fields stay
        /// adjacent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr hwo, uint dev,
            ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr hwo);

        /// <summary>
        /// The same rate goes to ToneSynth, so its per-sample phase step matches what the device
        /// plays.
        /// </summary>
        private const int Rate = 48000;
        /// <summary>
        /// 960 frames / 48000 Hz = 0.02 s per block.
        /// </summary>
        private const int Frames = 960;        // 20 мс на блок
        /// <summary>
        /// Four blocks cap the queued audio at 4 × 20 ms = 80 ms.
        /// </summary>
        private const int Count = 4;

        public readonly ToneSynth Synth = new ToneSynth(Rate);
        /// <summary>
        /// Read once per block in Loop, so a change takes effect at the next block.
        /// </summary>
        public volatile float Volume = 0.8f;

        private IntPtr hWave;
        private readonly IntPtr[] hdr = new IntPtr[Count];
        private readonly IntPtr[] buf = new IntPtr[Count];
        /// <summary>
        /// Interleaved left/right samples for one block, reused for every refill.
        /// </summary>
        private readonly short[] scratch = new short[Frames * 2];
        private Thread thread;
        private volatile bool running;

        public bool Running { get { return running; } }

        public bool Start()
        {
            // A repeated Start does nothing and reports success.
            if (running) return true;
            var fmt = new WAVEFORMATEX {
                wFormatTag = 1, nChannels = 2, nSamplesPerSec = Rate,
                wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = Rate * 4
            };
            // WAVE_MAPPER: Windows сам направит в устройство по умолчанию.
            if (waveOutOpen(out hWave, uint.MaxValue, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0)
            { hWave = IntPtr.Zero; return false; }

            // 960 frames × 2 channels × 2 bytes = 3840 bytes per block.
            int bufBytes = Frames * 4;
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            for (int i = 0; i < Count; i++)
            {
                buf[i] = Marshal.AllocHGlobal(bufBytes);
                hdr[i] = Marshal.AllocHGlobal(hdrSize);
                var h = new WAVEHDR { lpData = buf[i], dwBufferLength = (uint)bufBytes };
                Marshal.StructureToPtr(h, hdr[i], false);
                waveOutPrepareHeader(hWave, hdr[i], (uint)hdrSize);
                var hh = (WAVEHDR)Marshal.PtrToStructure(hdr[i], typeof(WAVEHDR));
                // The done flag makes Loop's first pass see every block as free and fill it at
                // once.
                hh.dwFlags |= 1; // WHDR_DONE — готов к записи
                Marshal.StructureToPtr(hh, hdr[i], false);
            }
            // Set before the thread starts, or Loop's while check would exit immediately.
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "DualSenseRain PC audio" };
            thread.Start();
            return true;
        }

        private void Loop()
        {
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            while (running)
            {
                bool wrote = false;
                for (int i = 0; i < Count && running; i++)
                {
                    // Re-read from unmanaged memory each pass because the driver updates dwFlags
                    // there after playback.
                    var h = (WAVEHDR)Marshal.PtrToStructure(hdr[i], typeof(WAVEHDR));
                    if ((h.dwFlags & 1) == 0) continue; // ещё играет
                    float v = Volume;
                    for (int f = 0; f < Frames; f++)
                    {
                        float m = Synth.Next() * v;
                        // Summed voices times Volume can exceed 1; the clamp plus the 30000 scale
                        // keeps samples within the short range.
                        if (m > 1f) m = 1f; else if (m < -1f) m = -1f;
                        // The mono sample is written to both channels.
                        scratch[f * 2] = scratch[f * 2 + 1] = (short)(m * 30000f);
                    }
                    Marshal.Copy(scratch, 0, buf[i], scratch.Length);
                    // Clearing done makes later passes skip this block until the driver marks it
                    // played.
                    h.dwFlags &= ~1u;
                    Marshal.StructureToPtr(h, hdr[i], false);
                    waveOutWrite(hWave, hdr[i], (uint)hdrSize);
                    wrote = true;
                }
                // When every block is still queued, a 3 ms sleep is short against a 20 ms block.
                if (!wrote) Thread.Sleep(3); // все блоки в очереди — проспаться
            }
        }

        public void Dispose()
        {
            running = false;
            try { thread?.Join(300); } catch { }
            if (hWave != IntPtr.Zero)
            {
                // Reset returns queued blocks so their headers can be unprepared.
                waveOutReset(hWave);
                int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
                for (int i = 0; i < Count; i++)
                    if (hdr[i] != IntPtr.Zero)
                        waveOutUnprepareHeader(hWave, hdr[i], (uint)hdrSize);
                waveOutClose(hWave);
                hWave = IntPtr.Zero;
            }
            // Zero pointers are skipped, so this also runs when Start never allocated.
            for (int i = 0; i < Count; i++)
            {
                if (hdr[i] != IntPtr.Zero) { Marshal.FreeHGlobal(hdr[i]); hdr[i] = IntPtr.Zero; }
                if (buf[i] != IntPtr.Zero) { Marshal.FreeHGlobal(buf[i]); buf[i] = IntPtr.Zero; }
            }
        }
    }
}
