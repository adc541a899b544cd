using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Rewired;
using UnityEngine;
using RoR2;
using EntityStates;
using EntityStates.Railgunner.Reload;

namespace DualSenseRain
{
    // ---------------- Effect library ----------------
    internal struct TFx
    {
        /// <summary>
        /// Which fields a kind reads depends on Kind: RampVibration keeps its Hz range in A and B
        /// and its amplitude in C, while ChargeBuzz and Vibration keep Hz in C.
        /// </summary>
        public TKind Kind;
        public int Start, A, B, C;
        public float Ramp;
        public int[] Z;
        public float Hz;

        public static TFx None => new TFx { Kind = TKind.Off };

        public static TFx Pulses(int str, float hz)
        {
            return new TFx { Kind = TKind.PulseTrain, A = str, Ramp = 0f, Hz = hz };
        }
        public static float SpeedMul = 1f;
        /// <summary>
        /// Raises low frequencies when SpeedMul is above 1.01, but never past max(hz, 40). At 1.5x,
        /// 20 Hz gives 30 and 30 Hz gives 40, while 60 Hz stays 60. Zero stays zero.
        /// </summary>
        private static int Hzs(int hz) => (hz > 0 && SpeedMul > 1.01f) ? Mathf.Min(Mathf.Max(hz, 40), Mathf.RoundToInt(hz * SpeedMul)) : hz;
        public static TFx Charge(int start, float time, int hz = 32)
        {
            return new TFx { Kind = TKind.ChargeBuzz, Start = start, Ramp = time, C = hz };
        }
        public static TFx HeavyCharge(int start, float time)
        {
            return Charge(start, time, 18);
        }
        public static TFx Zones(params int[] z)
        {
            return new TFx { Kind = TKind.Zones, Z = z };
        }
        public static TFx Grenade => Zones(0, 4, 0, 0, 0, 0, 0, 3, 0, 0);
        public static TFx Fireball => Zones(0, 7, 7, 0, 0, 0, 0, 0, 2, 0);
        public static TFx Rifle => Gun(4, 5, 7);
        public static TFx Pistol => Gun(2, 3, 5);
        public static TFx Res(int start, int str) { return new TFx { Kind = TKind.Resistance, Start = start, A = str }; }
        public static TFx Gun(int start, int end, int str) { return new TFx { Kind = TKind.Weapon, Start = start, B = end, A = str }; }
        public static TFx BowFx(int start, int end, int str, int snap) { return new TFx { Kind = TKind.Bow, Start = start, B = end, A = str, C = snap }; }
        public static TFx Vib(int start, int amp, int freq) { return new TFx { Kind = TKind.Vibration, Start = start, A = amp, C = freq }; }
        public static TFx RampRes(int start, int from, int to, float time)
        { return new TFx { Kind = TKind.RampResistance, Start = start, A = from, B = to, Ramp = time }; }
        public static TFx RampVib(int start, int amp, int fromHz, int toHz, float time)
        { return new TFx { Kind = TKind.RampVibration, Start = start, A = fromHz, B = toHz, C = amp, Ramp = time }; }

        public bool IsSet => Kind != TKind.Off;

        public byte[] Build(float age, float scale)
        {
            // Ramp progress runs from 0 to 1; a zero Ramp counts as complete from the first frame.
            float m = Ramp > 0f ? Mathf.Clamp01(age / Ramp) : 1f;
            switch (Kind)
            {
                case TKind.Resistance:
                    // Strength is capped at 3 before scaling, so a scale above 1 can still lift it
                    // toward 8.
                    return TriggerEffects.Resistance(Start, S(Mathf.Min(A, 3), scale));
                case TKind.Weapon:
                    return TriggerEffects.Weapon(Start, B, S(A, scale));
                case TKind.Bow:
                    return TriggerEffects.Bow(Start, B, S(A, scale), C);
                case TKind.ChargeBuzz:
                    // Once charged, this switches to a full-strength buzz at 14 Hz when C is at
                    // least 25, otherwise at 10 Hz. Before that, strength steps through 2, 3, 4
                    // and 5 by quarter, so m = 0.6 gives 4. This kind does not go through Hzs.
                    if (m >= 1f) return TriggerEffects.Vibration(0, 8, C >= 25 ? 14 : 10);
                    int stage = Mathf.FloorToInt(m * 4f);
                    return TriggerEffects.Vibration(Start, S(2 + stage, scale), C > 0 ? C : 32);
                case TKind.Zones:
                    if (Z == null) return TriggerEffects.Off();
                    var zz = new int[10];
                    // Copies at most ten zones; a shorter array leaves the remaining zones at 0.
                    for (int i = 0; i < 10 && i < Z.Length; i++) zz[i] = S(Z[i], scale);
                    return TriggerEffects.Zones(zz);
                case TKind.PulseTrain:
                    // 50%-duty click train: play briefly, go slack for the rest.
                    bool on = (age * Hz * Mathf.Min(SpeedMul, 1.75f)) % 1f < 0.5f;
                    return on ? TriggerEffects.Resistance(0, S(A, scale)) : TriggerEffects.Resistance(0, 1);
                case TKind.Vibration:
                    return TriggerEffects.Vibration(Start, S(A, scale), Hzs(C));
                case TKind.RampResistance:
                    {
                        // With a ramp, finishing turns into a buzz; with Ramp 0 it holds rmax
                        // resistance instead. For A=1, B=4, m=0.25, Lerp gives 1.75, which rounds
                        // to 2.
                        if (Ramp > 0f && m >= 1f) return TriggerEffects.Vibration(0, 8, 16);
                        int rmax = Mathf.Min(B, 5);
                        return TriggerEffects.Resistance(Start, S(Mathf.RoundToInt(Mathf.Lerp(Mathf.Min(A, rmax), rmax, m)), scale));
                    }
                case TKind.RampVibration:
                    {
                        // Frequency does not slide: it stays at A until the ramp ends, then jumps
                        // to B.
                        float sm = m >= 1f ? 1f : 0f;
                        return TriggerEffects.Vibration(Start, S(C, scale), Hzs(Mathf.RoundToInt(Mathf.Lerp(A, B, sm))));
                    }
                default:
                    return TriggerEffects.Off();
            }
        }

        private static int S(int v, float scale)
        {
            // Zero or negative stays off. Any positive value is scaled and clamped to 1..8, so
            // scaling never turns an effect off: 3 at scale 0.2 gives 1.
            return v > 0 ? Mathf.Clamp(Mathf.RoundToInt(v * scale), 1, 8) : 0;
        }
    }

    // Haptic envelope.
    internal struct HFx
    {
        public float Heavy, Light, Dur;
        public HFx(float heavy, float light, float dur) { Heavy = heavy; Light = light; Dur = dur; }
        /// <summary>
        /// A duration alone does not make the envelope set.
        /// </summary>
        public bool IsSet => Heavy > 0f || Light > 0f;
    }

    // ---------------- Game mapping ----------------
    internal sealed class StateFx
    {
        public RoR2.SkillSlot Slot = RoR2.SkillSlot.None, Slot2 = RoR2.SkillSlot.None, KickSlot = RoR2.SkillSlot.None;
        public bool ReloadAlways = true;
        public TFx Hold, Hold2;
        public HFx Enter, Tail;
        public int KickAmp, KickFreq;
        public float KickDur;
        public float HoldHeavy, HoldLight, HoldRamp;
        public bool SuppressSlotPulse, ReloadLock, GyroAim;
        public float HoldModHz;
        public bool Quake, Boom;
        public TFx Late;
        public string LateField;
        public float LateOffset, LateAfter = 0.5f, LateHeavy = -1f, LateLight = -1f;
        public HFx LateEnter;
        public HFx Exit;
        public bool ExitBoom;
        public string EnterSound, ExitSound;
    }
}
