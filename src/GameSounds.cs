using System;
using System.IO;

namespace DualSenseRain
{
    /// <summary>
    /// WAV из кеша звуков игры → моно float, и подготовка клипа для динамика геймпада.
    /// </summary>
    internal static class GameSounds
    {
        /// <summary>
        /// Reads a PCM WAV (8/16/24/32-bit integer or 32-bit float; format tag 1, 3 or 0xFFFE
        /// extensible; any channel count), averages the channels to mono in −1..1 and resamples
        /// linearly to rate. Null on any failure.
        /// </summary>
        public static float[] LoadWav(string path, int rate)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (b.Length < 12 || BitConverter.ToUInt32(b, 0) != 0x46464952u || BitConverter.ToUInt32(b, 8) != 0x45564157u)
                    return null;   // не RIFF/WAVE
                int tag = 0, ch = 0, srcRate = 0, align = 0, bits = 0;
                int data = -1, dataLen = 0;
                // Чанки: 4 байта имени, 4 байта размера, тело с выравниванием до чётного.
                for (int p = 12; p + 8 <= b.Length; )
                {
                    uint id = BitConverter.ToUInt32(b, p);
                    int size = BitConverter.ToInt32(b, p + 4);
                    int body = p + 8;
                    if (id == 0x20746D66u && size >= 16)          // "fmt "
                    {
                        tag = BitConverter.ToUInt16(b, body);
                        ch = BitConverter.ToUInt16(b, body + 2);
                        srcRate = BitConverter.ToInt32(b, body + 4);
                        align = BitConverter.ToUInt16(b, body + 12);
                        bits = BitConverter.ToUInt16(b, body + 14);
                        // Extensible: the real tag is the first two bytes of SubFormat.
                        if (tag == 0xFFFE && size >= 40) tag = BitConverter.ToUInt16(b, body + 24);
                    }
                    else if (id == 0x61746164u)                 // "data"
                    {
                        data = body;
                        // A size past the end (an unfinished file) is cut to what is there.
                        dataLen = size < 0 || size > b.Length - body ? b.Length - body : size;
                        break;
                    }
                    if (size < 0) return null;
                    p = body + size + (size & 1);
                }
                int bps = bits / 8;
                if (data < 0 || ch <= 0 || srcRate <= 0 || rate <= 0 || align < ch * bps) return null;
                if (!(tag == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) && !(tag == 3 && bits == 32))
                    return null;

                int n = dataLen / align;
                var mono = new float[n];
                for (int i = 0; i < n; i++)
                {
                    int o = data + i * align;
                    float sum = 0f;
                    for (int c = 0; c < ch; c++, o += bps)
                    {
                        if (tag == 3) sum += BitConverter.ToSingle(b, o);
                        else if (bits == 8) sum += (b[o] - 128) / 128f;
                        else if (bits == 16) sum += BitConverter.ToInt16(b, o) / 32768f;
                        else if (bits == 24) sum += ((b[o] | b[o + 1] << 8 | b[o + 2] << 16) << 8 >> 8) / 8388608f;
                        else sum += BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    mono[i] = sum / ch;
                }
                if (srcRate == rate || n == 0) return mono;

                // Линейная интерполяция между соседними исходными отсчётами.
                int m = (int)((long)n * rate / srcRate);
                var res = new float[m];
                double step = (double)srcRate / rate;
                for (int i = 0; i < m; i++)
                {
                    double pos = i * step;
                    int k = (int)pos;
                    float f = (float)(pos - k);
                    float a = mono[k], bb = k + 1 < n ? mono[k + 1] : a;
                    res[i] = a + (bb - a) * f;
                }
                return res;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Speaker clip: the DC offset (mean) is removed and the peak normalised to 0.5. HdHaptics
        /// mixes clips at 48 kHz into Limit, which is linear up to 0.6, so one clip at full volume
        /// passes undistorted and leaves headroom for the synth and game sound. A silent clip stays
        /// silent. Returns a new array.
        /// </summary>
        public static float[] ForSpeaker(float[] samples)
        {
            var o = new float[samples.Length];
            double mean = 0d;
            foreach (float v in samples) mean += v;
            if (samples.Length > 0) mean /= samples.Length;
            float peak = 0f;
            for (int i = 0; i < o.Length; i++)
            {
                o[i] = (float)(samples[i] - mean);
                float abs = o[i] < 0f ? -o[i] : o[i];
                if (abs > peak) peak = abs;
            }
            if (peak > 1e-6f)
            {
                float k = 0.5f / peak;
                for (int i = 0; i < o.Length; i++) o[i] *= k;
            }
            return o;
        }
    }
}
