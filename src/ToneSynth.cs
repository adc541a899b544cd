using System;
using System.Collections.Generic;

namespace DualSenseRain
{
    /// <summary>
    /// Генератор тонов для динамика контроллера: короткие синусы и меандры
    /// с переходом частоты, с огибающей и примесью шума.
    /// </summary>
    internal sealed class ToneSynth
    {
        /// <summary>
        /// One sounding tone. It is a struct, so every change made to a local copy must be written
        /// back into the list.
        /// </summary>
        private struct Voice
        {
            public double Phase;
            /// <summary>Начальная и конечная частота перехода.</summary>
            public float F0, F1;
            public float Amp, Dur;
            /// <summary>Доля шума (0 — чистый синус, 1 — только шум).</summary>
            public float Noise;
            public float Attack;
            /// <summary>
            /// Age counts played samples and Delay counts samples still to wait. Age does not
            /// advance while Delay is above zero, so the envelope starts only after the delay.
            /// </summary>
            public int Age, Delay;
            /// <summary>Меандр вместо синуса — для резких щелчков.</summary>
            public bool Square;
        }

        private readonly int rate;
        private readonly object sync = new object();
        private readonly List<Voice> pending = new List<Voice>();
        private readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Xorshift state. The shift-xor steps never turn a nonzero state into zero, so it must not
        /// start at zero.
        /// </summary>
        private uint rng = 0x2545F491;

        public ToneSynth(int rate) { this.rate = rate; }

        /// <summary>
        /// Called from game threads. Only the pending list is shared with the audio thread, and it
        /// is touched only under the lock. Delay is given in seconds and becomes samples: 0.06 s at
        /// rate 48000 is 2880 samples.
        /// </summary>
        public void Tone(float f0, float f1, float dur, float amp,
                         float delay = 0f, float noise = 0f,
                         bool square = false, float attack = 0.004f)
        {
            lock (sync)
            {
                // Аудиопоток может отстать от событий — не копим
                // прошлое, которое потом прозвучит разом.
                if (pending.Count > 48) return;
                // Dur and Attack have floors because Next divides by both; a duration of 0 would
                // make k = tt / 0.
                pending.Add(new Voice {
                    F0 = f0, F1 = f1,
                    Dur = Math.Max(0.005f, dur),
                    Amp = amp, Noise = noise, Square = square,
                    Delay = (int)(delay * rate),
                    Attack = Math.Max(0.001f, attack)
                });
            }
        }

        /// <summary>
        /// Produces one mono sample. Call it from one thread only, because the voices list is not
        /// locked. The output is the plain sum of all voices and can go past ±1; clamping is left
        /// to the caller.
        /// </summary>
        public float Next()
        {
            if (pending.Count > 0)
            {
                lock (sync) { voices.AddRange(pending); pending.Clear(); }
            }
            if (voices.Count == 0) return 0f;
            float sum = 0f;
            // Walks backwards so RemoveAt does not skip the next voice.
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                var v = voices[i];
                if (v.Delay > 0) { v.Delay--; voices[i] = v; continue; }
                float tt = (float)v.Age / rate;
                if (tt >= v.Dur) { voices.RemoveAt(i); continue; }
                float k = tt / v.Dur;
                // Linear glide over the duration: at k = 0.5, a 600→1500 Hz tone is at 1050 Hz.
                float freq = v.F0 + (v.F1 - v.F0) * k;
                v.Phase += 2 * Math.PI * freq / rate;
                // Keeps the phase within one cycle so it stays small over long tones. One
                // subtraction is enough while freq stays below rate.
                if (v.Phase > 2 * Math.PI) v.Phase -= 2 * Math.PI;
                // A linear attack times a squared decay over the whole duration. With Attack 0.004
                // s, the ramp lasts 192 samples at 48000 Hz, and at half the duration the level is
                // 0.25.
                float env = (tt < v.Attack ? tt / v.Attack : 1f) * (1f - k) * (1f - k);
                float s = (float)Math.Sin(v.Phase);
                // Меандр резче синуса — для щелчков.
                if (v.Square) s = s > 0f ? 0.6f : -0.6f;
                float no = 0f;
                if (v.Noise > 0f)
                {
                    rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5;
                    // Maps the low 16 bits to roughly -1..+1.
                    no = (rng & 0xFFFF) / 32768f - 1f;
                }
                // Noise crossfades with the tone rather than adding to it, so Amp stays the peak
                // level at any Noise value.
                sum += v.Amp * env * (s * (1f - v.Noise) + no * v.Noise);
                v.Age++;
                voices[i] = v;
            }
            return sum;
        }

        // ---- наборы событий боя ---------------------------------------

        /// <summary>Взмах оружия: короткий свист на спаде.</summary>
        public void Swing(float k)
        {
            // k scales the effect. At k = 1 the whistle glides 1000→350 Hz over 0.17 s at
            // amplitude 0.46. The thud is added only above k = 0.35.
            Tone(1500 - 500 * k, 500 - 150 * k, 0.09f + 0.08f * k, 0.28f + 0.18f * k, 0f, 0.85f, false, 0.015f);
            if (k > 0.35f)
                Tone(420, 260, 0.07f, 0.22f * k, 0.06f, 0.3f, false, 0.004f); // гул удара
        }

        /// <summary>Выстрел первичной атаки: резкий щелчок и короткий гул.</summary>
        public void Shot(float k)
        {
            Tone(2200 - 600 * k, 600, 0.04f + 0.03f * k, 0.3f + 0.15f * k, 0f, 0.55f, false, 0.001f);
            Tone(700, 320, 0.05f, 0.18f + 0.15f * k, 0.005f, 0.2f, false, 0.004f);
        }

        /// <summary>Бросок снаряда: щелчок натяжения + весомый свист вверх.</summary>
        public void Throw(float k)
        {
            Tone(2400, 2400, 0.012f, 0.25f, 0f, 0f, true, 0.004f); // щелчок
            Tone(500, 1300, 0.1f + 0.05f * k, 0.25f + 0.1f * k, 0.01f, 0.65f, false, 0.02f);
        }

        /// <summary>Подкат: быстрый глиссандо вверх с шумом.</summary>
        public void Dash(float k) => Tone(400, 1200, 0.16f + 0.06f * k, 0.28f + 0.1f * k, 0f, 0.75f, false, 0.03f);

        /// <summary>Магическая атака: мягкий «блим»-портамento.</summary>
        public void Magic(float k)
        {
            Tone(600, 1500 + 600 * k, 0.13f + 0.05f * k, 0.3f + 0.1f * k, 0f, 0f, false, 0.004f);
            Tone(1500, 2300, 0.09f, 0.18f + 0.1f * k, 0.05f, 0.15f, false, 0.004f);
        }

        /// <summary>Тяжёлая (заряженная): увесистое «бух».</summary>
        public void Heavy(float k)
        {
            Tone(420, 250, 0.2f + 0.1f * k, 0.4f + 0.15f * k, 0f, 0.45f, false, 0.004f);
            Tone(900, 600, 0.18f, 0.22f + 0.1f * k, 0.03f, 0f, false, 0.004f);
        }

        /// <summary>Трезвучие: основной тон, квинта и октава.</summary>
        public void Chime()
        {
            Tone(660f, 660f, 0.25f, 0.30f, 0f, 0f, false, 0.004f);
            Tone(990f, 990f, 0.30f, 0.25f, 0.08f, 0f, false, 0.004f);
            Tone(1320f, 1320f, 0.35f, 0.22f, 0.16f, 0f, false, 0.004f);
        }

        /// <summary>Восходящий гул — для телепорта/портала.</summary>
        public void Portal()
        {
            Tone(300, 1600, 0.6f, 0.30f, 0f, 0.35f, false, 0.15f);
            Tone(1600, 2400, 0.25f, 0.18f, 0.45f, 0f, false, 0.004f);
        }

        /// <summary>Лёгкий тик смены выбора в меню.</summary>
        public void UiTick()
        {
            Tone(2600, 2400, 0.018f, 0.25f, 0f, 0f, true, 0.004f);
        }

        /// <summary>Сухой щелчок подтверждения в меню.</summary>
        public void UiClick()
        {
            Tone(1800, 1500, 0.03f, 0.35f, 0f, 0f, true, 0.004f);
            Tone(2700, 2700, 0.02f, 0.20f, 0.02f, 0f, false, 0.004f);
        }

        /// <summary>Назад: ниспадающий щелчок.</summary>
        public void UiBack()
        {
            Tone(1400, 900, 0.05f, 0.30f, 0f, 0f, true, 0.004f);
        }

        /// <summary>Перенос курсора при локальном выборе: двухтоник
        /// (нота плюс квинта), хорошо различимый на слух.</summary>
        public void Select()
        {
            Tone(880, 880, 0.06f, 0.35f, 0f, 0f, false, 0.004f);
            Tone(1320, 1320, 0.09f, 0.35f, 0.06f, 0f, false, 0.004f);
        }

        /// <summary>Открытие сундука-трофея: щелчок замка, потом трезвучие наград.</summary>
        public void TrophyPop()
        {
            Tone(300, 120, 0.05f, 0.50f, 0f, 0.6f, false, 0.004f);            // щелчок
            Tone(1568f, 1568f, 0.12f, 0.45f, 0.04f, 0f, false, 0.004f);       // G6
            Tone(2093f, 2093f, 0.18f, 0.45f, 0.12f, 0f, false, 0.004f);       // C7
            Tone(2637f, 2637f, 0.30f, 0.35f, 0.20f, 0f, false, 0.004f);       // E7
        }

        /// <summary>Выпадение предмета: тон растёт с редкостью, для высшей —
        /// дополнительный высокий.</summary>
        public void ItemDrop(int rarity)
        {
            // Each rarity step raises the base by 220 Hz. Rarity 3 gives 1560 Hz, a fifth at 2340
            // Hz lasting 0.28 s, and an extra octave at 3120 Hz.
            float baseF = 900f + 220f * rarity;
            Tone(baseF, baseF * 1.02f, 0.12f, 0.35f, 0f, 0f, false, 0.004f);
            Tone(baseF * 1.5f, baseF * 1.5f, 0.16f + 0.04f * rarity, 0.30f, 0.07f, 0f, false, 0.004f);
            if (rarity >= 3)
                Tone(baseF * 2f, baseF * 2f, 0.30f, 0.30f, 0.15f, 0f, false, 0.004f);
        }

        /// <summary>Подбор предмета: короткий высокий «плюм».</summary>
        public void ItemPickup()
        {
            Tone(1200f, 1800f, 0.07f, 0.30f, 0f, 0f, false, 0.004f);
        }

        /// <summary>Монетка: два быстрых щелчка (B6/E7) —
        /// короче и суше подбора предмета.</summary>
        public void Coin()
        {
            Tone(1975f, 1975f, 0.06f, 0.35f, 0f, 0f, true, 0.004f);
            Tone(2637f, 2637f, 0.18f, 0.35f, 0.06f, 0f, true, 0.004f);
        }

        /// <summary>Активация снаряжения: гул вверх.</summary>
        public void Equipment()
        {
            Tone(220f, 660f, 0.15f, 0.40f, 0f, 0.15f, false, 0.004f);
        }

        /// <summary>Перезарядка: два сухих щелчка «вниз».</summary>
        public void Reload()
        {
            Tone(700f, 500f, 0.03f, 0.35f, 0f, 0.5f, false, 0.004f);
            Tone(500f, 400f, 0.04f, 0.30f, 0.08f, 0.5f, false, 0.004f);
        }

        /// <summary>Отказ (нехватка денег, комната закрыта): низкий
        /// нисходящий меандр с шумом.</summary>
        public void Bad()
        {
            Tone(220f, 150f, 0.18f, 0.45f, 0f, 0.3f, true, 0.004f);
        }

        /// <summary>Способность готова: короткий чистый щелчок.</summary>
        public void SkillReady()
        {
            Tone(1760f, 1760f, 0.04f, 0.18f, 0f, 0f, false, 0.004f);
        }

        /// <summary>Удача (выбран нужный объект): восходящая кварта.</summary>
        public void Good()
        {
            Tone(1320f, 1320f, 0.06f, 0.40f, 0f, 0f, false, 0.004f);
            Tone(1760f, 1760f, 0.12f, 0.40f, 0.06f, 0f, false, 0.004f);
        }

        /// <summary>Удар по здоровью: низкий глухой двойной толчок.</summary>
        public void Heartbeat(float amp)
        {
            // amp is used as given; the second beat is 0.75 of it and starts 0.18 s later.
            Tone(70f, 45f, 0.11f, amp, 0f, 0.15f, false, 0.004f);
            Tone(62f, 40f, 0.10f, amp * 0.75f, 0.18f, 0.15f, false, 0.004f);
        }

        /// <summary>Цыканье — три коротких тона подряд.</summary>
        public void Chirp()
        {
            Tone(2200f, 3200f, 0.05f, 0.30f, 0f, 0f, false, 0.004f);
            Tone(2600f, 3500f, 0.05f, 0.30f, 0.07f, 0f, false, 0.004f);
            Tone(3000f, 3800f, 0.05f, 0.30f, 0.14f, 0f, false, 0.004f);
        }

        /// <summary>Взрыв: вспышка и низкий хлопок с медленным спадом.</summary>
        public void Boom(float amp)
        {
            Tone(420f, 150f, 0.32f, amp, 0f, 0.75f, false, 0.002f);
            Tone(260f, 180f, 0.20f, amp * 0.5f, 0.01f, 0.30f, false, 0.004f);
        }
    }
}
