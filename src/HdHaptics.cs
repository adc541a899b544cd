/*
 * Mixes rumble, short transients, looped and one-shot vibration clips, speaker tones, game audio
 * and sound-driven haptics into one four-channel 48 kHz stream for a DualSense over USB. Game and
 * haptic audio are pushed in from other threads: PushGame and PushHaptic filter it, apply
 * automatic gain and store it in locked ring buffers, while Hit, PlayClip and the other entry
 * points queue events into locked lists. Start picks the device and one output path (native feed,
 * exclusive WASAPI or waveOut), and each path runs its own thread that repeatedly calls Fill to
 * drain all of these sources and build the next block of frames. Most entry points do nothing
 * until Start has set running. Dispose stops the thread and releases the native stream and the
 * waveOut buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DualSenseRain
{
    /// <summary>
    /// HD-хаптика DualSense по USB.
    ///
    /// Четырёхканальный поток 48 кГц, 16 бит (маска каналов FL, FR, BL, BR):
    ///   каналы 1–2 — динамик геймпада (звуки, клипы, игровой звук),
    ///   каналы 3–4 — вибромоторы (левый / правый).
    /// Вывод: свой нативный поток, иначе монопольный WASAPI, иначе waveOut.
    /// </summary>
    internal sealed class HdHaptics : IDisposable
    {
        /// <summary>
        /// Log sink shared by every instance; the default lambda discards messages, so logging
        /// stays silent until a caller assigns a handler.
        /// </summary>
        public static Action<string> Log = _ => { };

        public string DeviceName { get; private set; }
        public bool Running => running;

        // ───── короткое событие (удар, скольжение тона)
        private struct Transient
        {
            /// <summary>
            /// F2 above zero marks a glide toward F2, while Hit leaves it at zero. Pan runs from 0
            /// (left motor only) to 1 (right motor only).
            /// </summary>
            public float Amp, Freq, Decay, Noise, Pan, F2;
            /// <summary>
            /// A negative Age is a start delay in samples that counts up to zero before the event
            /// sounds. Phase is the oscillator angle, and Lp is the low-passed noise state for this
            /// event.
            /// </summary>
            public double Phase; public float Lp; public int Age;
        }
        /// <summary>
        /// Guards only the pending list. The active list is touched only inside Fill on the output
        /// thread, so it needs no lock.
        /// </summary>
        private readonly object sync = new object();
        private readonly List<Transient> pending = new List<Transient>();
        private readonly List<Transient> active = new List<Transient>();
        /// <summary>
        /// Speaker synth whose Next() is read once per frame in Fill and mixed into the speaker
        /// channel.
        /// </summary>
        public readonly ToneSynth Speaker = new ToneSynth(Rate);

        // ───── кусок игрового звука — в динамик геймпада

        private class Clip { public float[] S; public int Pos; public float Vol; public string Key; public int Fade = -1; }
        /// <summary>
        /// Managed speaker clips, capped at 12 by PlayClip and guarded by clipLock. On the native
        /// path clips go straight to NativeAudio and this list stays empty.
        /// </summary>
        private readonly List<Clip> clips = new List<Clip>();
        private readonly object clipLock = new object();
        /// <summary>
        /// Volume for speaker clips. It is applied in the managed mix and passed to the native
        /// mixer each pass of LoopNative.
        /// </summary>
        public volatile float ClipVolume = 1f;

        // ───── кусок вибрации — в моторы
        private class HClip { public float[] S; public int Pos; public float Amp; public float Pan; }
        /// <summary>
        /// One-shot motor clips, capped at 8 by PlayHapticClip and also guarded by clipLock.
        /// </summary>
        private readonly List<HClip> hclips = new List<HClip>();
        /// <summary>
        /// Fill copies the live clip lists into these fixed arrays under the lock, then mixes from
        /// the arrays without holding the lock. The array sizes match the list caps.
        /// </summary>
        private readonly Clip[] clipArr = new Clip[12];
        private readonly HClip[] hclipArr = new HClip[8];

        /// <summary>
        /// 480 frames is 10 ms at 48 kHz, so the four waveOut buffers queue about 40 ms of audio.
        /// </summary>
        private const int Rate = 48000, Channels = 4, FramesPerBuffer = 480, BufferCount = 4;
        /// <summary>
        /// waveOut sets this header flag when the device has finished a buffer. Loop refills only
        /// headers that carry it.
        /// </summary>
        private const uint WHDR_DONE = 1u;
        private readonly IntPtr[] headers = new IntPtr[BufferCount], data = new IntPtr[BufferCount];
        /// <summary>
        /// Interleaved 16-bit output for the waveOut and WASAPI paths. 16384 samples hold 4096
        /// four-channel frames.
        /// </summary>
        private readonly short[] scratch = new short[16384];
        /// <summary>
        /// Seed for the xorshift generator in Noise. It must be non-zero, because an all-zero
        /// xorshift state stays zero forever.
        /// </summary>
        private uint rng = 0x9E3779B9u;
        private readonly Random grainRnd = new Random();
        /// <summary>
        /// Set when only the speaker channels can be driven. Motor output is then written as zero,
        /// and haptic clips are refused.
        /// </summary>
        private volatile bool speakerOnly;
        private volatile WasapiOut wasapi;
        private bool warnedStereo;
        /// <summary>
        /// Endpoint id that FindDevice prefers. Start also falls back to it when the driver reports
        /// no id of its own.
        /// </summary>
        public string EndpointId = "";
        public bool AllowExclusive = true;       // выключается в настройках
        public volatile float Gain = 1f;
        /// <summary>
        /// True only while streaming with the motor channels live.
        /// </summary>
        public bool HapticsOk => running && !speakerOnly;
        /// <summary>
        /// True while the native feed or the exclusive WASAPI client owns the device.
        /// </summary>
        public bool Exclusive => wasapi != null || native;

        // ───── постоянный гул
        private volatile float targetLowL, targetLowR, targetHighL, targetHighR;

        // ───── зацикленная вибрация
        private volatile float[] loopS;
        /// <summary>
        /// Read position in loopS. It is advanced only on the output thread and reset by SetLoop
        /// when a different array is set.
        /// </summary>
        private int loopPos;
        /// <summary>
        /// Level the loop eases toward. It is zero after SetLoop(null), so the loop fades out
        /// instead of stopping abruptly.
        /// </summary>
        private volatile float loopTarget;
        /// <summary>
        /// Current loop level. It moves 0.05% of the remaining gap toward loopTarget each frame, a
        /// time constant of about 2000 frames (about 42 ms).
        /// </summary>
        private float loopAmp;

        // кольцо игрового звука
        private readonly float[] gameRing = new float[Rate];   // 1 с @48 кГц
        /// <summary>
        /// Float frames for the native feed, filled by Fill and passed to dsr_write 240 frames (960
        /// floats) at a time.
        /// </summary>
        private readonly float[] fout = new float[16384];        // интерливинг для нативного потока

        /// <summary>
        /// Holds up to one Fill request of game samples popped from gameRing, so a request can be
        /// at most 4096 frames.
        /// </summary>
        private readonly float[] gScratch = new float[4096];
        private readonly object gLock = new object();
        /// <summary>
        /// gHead indexes the oldest queued sample and gCount the number queued. Both are guarded by
        /// gLock.
        /// </summary>
        private int gHead, gCount;
        /// <summary>
        /// Set once the ring holds enough to start playback and cleared when it runs dry, so that
        /// playback after an underrun waits for a fresh cushion.
        /// </summary>
        private bool gPrimed;
        /// <summary>
        /// Highest absolute filtered game sample seen so far. This code only ever raises it.
        /// </summary>
        public float GamePeak;

        // ─────
        public float GameVolume = 1f;

        // ───── автоусиление игрового звука
        private float agcGain = 4f;
        /// <summary>
        /// Peak follower for the AGC. It jumps up to any larger sample instantly and otherwise
        /// shrinks by 0.99993 per sample, about 3.5% of its value after one second.
        /// </summary>
        private float agcEnv;
        /// <summary>
        /// Level the AGC aims the game audio envelope at. The gain is clamped between AgcMin and
        /// AgcMax.
        /// </summary>
        private const float AgcTarget = 0.42f;
        private const float AgcMax = 10f;
        private const float AgcMin = 0.25f;
        /// <summary>
        /// Last game sample played. When the ring runs short it is decayed toward zero instead of
        /// dropping to silence, which would click.
        /// </summary>
        private float lastGame;

        // фильтр верхних частот (300 Гц) для игрового звука
        private float hx1, hx2, hy1, hy2;
        /// <summary>
        /// Coefficients for the 300 Hz high-pass on game audio, computed once in the static
        /// constructor.
        /// </summary>
        private static readonly float hb0, hb1, hb2, ha1, ha2;
        // фильтр нижних частот (650 Гц) для звука→хаптики
        private static readonly float lb0, lb1, lb2, la1, la2;

        // кольцо звука→хаптики
        private readonly float[] hRing = new float[Rate];
        /// <summary>
        /// Holds up to one Fill request of popped haptic-audio samples.
        /// </summary>
        private readonly float[] hScratch = new float[4096];
        private readonly object hLock = new object();
        /// <summary>
        /// Head and count for hRing, guarded by hLock.
        /// </summary>
        private int hHead, hCount;
        private bool hPrimed;
        /// <summary>
        /// State of the one-pole DC blocker at the start of PushHaptic.
        /// </summary>
        private float hpPrev, hpOut;
        private float lx1, lx2, ly1, ly2;
        /// <summary>
        /// hEnv is the AGC peak follower, hEnvF tracks the high-band magnitude that drives the
        /// added texture, and hNoise is smoothed random noise.
        /// </summary>
        private float hEnv, hEnvF, hNoise;
        private double hPh;
        /// <summary>
        /// Gain for the sound-driven haptics, bounded between 0.7 and 16 inside PushHaptic.
        /// </summary>
        private float hAgc = 4f;
        /// <summary>
        /// Separate xorshift state, so that PushHaptic on the producer thread never shares rng with
        /// Fill on the output thread.
        /// </summary>
        private uint hapticRng = 0x01234567u;
        /// <summary>
        /// Running maximum of the synthesized haptic sample before AGC. This code only ever raises
        /// it.
        /// </summary>
        public float HapticPeak;

        /// <summary>
        /// Smoothed pan for the sound-driven haptics. It closes half the gap to GamePan on each
        /// Fill call, not on each frame.
        /// </summary>
        private float panNow = 0.5f;
        public volatile float HapticGameGain = 0.6f;
        public volatile float GamePan = 0.5f;
        /// <summary>
        /// Speaker level is (tone × SpeakerVolume + game × GameVolume) × SpeakerGain, worked out
        /// per frame in Fill.
        /// </summary>
        public volatile float SpeakerVolume = 0.6f;
        public volatile float SpeakerGain = 2.4f;

        /// <summary>
        /// waveOut handle. It stays non-zero only on the waveOut path and is what Start and Dispose
        /// check before freeing.
        /// </summary>
        private IntPtr hWave;
        private Thread thread;
        private volatile bool running;
        /// <summary>
        /// Phases of the 75 Hz and 160 Hz rumble oscillators, wrapped at 2π in Fill.
        /// </summary>
        private double phaseLow, phaseHigh;
        /// <summary>
        /// Smoothed rumble levels that follow the target fields set by SetContinuous.
        /// </summary>
        private float lowL, lowR, highL, highR;
        /// <summary>
        /// Set by StartNative and cleared when LoopNative ends or Dispose stops it. Fill uses it to
        /// pick the float output layout and to leave rumble and clips to the native side.
        /// </summary>
        private volatile bool native;

        // энергия слоёв за отчётный период
        private double eHit, eSnd, eLoop, eClip;
        /// <summary>
        /// Frame count for the squared-sum energy fields above. LoopNative turns them into RMS
        /// values for its 5-second report, then resets them.
        /// </summary>
        private long eN;

        /// <summary>
        /// Raises system timer resolution to 1 ms, so that Thread.Sleep(1) in LoopNative wakes
        /// close to on time.
        /// </summary>
        [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);
        /// <summary>
        /// Registers the thread with the multimedia class scheduler under a named task, for
        /// steadier audio timing.
        /// </summary>
        [DllImport("avrt.dll", CharSet = CharSet.Unicode)] private static extern IntPtr AvSetMmThreadCharacteristicsW(string task, ref uint index);
        [DllImport("avrt.dll")] private static extern bool AvRevertMmThreadCharacteristics(IntPtr h);
        [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();
        /// <summary>
        /// Used by EndpointOf to query a waveOut device's function instance id.
        /// </summary>
        [DllImport("winmm.dll")] private static extern int waveOutMessage(IntPtr hwo, uint msg, IntPtr dw1, IntPtr dw2);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveOutGetDevCapsW(UIntPtr id, ref WAVEOUTCAPSW caps, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr hwo, uint deviceId, ref WAVEFORMATEXTENSIBLE fmt, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr hwo);

        /// <summary>
        /// Pack = 1 keeps the fields back to back, matching the native WAVEFORMATEXTENSIBLE layout
        /// that waveOutOpen reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct WAVEFORMATEXTENSIBLE
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
            public ushort wValidBitsPerSample;
            public uint dwChannelMask;
            public Guid SubFormat;
        }

        /// <summary>
        /// Builds an extensible-format PCM description. 0xFFFE is WAVE_FORMAT_EXTENSIBLE, cbSize 22
        /// counts the extension bytes, and mask 0x33 selects front left/right and back left/right.
        /// For 48000 Hz and 4 channels, a block is 8 bytes and the byte rate is 384000 per second.
        /// </summary>
        internal static WAVEFORMATEXTENSIBLE Pcm16(int rate, int channels) => new WAVEFORMATEXTENSIBLE
        {
            wFormatTag = 0xFFFE,
            nChannels = (ushort)channels,
            nSamplesPerSec = (uint)rate,
            wBitsPerSample = 16,
            nBlockAlign = (ushort)(channels * 2),
            nAvgBytesPerSec = (uint)(rate * channels * 2),
            cbSize = 22,
            wValidBitsPerSample = 16,
            dwChannelMask = 0x33,
            SubFormat = new Guid("00000001-0000-0010-8000-00aa00389b71")
        };

        /// <summary>
        /// Managed mirror of the waveOut buffer header. Loop and Start copy it in and out of
        /// unmanaged memory with PtrToStructure and StructureToPtr.
        /// </summary>
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// Device capabilities record. szPname is a fixed 32-character inline string, and wChannels
        /// is the channel count that FindDevice scores on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WAVEOUTCAPSW
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
            public uint dwSupport;
        }

        /// <summary>
        /// Precomputes biquad coefficients with Q ≈ 0.707, where alpha = sin(w)/(2Q) is written as
        /// sin(w)/1.414. All coefficients are divided by a0 = 1 + alpha, so the difference
        /// equations in PushGame and PushHaptic subtract a1 and a2 directly.
        /// </summary>
        static HdHaptics()
        {
            // Low-pass at 650 Hz, used in PushHaptic to split the signal into a low band and a
            // high remainder.
            double wl = 2 * Math.PI * 650.0 / Rate;
            double cl = Math.Cos(wl);
            double al = Math.Sin(wl) / 1.414;
            double nl = 1d + al;
            lb0 = (float)((1d - cl) / 2d / nl);
            lb1 = (float)((1d - cl) / nl);
            lb2 = lb0;
            la1 = (float)(-2d * cl / nl);
            la2 = (float)((1d - al) / nl);

            // High-pass at 300 Hz, used in PushGame so the speaker gets the game audio without its
            // low end.
            double wh = 2 * Math.PI * 300.0 / Rate;
            double ch = Math.Cos(wh);
            double ah = Math.Sin(wh) / 1.414;
            double nh = 1d + ah;
            hb0 = (float)((1d + ch) / 2d / nh);
            hb1 = (float)(-(1d + ch) / nh);
            hb2 = hb0;
            ha1 = (float)(-2d * ch / nh);
            ha2 = (float)((1d - ah) / nh);
        }

        /// <summary>
        /// Sets the looping motor pattern. Passing the same array again only changes the level and
        /// keeps its position. A new array restarts at sample 0. Null keeps the old array but
        /// targets zero, so the loop fades out.
        /// </summary>
        public void SetLoop(float[] s, float amp)
        {
            if (s != null && s != loopS)
            {
                loopS = s;
                loopPos = 0;
            }
            // A negative amp is clamped to 0 and the level is not capped above. Fill eases loopAmp
            // toward this value.
            loopTarget = s == null ? 0f : Math.Max(0f, amp);
        }

        /// <summary>
        /// Queues a one-shot motor clip, mixed from the next Fill onward. It is ignored when not
        /// running, in speaker-only mode, or when 8 clips are already playing.
        /// </summary>
        public void PlayHapticClip(float[] s, float amp, float pan = 0.5f)
        {
            if (s == null || !running || speakerOnly) return;
            lock (clipLock)
            {
                if (hclips.Count < 8)
                    hclips.Add(new HClip { S = s, Amp = amp, Pan = pan });
            }
        }

        /// <summary>
        /// Plays a speaker clip. A non-null key means a new clip of the same key replaces the old
        /// one, which then fades out over 240 frames (5 ms). Unkeyed clips simply overlap.
        /// </summary>
        public void PlayClip(float[] s, float vol = 1f, string key = null)
        {
            if (s == null || !running) return;
            if (native)
            {
                // On the native path, keyed clips get an odd, non-zero id from the key's hash, and
                // unkeyed clips get 0.
                int id = key == null ? 0 : key.GetHashCode() | 1;
                try { NativeAudio.dsr_clip(s, s.Length, vol, id); } catch { }
                return;
            }
            lock (clipLock)
            {
                // Only clips not already fading are marked, so an existing fade keeps its
                // progress.
                if (key != null)
                {
                    for (int i = 0; i < clips.Count; i++)
                        if (clips[i].Key == key && clips[i].Fade < 0)
                            clips[i].Fade = 240;
                }
                // When 12 clips are live, the new one is dropped, but any older same-key clip
                // still fades.
                if (clips.Count < 12)
                    clips.Add(new Clip { S = s, Vol = vol, Key = key });
            }
        }

        /// <summary>
        /// Appends game audio for the speaker. It downmixes to mono, resamples to 48 kHz, applies
        /// the 300 Hz high-pass and the AGC, then writes into gameRing. src is treated as n
        /// interleaved samples across channels.
        /// </summary>
        public void PushGame(float[] src, int n, int channels, int rate)
        {
            if (n <= 0) return;
            channels = Math.Max(1, channels);
            int frames = n / channels;
            // Nearest-sample resampling: step is the input rate over 48 kHz. At 44100 Hz the step
            // is 0.91875, so some input frames are read twice. At 96000 Hz the step is 2, so every
            // other frame is skipped.
            double step = rate > 0 && rate != Rate ? rate / (double)Rate : 1d;
            lock (gLock)
            {
                double pos = 0d;
                while (pos < frames)
                {
                    int fi = (int)pos;
                    float v = 0f;
                    for (int c = 0; c < channels; c++)
                        v += src[fi * channels + c];
                    v /= channels;

                    // Direct-form biquad. The filter state persists across calls, so consecutive
                    // pushes filter as one continuous signal.
                    float y = hb0 * v + hb1 * hx1 + hb2 * hx2 - ha1 * hy1 - ha2 * hy2;
                    hx2 = hx1; hx1 = v;
                    hy2 = hy1; hy1 = y;
                    v = y;

                    float abs = v < 0f ? -v : v;
                    if (abs > GamePeak) GamePeak = abs;
                    agcEnv = abs > agcEnv ? abs : agcEnv * 0.99993f;
                    // The gain that would put the envelope at AgcTarget. For example, an envelope
                    // of 0.05 gives 8.4. A near-silent envelope asks for the maximum of 10.
                    float want = agcEnv > 0.0001f ? AgcTarget / agcEnv : AgcMax;
                    if (want > AgcMax) want = AgcMax;
                    else if (want < AgcMin) want = AgcMin;
                    // The gain drops at once when a loud passage would overshoot, but recovers
                    // only 0.003% of the gap per sample.
                    if (want < agcGain) agcGain = want;
                    else agcGain += (want - agcGain) * 3e-05f;

                    // The write position wraps around the one-second ring. When the ring is full,
                    // the oldest sample is overwritten by advancing the head.
                    int idx = (gHead + gCount) % gameRing.Length;
                    gameRing[idx] = v * agcGain;
                    if (gCount < gameRing.Length) gCount++;
                    else gHead = (gHead + 1) % gameRing.Length;
                    pos += step;
                }
                // Caps latency: once more than 180 ms is queued, the oldest samples are dropped so
                // only the newest 90 ms remain.
                int maxLag = 8640, keep = 4320;
                if (gCount > maxLag)
                {
                    int drop = gCount - keep;
                    gHead = (gHead + drop) % gameRing.Length;
                    gCount = keep;
                }
            }
        }

        /// <summary>
        /// Turns a mono audio stream into motor signal for the sound-driven haptics layer and
        /// appends it to hRing. It uses the same nearest-sample resampling as PushGame.
        /// </summary>
        public void PushHaptic(float[] src, int n, int rate)
        {
            if (n <= 0) return;
            double step = rate > 0 && rate != Rate ? rate / (double)Rate : 1d;
            lock (hLock)
            {
                double pos = 0d;
                while (pos < n)
                {
                    float v = src[(int)pos];
                    // One-pole DC blocker that removes any constant offset before filtering.
                    hpOut = 0.996f * (hpOut + v - hpPrev);
                    hpPrev = v;
                    v = hpOut;

                    // The 650 Hz low band becomes the base motor signal.
                    float low = lb0 * v + lb1 * lx1 + lb2 * lx2 - la1 * ly1 - la2 * ly2;
                    lx2 = lx1; lx1 = v;
                    ly2 = ly1; ly1 = low;

                    // The high band is not played directly. Its magnitude only drives the texture
                    // added below.
                    float high = v - low;
                    float highAbs = high < 0f ? -high : high;
                    // Asymmetric follower: it closes 30% of the gap per sample when rising and
                    // 0.4% when falling, so sharp high-frequency hits register at once and fade
                    // out smoothly.
                    hEnvF += (highAbs - hEnvF) * (highAbs > hEnvF ? 0.3f : 0.004f);
                    hapticRng ^= hapticRng << 13;
                    hapticRng ^= hapticRng >> 17;
                    hapticRng ^= hapticRng << 5;
                    // The xorshift output is mapped to [-1, 1) and low-passed, giving rough noise
                    // rather than hiss.
                    hNoise += ((hapticRng & 0xFFFFu) / 32768f - 1f - hNoise) * 0.04f;
                    hPh += 2 * Math.PI * 170 / Rate;
                    if (hPh > 2 * Math.PI) hPh -= 2 * Math.PI;
                    // Adds texture in proportion to the high-band envelope: mostly noise plus a
                    // little 170 Hz tone. A crisp sound with little low end still produces felt
                    // vibration this way.
                    low += hEnvF * (hNoise * 5f + 0.5f * (float)Math.Sin(hPh)) * 1.6f;

                    float abs = low < 0f ? -low : low;
                    if (abs > HapticPeak) HapticPeak = abs;
                    // The AGC peak follower releases by 0.99996 per sample, about 15% of its value
                    // left after one second.
                    hEnv = abs > hEnv ? abs : hEnv * 0.99996f;
                    // Targets a level of 0.7 with the gain bounded between 0.7 and 16. As in
                    // PushGame, the gain drops instantly and rises slowly.
                    float want = hEnv > 0.0001f ? 0.7f / hEnv : 16f;
                    if (want > 16f) want = 16f;
                    else if (want < 0.7f) want = 0.7f;
                    if (want < hAgc) hAgc = want;
                    else hAgc += (want - hAgc) * 2e-05f;

                    int idx = (hHead + hCount) % hRing.Length;
                    hRing[idx] = low * hAgc;
                    if (hCount < hRing.Length) hCount++;
                    else hHead = (hHead + 1) % hRing.Length;
                    pos += step;
                }
                // Tighter latency cap than the game ring: past 100 ms queued, only the newest 30
                // ms are kept, so vibration stays close to the sound that caused it.
                int maxLag = 4800, keep = 1440;
                if (hCount > maxLag)
                {
                    int drop = hCount - keep;
                    hHead = (hHead + drop) % hRing.Length;
                    hCount = keep;
                }
            }
        }

        /// <summary>
        /// Copies up to want samples into hScratch and returns how many. It returns 0 until 960
        /// samples (20 ms) have built up after a start or an underrun.
        /// </summary>
        private int PopHaptic(int want)
        {
            lock (hLock)
            {
                if (!hPrimed)
                {
                    if (hCount < 960) return 0;
                    hPrimed = true;
                }
                int n = Math.Min(want, hCount);
                for (int i = 0; i < n; i++)
                {
                    hScratch[i] = hRing[hHead];
                    hHead = (hHead + 1) % hRing.Length;
                }
                hCount -= n;
                // Draining the ring completely re-arms the priming threshold, so the next output
                // waits for a new 20 ms cushion rather than stuttering sample by sample.
                if (hCount == 0) hPrimed = false;
                return n;
            }
        }

        /// <summary>
        /// Same scheme as PopHaptic for game audio, with a larger 2400-sample (50 ms) cushion.
        /// </summary>
        private int PopGame(int want)
        {
            lock (gLock)
            {
                if (!gPrimed)
                {
                    if (gCount < 2400) return 0;
                    gPrimed = true;
                }
                int n = Math.Min(want, gCount);
                for (int i = 0; i < n; i++)
                {
                    gScratch[i] = gameRing[gHead];
                    gHead = (gHead + 1) % gameRing.Length;
                }
                gCount -= n;
                if (gCount == 0) gPrimed = false;
                return n;
            }
        }

        /// <summary>
        /// Leaves |x| up to 0.6 unchanged and bends larger values along a tanh knee that approaches
        /// 1. For example, x = 1.0 gives 0.6 + 0.4·tanh(1) ≈ 0.905.
        /// </summary>
        private static float Limit(float x)
        {
            float abs = x < 0f ? -x : x;
            if (abs <= 0.6f) return x;
            float y = 0.6f + 0.4f * (float)Math.Tanh((abs - 0.6f) / 0.4f);
            return x < 0f ? -y : y;
        }

        /// <summary>
        /// Opens the output and starts its thread, returning false if no device or no stream could
        /// be opened. A device with fewer than four channels is first tried through StartExclusive.
        /// If that fails, the four-channel waveOut stream is still opened, but in speaker-only
        /// mode.
        /// </summary>
        public bool Start()
        {
            // Calling again while running is a no-op that reports success.
            if (running) return true;
            // A stream lost earlier still holds its device and buffers.
            if (hWave != IntPtr.Zero) Dispose();

            // dev is a waveOut device index, and chans is the channel count that Windows reports
            // for it.
            int dev = FindDevice(EndpointId, out string name, out int chans);
            if (dev < 0)
            {
                Log("HD-хаптика: звуковое устройство DualSense не найдено (нужен USB-кабель; по Bluetooth Windows звук геймпада не отдаёт). Остаётся обычная вибрация.");
                return false;
            }
            // Cleared on each start, so a device reconfigured to four channels gets its motors
            // back.
            speakerOnly = false;

            if (chans < 4)
            {
                string ep = EndpointOf((uint)dev);
                if (string.IsNullOrEmpty(ep)) ep = EndpointId;
                string why = "нет id устройства";
                if (AllowExclusive && !string.IsNullOrEmpty(ep))
                {
                    // On success the native or WASAPI thread is already running, so the waveOut
                    // setup below is skipped.
                    if (StartExclusive(ep, out why))
                    {
                        DeviceName = name;
                        Log("HD-хаптика включена: «" + name + "», 4 канала монопольно (в Windows он стерео).");
                        return true;
                    }
                }
                else if (!AllowExclusive)
                {
                    why = "монопольный режим выключен в настройках";
                }
                if (!warnedStereo)
                {
                    warnedStereo = true;
                    Log(string.Format("HD-хаптика: «{0}» настроен в Windows как {1}-канальный, а 4 канала монопольно открыть не вышло ({2}). ", name, chans, why)
                        + "Вибромоторы — это каналы 3–4: включи Панель управления → Звук → Динамики (Wireless Controller) → Настроить → «Квадрафонические». Пока так — в геймпад идут только звуки динамика, вибрация обычная.");
                }
                // Falls through to waveOut with the motor channels muted.
                speakerOnly = true;
            }

            // The stream is always opened with four channels, even on a stereo-configured device
            // in speaker-only mode.
            var fmt = Pcm16(Rate, Channels);
            int res = waveOutOpen(out hWave, (uint)dev, ref fmt, IntPtr.Zero, IntPtr.Zero, 0u);
            if (res != 0)
            {
                Log(string.Format("HD-хаптика: не удалось открыть «{0}» (код {1}).", name, res));
                hWave = IntPtr.Zero;
                return false;
            }

            // 480 frames × 4 channels × 2 bytes = 3840 bytes per buffer.
            int bytes = FramesPerBuffer * Channels * 2;
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            for (int i = 0; i < BufferCount; i++)
            {
                data[i] = Marshal.AllocHGlobal(bytes);
                headers[i] = Marshal.AllocHGlobal(hdrSize);
                Marshal.StructureToPtr(new WAVEHDR { lpData = data[i], dwBufferLength = (uint)bytes, dwFlags = 0u }, headers[i], false);
                waveOutPrepareHeader(hWave, headers[i], (uint)hdrSize);
                // Marks each freshly prepared buffer as done, so Loop treats all four as free and
                // fills them on its first pass.
                var hdr = (WAVEHDR)Marshal.PtrToStructure(headers[i], typeof(WAVEHDR));
                hdr.dwFlags |= WHDR_DONE;
                Marshal.StructureToPtr(hdr, headers[i], false);
            }

            DeviceName = name;
            // running is set before the thread starts, because Loop exits as soon as it reads
            // false.
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "DualSenseRain HD haptics", Priority = ThreadPriority.AboveNormal };
            thread.Start();
            Log("HD-хаптика включена: «" + name + "».");
            return true;
        }

        /// <summary>
        /// Sets the steady rumble targets, each clamped to 0..1. Fill glides toward them by 0.2%
        /// per frame, and on the native path LoopNative passes them through to dsr_rumble.
        /// </summary>
        public void SetContinuous(float lowL, float lowR, float highL, float highR)
        {
            targetLowL = Clamp01(lowL);
            targetLowR = Clamp01(lowR);
            targetHighL = Clamp01(highL);
            targetHighR = Clamp01(highR);
        }

        /// <summary>
        /// Queues a decaying tone burst. Amp, noise and pan are clamped to 0..1, decay is at least
        /// 3 ms, and delay is converted to a negative Age in samples; for example, 0.22 s becomes
        /// -10560. The event is ignored when not running, when amp is 0.01 or below, or when 96
        /// events are already pending.
        /// </summary>
        public void Hit(float amp, float freq, float decay, float noise = 0f, float pan = 0.5f, float delay = 0f)
        {
            if (!running || amp <= 0.01f) return;
            lock (sync)
            {
                // Events go to pending under sync. Fill moves them to the active list, so callers
                // never touch the list being mixed.
                if (pending.Count < 96)
                    pending.Add(new Transient
                    {
                        Amp = Clamp01(amp), Freq = freq, Decay = Math.Max(0.003f, decay),
                        Noise = Clamp01(noise), Pan = Clamp01(pan),
                        Age = -(int)(Math.Max(0f, delay) * Rate)
                    });
            }
        }

        /// <summary>
        /// Like Hit, but the pitch slides from f0 to f1 over 2.5 decay times. f1 is floored at 1
        /// Hz, which keeps F2 positive and so marks the event as a glide.
        /// </summary>
        public void Glide(float amp, float f0, float f1, float decay, float noise = 0f, float pan = 0.5f, float delay = 0f)
        {
            if (!running || amp <= 0.01f) return;
            lock (sync)
            {
                if (pending.Count < 96)
                    pending.Add(new Transient
                    {
                        Amp = Clamp01(amp), Freq = f0, F2 = Math.Max(1f, f1), Decay = Math.Max(0.003f, decay),
                        Noise = Clamp01(noise), Pan = Clamp01(pan),
                        Age = -(int)(Math.Max(0f, delay) * Rate)
                    });
            }
        }

        /// <summary>
        /// Scatters n short hits across span seconds. Each hit lands in its own slot of span/n,
        /// offset by up to 80% of the slot, with 55–100% of amp and a frequency drawn uniformly
        /// from fLo to fHi.
        /// </summary>
        public void Grains(int n, float amp, float span, float fLo, float fHi, float pan = 0.5f, float delay = 0f, float decay = 0.006f)
        {
            if (!running || amp <= 0.01f || n <= 0) return;
            // For example, n = 4 over span 0.2 gives 50 ms slots, so grain 2 starts between 100
            // and 140 ms after delay.
            float step = span / n;
            for (int i = 0; i < n; i++)
            {
                double ra, rf, rt;
                // Random is not thread-safe, so draws are serialized. The lock is released before
                // Hit takes its own lock.
                lock (grainRnd)
                {
                    ra = grainRnd.NextDouble();
                    rf = grainRnd.NextDouble();
                    rt = grainRnd.NextDouble();
                }
                Hit(amp * (0.55f + 0.45f * (float)ra), fLo + (fHi - fLo) * (float)rf, decay, 0.35f, pan,
                    delay + step * i + step * 0.8f * (float)rt);
            }
        }

        /// <summary>
        /// Plays three 230 Hz taps stepping left, centre, right 0.22 s apart, then two low centred
        /// thumps at 70 and 62 Hz.
        /// </summary>
        public void SelfTest()
        {
            Hit(1f, 230f, 0.025f, 0f, 0f, 0f);
            Hit(1f, 230f, 0.025f, 0f, 0.5f, 0.22f);
            Hit(1f, 230f, 0.025f, 0f, 1f, 0.44f);
            Hit(1f, 70f, 0.09f, 0.1f, 0.5f, 0.75f);
            Hit(0.8f, 62f, 0.09f, 0.1f, 0.5f, 0.93f);
        }

        /// <summary>
        /// Tries the bundled native output on the given endpoint. On success it sets native and
        /// running and starts LoopNative. On failure err holds the reason or the HRESULT in hex.
        /// </summary>
        private bool StartNative(string ep, out string err)
        {
            err = null;
            if (!NativeAudio.Load())
            {
                err = "нет dsr_audio.dll";
                return false;
            }
            int hr;
            try
            {
                // The second argument is passed as-is to the native start routine.
                hr = NativeAudio.dsr_start(ep, 20);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            if (hr != 0)
            {
                err = string.Format("0x{0:X8}", hr);
                return false;
            }
            // Setting native before the thread starts makes every Fill from the first one produce
            // the float layout.
            native = true;
            running = true;
            thread = new Thread(LoopNative) { IsBackground = true, Name = "DualSenseRain HD feed", Priority = ThreadPriority.Highest };
            thread.Start();
            return true;
        }

        /// <summary>
        /// Feeds the native stream about once per millisecond. Each pass checks that the device is
        /// alive, pushes current clip gain and rumble targets, then tops up the native buffer. It
        /// also reports stats every 5 s and underruns at most once a minute.
        /// </summary>
        private void LoopNative()
        {
            int iter = 0;
            int underrunSince = Environment.TickCount;
            int underruns = 0;
            int statsSince = Environment.TickCount;
            // Without the 1 ms timer resolution, Sleep(1) can last much longer and the buffer
            // could drain between passes.
            try { timeBeginPeriod(1u); } catch { }
            while (running)
            {
                // A lost device clears running, so Start can open it again later.
                if (NativeAudio.dsr_alive() == 0)
                {
                    Log("HD-хаптика: звуковое устройство геймпада пропало — переподключусь позже.");
                    running = false;
                    break;
                }
                NativeAudio.dsr_clip_gain(ClipVolume);
                bool motors = !speakerOnly;
                // Steady rumble is produced natively from these targets, which is why Fill leaves
                // it out of the managed motor mix on this path.
                NativeAudio.dsr_rumble(motors ? targetLowL : 0f, motors ? targetLowR : 0f,
                    motors ? targetHighL : 0f, motors ? targetHighR : 0f, Gain);

                int chunks = 0;
                // Keeps at least 1680 frames (35 ms) queued, writing 240-frame (5 ms) blocks and
                // at most 16 blocks (80 ms) per pass.
                while (NativeAudio.dsr_buffered() < 1680 && chunks++ < 16)
                {
                    Fill(240);
                    NativeAudio.dsr_write(fout, 240);
                }

                // The report is printed only when verbose logging is on and the motors were active
                // or the power budget is cutting. The energy sums are reset either way.
                if (Environment.TickCount - statsSince > 5000)
                {
                    statsSince = Environment.TickCount;
                    try
                    {
                        NativeAudio.dsr_stats(out float peak, out float avg);
                        if (Plugin.Verbose && (peak > 0.02f || NativeAudio.dsr_power_k() < 0.99f))
                        {
                            // The energy fields hold sums of squares, so √(sum / frames) gives
                            // each layer's RMS before gain. Max avoids dividing by zero.
                            double cnt = Math.Max(1L, eN);
                            Log(string.Format("[моторы] за 5 с: пик {0:0.00}, средняя {1:0.00} | бюджет: множитель {2:0.00}, мощность {3:0.000} (порог 0.100) | гул: низ {4:0.00}, верх {5:0.00}, усиление {6:0.0}",
                                    peak, avg, NativeAudio.dsr_power_k(), NativeAudio.dsr_power_avg(), targetLowL, targetHighR, Gain)
                                + string.Format(" | до усиления: удары/текстуры {0:0.00}, клипы шагов {1:0.00}, езда {2:0.00}, звук→хаптика {3:0.00}",
                                    Math.Sqrt(eHit / cnt), Math.Sqrt(eClip / cnt), Math.Sqrt(eLoop / cnt), Math.Sqrt(eSnd / cnt)));
                        }
                        eHit = eSnd = eLoop = eClip = 0d;
                        eN = 0L;
                    }
                    catch { }
                }

                // Underrun counts are collected every 1000 passes, about once a second, and logged
                // only after a minute with at least one.
                if (++iter % 1000 == 0)
                {
                    underruns += NativeAudio.dsr_underruns();
                    if (underruns > 0 && Environment.TickCount - underrunSince > 60000)
                    {
                        Log(string.Format("HD-хаптика: за минуту {0} раз не успели подать вибрацию (паузы игры) — звуки динамика при этом не прерывались.", underruns));
                        underruns = 0;
                        underrunSince = Environment.TickCount;
                    }
                }
                Thread.Sleep(1);
            }
            try { timeEndPeriod(1u); } catch { }
            // Stops the native stream on exit, whether the loop ended by Dispose or by a lost
            // device.
            try { NativeAudio.dsr_stop(); } catch { }
            native = false;
        }

        /// <summary>
        /// Tries the native feed first, then an exclusive WASAPI client. The client is opened on
        /// the same thread that then feeds it with LoopWasapi. The caller waits until that thread
        /// reports the result of the open.
        /// </summary>
        private bool StartExclusive(string ep, out string err)
        {
            if (StartNative(ep, out err)) return true;
            Log("HD-хаптика: свой поток вывода недоступен (" + err + "), работаю по-старому.");

            var ready = new ManualResetEvent(false);
            string openErr = null;
            running = true;
            // running is already true, so LoopWasapi starts streaming immediately after a
            // successful open.
            thread = new Thread(() =>
            {
                WasapiOut w = null;
                try
                {
                    w = WasapiOut.OpenExclusive(ep, Rate, Channels, out openErr);
                }
                catch (Exception ex)
                {
                    openErr = ex.Message;
                }
                // Published before ready is set, so the waiting caller sees the client as soon as
                // the wait returns.
                wasapi = w;
                ready.Set();
                if (w != null) LoopWasapi(w);
            })
            { IsBackground = true, Name = "DualSenseRain HD haptics (WASAPI)", Priority = ThreadPriority.Highest };
            thread.Start();
            // Waits up to 3 s for the open. On failure it clears running and joins the thread. Once
            // signalled, the event is no longer touched by the thread and is released.
            if (ready.WaitOne(3000)) ready.Dispose();
            err = openErr ?? "таймаут";
            if (wasapi != null) return true;

            // On a failed or timed-out open, clearing running makes a late-opened client's loop
            // exit at once.
            running = false;
            try { thread.Join(500); } catch { }
            thread = null;
            return false;
        }

        /// <summary>
        /// Event-driven exclusive loop: it waits up to 200 ms for the device to request data, fills
        /// exactly one device buffer, and writes it. A timeout just re-checks running. A failed
        /// write means the device is gone.
        /// </summary>
        private void LoopWasapi(WasapiOut w)
        {
            int frames = w.BufferFrames;
            uint taskIndex = 0u;
            IntPtr task = IntPtr.Zero;
            // Joins the "Pro Audio" scheduling class. A failure here is ignored, and streaming
            // continues at normal scheduling.
            try { task = AvSetMmThreadCharacteristicsW("Pro Audio", ref taskIndex); } catch { }
            while (running)
            {
                if (w.Wait(200))
                {
                    Fill(frames);
                    if (!w.Write(scratch, frames))
                    {
                        Log(string.Format("HD-хаптика: звуковое устройство геймпада пропало (0x{0:X8}) — переподключусь позже.", w.LastHr));
                        running = false;
                        break;
                    }
                }
            }
            // Cleared before the client is disposed, so Exclusive goes false and no one sees a
            // disposed client.
            wasapi = null;
            w.Dispose();
            if (task != IntPtr.Zero)
            {
                try { AvRevertMmThreadCharacteristics(task); } catch { }
            }
        }

        /// <summary>
        /// waveOut feed: polls the four headers, refills each buffer the device has returned as
        /// done and submits it again. It sleeps 2 ms only when a whole pass found nothing to fill.
        /// </summary>
        private void Loop()
        {
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            while (running)
            {
                bool wrote = false;
                for (int i = 0; i < BufferCount && running; i++)
                {
                    // The driver updates dwFlags in unmanaged memory, so the header is re-read
                    // from memory on every check.
                    var hdr = (WAVEHDR)Marshal.PtrToStructure(headers[i], typeof(WAVEHDR));
                    if ((hdr.dwFlags & WHDR_DONE) != 0u)
                    {
                        Fill(FramesPerBuffer);
                        Marshal.Copy(scratch, 0, data[i], FramesPerBuffer * Channels);
                        // The done flag is cleared before the header goes back to the driver, so
                        // this buffer is not refilled again until the device returns it.
                        hdr.dwFlags &= ~WHDR_DONE;
                        Marshal.StructureToPtr(hdr, headers[i], false);
                        // A refused buffer never comes back done: the device is gone (cable out),
                        // so the stream stops and Start opens it again later.
                        if (waveOutWrite(hWave, headers[i], (uint)hdrSize) != 0)
                        {
                            Log("HD-хаптика: звуковое устройство геймпада пропало — переподключусь позже.");
                            running = false;
                            break;
                        }
                        wrote = true;
                    }
                }
                if (!wrote) Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Produces frames of output into scratch or fout. It drains pending transients and the two
        /// audio rings, prunes and snapshots clips, then per frame mixes the motor layers (rumble,
        /// transients, sound haptics, loop, motor clips) and the speaker layers (tone, game audio,
        /// clips). frames must not exceed 4096, which is the scratch-array capacity.
        /// </summary>
        private void Fill(int frames)
        {
            lock (sync)
            {
                if (pending.Count > 0)
                {
                    active.AddRange(pending);
                    pending.Clear();
                }
            }

            const double stepLow = 2 * Math.PI * 75 / Rate;
            const double stepHigh = 2 * Math.PI * 160 / Rate;
            const float smooth = 0.002f;
            float gain = Gain;
            // Either pop can return fewer samples than frames. Frames past gameN use the decaying
            // last game sample, and frames past hapN get no sound-haptics.
            int gameN = PopGame(frames);
            int hapN = PopHaptic(frames);
            int clipN = 0, hclipN = 0;

            lock (clipLock)
            {
                // Finished clips and clips whose fade has reached zero are removed here, one Fill
                // after they go silent.
                for (int i = clips.Count - 1; i >= 0; i--)
                    if (clips[i].Pos >= clips[i].S.Length || clips[i].Fade == 0)
                        clips.RemoveAt(i);
                for (int i = hclips.Count - 1; i >= 0; i--)
                    if (hclips[i].Pos >= hclips[i].S.Length)
                        hclips.RemoveAt(i);
                // On the native path clips are mixed natively, so clipN stays 0 and the speaker
                // loop below sees none.
                if (!native)
                    for (int i = 0; i < clips.Count && clipN < clipArr.Length; i++)
                        clipArr[clipN++] = clips[i];
                for (int i = 0; i < hclips.Count && hclipN < hclipArr.Length; i++)
                    hclipArr[hclipN++] = hclips[i];
            }

            float clipVol = ClipVolume;
            float hapGain = HapticGameGain;
            panNow += (GamePan - panNow) * 0.5f;
            // Equal-power-free pan law: both sides get full level at 0.5, and the far side falls
            // to zero at the edge. For example, pan 0.25 gives left 1 and right 0.5.
            float sndL = Math.Min(1f, 2f * (1f - panNow));
            float sndR = Math.Min(1f, 2f * panNow);
            bool motors = !speakerOnly;
            float gameVol = GameVolume;

            for (int x = 0; x < frames; x++)
            {
                // One-pole smoothing at 0.2% per frame, about a 10 ms time constant, so
                // SetContinuous steps do not click.
                lowL += (targetLowL - lowL) * smooth;
                lowR += (targetLowR - lowR) * smooth;
                highL += (targetHighL - highL) * smooth;
                highR += (targetHighR - highR) * smooth;
                phaseLow += stepLow;
                if (phaseLow > 2 * Math.PI) phaseLow -= 2 * Math.PI;
                phaseHigh += stepHigh;
                if (phaseHigh > 2 * Math.PI) phaseHigh -= 2 * Math.PI;
                float sinLow = (float)Math.Sin(phaseLow);
                float sinHigh = (float)Math.Sin(phaseHigh);

                // Left empty on the native path, because dsr_rumble already drives the steady
                // rumble there.
                float left = native ? 0f : lowL * sinLow + highL * sinHigh * 0.7f;
                float right = native ? 0f : lowR * sinLow + highR * sinHigh * 0.7f;
                float beforeHits = left;

                for (int i = active.Count - 1; i >= 0; i--)
                {
                    Transient t = active[i];
                    // A delayed event only counts its Age up toward zero and contributes nothing
                    // yet.
                    if (t.Age < 0)
                    {
                        t.Age++;
                        active[i] = t;
                        continue;
                    }
                    float age = t.Age / (float)Rate;
                    // Exponential decay with a 1 ms linear fade-in, so the first sample is zero
                    // and the burst starts without a click.
                    float env = (float)Math.Exp(-age / t.Decay);
                    if (age < 0.001f) env *= age / 0.001f;
                    // The event is dropped once the envelope falls below 0.002, about 6.2 decay
                    // times. With decay 0.025 that is roughly 155 ms.
                    if (env < 0.002f && age > 0.001f)
                    {
                        active.RemoveAt(i);
                        continue;
                    }
                    // Linear pitch slide that holds at F2 after 2.5 decay times. Hit events keep a
                    // fixed Freq.
                    float freq = t.F2 > 0f ? t.Freq + (t.F2 - t.Freq) * Math.Min(1f, age / (t.Decay * 2.5f)) : t.Freq;
                    t.Phase += 2 * Math.PI * freq / Rate;
                    float tone = (float)Math.Sin(t.Phase);
                    // Each event low-passes the shared noise at 6% per sample, and the ×3.2
                    // restores some of the level that the smoothing removes. The Noise weight
                    // crossfades between tone and noise.
                    t.Lp += (Noise() - t.Lp) * 0.06f;
                    float noise = t.Lp * 3.2f;
                    float v = t.Amp * env * (tone * (1f - t.Noise) + noise * t.Noise);
                    left += v * Math.Min(1f, 2f * (1f - t.Pan));
                    right += v * Math.Min(1f, 2f * t.Pan);
                    t.Age++;
                    active[i] = t;
                }
                float afterHits = left;
                // Only the energy that transients added is measured. Fields are accumulated here
                // and reset by LoopNative.
                eHit += (afterHits - beforeHits) * (afterHits - beforeHits);

                if (x < hapN)
                {
                    float h = hScratch[x] * hapGain;
                    left += h * sndL;
                    right += h * sndR;
                    eSnd += h * h;
                }

                float[] loop = loopS;
                // The level is eased every frame, even when the loop is silent, so a later SetLoop
                // fades in from the current level.
                loopAmp += (loopTarget - loopAmp) * 0.0005f;
                // The loop is skipped in speaker-only mode. The position wraps when it reaches the
                // end, and an array swapped in mid-play restarts from 0 on the next frame.
                if (loop != null && loop.Length != 0 && loopAmp > 0.001f && motors)
                {
                    if (loopPos >= loop.Length) loopPos = 0;
                    float l = loop[loopPos++] * loopAmp;
                    left += l;
                    right += l;
                    eLoop += l * l;
                }

                float beforeClips = left;
                for (int i = 0; i < hclipN; i++)
                {
                    HClip hc = hclipArr[i];
                    if (hc.Pos < hc.S.Length)
                    {
                        float v = hc.S[hc.Pos++] * hc.Amp;
                        // Motor clips are cut to about 0.3 s: after 12000 samples (0.25 s) they
                        // fade linearly over 2400 samples (50 ms), and the fade then jumps to the
                        // end so the next Fill removes them.
                        if (hc.Pos > 12000)
                        {
                            float fade = 1f - (hc.Pos - 12000) / 2400f;
                            if (fade <= 0f)
                            {
                                hc.Pos = hc.S.Length;
                                fade = 0f;
                            }
                            v *= fade;
                        }
                        left += v * Math.Min(1f, 2f * (1f - hc.Pan));
                        right += v * Math.Min(1f, 2f * hc.Pan);
                    }
                }
                eClip += (left - beforeClips) * (left - beforeClips);
                eN++;

                // The native side gets the motor mix unclipped, while the 16-bit paths soft-clip
                // it after gain.
                if (native)
                {
                    left *= gain;
                    right *= gain;
                }
                else
                {
                    left = SoftClip(left * gain);
                    right = SoftClip(right * gain);
                }

                float game;
                if (x < gameN)
                {
                    game = gScratch[x];
                    lastGame = game;
                }
                else
                {
                    // Without fresh game audio, the last sample shrinks by 3% per frame; after 100
                    // frames it is below 5% of its value.
                    game = lastGame *= 0.97f;
                }

                float clipSum = 0f;
                for (int i = 0; i < clipN; i++)
                {
                    Clip c = clipArr[i];
                    // Clips that ended or finished fading within this Fill are skipped until the
                    // next prune.
                    if (c.Pos < c.S.Length && c.Fade != 0)
                    {
                        float v = c.S[c.Pos++] * c.Vol;
                        // A fading clip is scaled by Fade/240, which steps down by one each frame
                        // until the clip is silent.
                        if (c.Fade > 0)
                        {
                            v *= c.Fade / 240f;
                            c.Fade--;
                        }
                        clipSum += v;
                    }
                }

                // o is the first of this frame's four interleaved slots.
                int o = x * Channels;
                if (native)
                {
                    // On the native path only channel 1 carries the speaker, and the clips are
                    // mixed natively.
                    fout[o] = (Speaker.Next() * SpeakerVolume + game * gameVol) * SpeakerGain;
                    fout[o + 1] = 0f;
                    fout[o + 2] = motors ? left : 0f;
                    fout[o + 3] = motors ? right : 0f;
                }
                else
                {
                    // The speaker sum is limited and written to both front channels. 30000 keeps
                    // the limited peak (below 1) inside the 16-bit range.
                    float spk = Limit((Speaker.Next() * SpeakerVolume + game * gameVol) * SpeakerGain + clipSum * clipVol);
                    scratch[o] = (short)(spk * 30000f);
                    scratch[o + 1] = (short)(spk * 30000f);
                    // Motor channels are zeroed in speaker-only mode. SoftClip keeps them within
                    // ±1, so ×32000 cannot overflow a short.
                    scratch[o + 2] = motors ? (short)(left * 32000f) : (short)0;
                    scratch[o + 3] = motors ? (short)(right * 32000f) : (short)0;
                }
            }
        }

        /// <summary>
        /// xorshift32 step with shifts 13, 17 and 5. The low 16 bits are mapped to [-1, 1).
        /// </summary>
        private float Noise()
        {
            rng ^= rng << 13;
            rng ^= rng >> 17;
            rng ^= rng << 5;
            return (rng & 0xFFFFu) / 32768f - 1f;
        }

        /// <summary>
        /// Values outside ±1 are clamped. Inside, the curve subtracts 0.1·x³, which gently
        /// compresses near the limits; for example, 0.5 becomes 0.4875.
        /// </summary>
        private static float SoftClip(float x)
        {
            if (x > 1f) return 1f;
            if (x < -1f) return -1f;
            return x - x * x * x / 3f * 0.3f;
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>
        /// Picks the waveOut device most likely to be the controller and returns its index, or -1
        /// if none. A device whose endpoint GUID matches scores 10, a name containing "dualsense"
        /// scores 3, and "wireless contr" scores 2. Each match gets +1 with four or more channels.
        /// On a tie, the lower index wins.
        /// </summary>
        private static int FindDevice(string endpoint, out string name, out int chans)
        {
            name = null;
            chans = 0;
            uint count = waveOutGetNumDevs();
            int best = -1;
            int bestScore = 0;
            // Only the GUID in braces is compared, so different full id formats of the same
            // endpoint still match.
            string wanted = GuidPart(endpoint);
            var found = new List<string>();
            for (uint i = 0u; i < count; i++)
            {
                var caps = default(WAVEOUTCAPSW);
                if (waveOutGetDevCapsW((UIntPtr)i, ref caps, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPSW))) != 0)
                    continue;
                string pname = caps.szPname ?? "";
                string lower = pname.ToLowerInvariant();
                int score = 0;
                // For example, a stereo "DualSense Wireless Controller" scores 3, a four-channel
                // one scores 4, and an endpoint match with four channels scores 11.
                if (wanted != null && GuidPart(EndpointOf(i)) == wanted) score = 10;
                else if (lower.Contains("dualsense")) score = 3;
                else if (lower.Contains("wireless contr")) score = 2;
                if (score > 0 && caps.wChannels >= 4) score++;
                if (score > 0) found.Add(string.Format("#{0} «{1}» {2}к", i, pname, caps.wChannels));
                if (score > bestScore)
                {
                    bestScore = score;
                    best = (int)i;
                    name = pname;
                    chans = caps.wChannels;
                }
            }
            // Candidates are logged only when more than one matched, showing which index was
            // chosen and whether it was chosen by endpoint id.
            if (found.Count > 1)
                Log("HD-хаптика: найдено несколько звуковых устройств DualSense: " + string.Join(", ", found)
                    + string.Format(". Выбрано #{0}", best) + (bestScore >= 10 ? " (по GameInput)." : "."));
            return best;
        }

        /// <summary>
        /// Asks the driver for the device's function instance id in two steps: first its size in
        /// bytes, then the string. The device index is passed in place of a handle. Any failure, or
        /// a size outside 1..4096, yields null.
        /// </summary>
        private static string EndpointOf(uint dev)
        {
            const uint DRV_QUERYFUNCTIONINSTANCEID = 0x811;
            const uint DRV_QUERYFUNCTIONINSTANCEIDSIZE = 0x812;
            IntPtr sizePtr = Marshal.AllocHGlobal(8);
            IntPtr buf = IntPtr.Zero;
            try
            {
                Marshal.WriteInt64(sizePtr, 0L);
                if (waveOutMessage((IntPtr)(long)dev, DRV_QUERYFUNCTIONINSTANCEIDSIZE, sizePtr, IntPtr.Zero) != 0)
                    return null;
                int size = Marshal.ReadInt32(sizePtr);
                // Guards against a bogus size before allocating the unmanaged buffer.
                if (size <= 0 || size > 4096) return null;
                buf = Marshal.AllocHGlobal(size);
                if (waveOutMessage((IntPtr)(long)dev, DRV_QUERYFUNCTIONINSTANCEID, buf, (IntPtr)size) != 0)
                    return null;
                // The id is read as a null-terminated UTF-16 string.
                return Marshal.PtrToStringUni(buf);
            }
            catch
            {
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(sizePtr);
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Returns the last {...} segment of an id in lowercase. For example, "x{A}y{B}" gives
        /// "{b}". An id without a brace pair is returned whole in lowercase, and null or empty
        /// input gives null.
        /// </summary>
        private static string GuidPart(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            int end = id.LastIndexOf('}');
            // Searches for '{' only before the last '}', so a stray brace after the closing one
            // does not count.
            int start = end > 0 ? id.LastIndexOf('{', end) : -1;
            if (start < 0) return id.ToLowerInvariant();
            return id.Substring(start, end - start + 1).ToLowerInvariant();
        }

        /// <summary>
        /// Stops whichever path is active and frees the stream. It is called again by Start before
        /// reopening a lost waveOut stream, so every release is guarded and zeroes what it freed.
        /// </summary>
        public void Dispose()
        {
            running = false;
            // Waits at most 500 ms for the feed thread to see running cleared.
            try { thread?.Join(500); } catch { }
            if (native)
            {
                try { NativeAudio.dsr_stop(); } catch { }
                native = false;
            }
            if (hWave != IntPtr.Zero)
            {
                // Reset returns any queued buffers, so the headers can be unprepared before the
                // handle is closed.
                waveOutReset(hWave);
                int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
                for (int i = 0; i < BufferCount; i++)
                    if (headers[i] != IntPtr.Zero)
                        waveOutUnprepareHeader(hWave, headers[i], (uint)hdrSize);
                waveOutClose(hWave);
                hWave = IntPtr.Zero;
            }
            // Unmanaged memory is freed only after the device has let go of the buffers.
            for (int i = 0; i < BufferCount; i++)
            {
                if (headers[i] != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(headers[i]);
                    headers[i] = IntPtr.Zero;
                }
                if (data[i] != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(data[i]);
                    data[i] = IntPtr.Zero;
                }
            }
        }
    }
}
