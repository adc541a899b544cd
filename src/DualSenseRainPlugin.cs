/*
 * Links Risk of Rain 2 game events and per-frame state to the gamepad's adaptive triggers, rumble,
 * HD haptics, speaker, lights, gyro and touchpad. Harmony postfixes call the plugin's public On*
 * methods, which queue haptic envelopes, light flashes, sound cues and short trigger "kicks". Each
 * frame, Update reads the local user's body, runs the state tracker and haptics, picks a trigger
 * block for R2 and L2 through Trigger, and writes everything into the HID object before calling
 * its Update. TFx describes one trigger effect and rebuilds its byte block from its age on every
 * call. StateFx holds the per-entity-state settings that the tracker looks up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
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
        /// Selects the branch of Build and so decides how Start, A, B, C, Ramp, Z and Hz are read;
        /// fields that a kind doesn't use are ignored.
        /// </summary>
        public TKind Kind;
        /// <summary>
        /// Meaning depends on Kind: A is strength for Resistance, Weapon and Bow but the starting
        /// frequency for RampVibration; B is an end position or target value; C is a frequency, a
        /// snap value or an amplitude.
        /// </summary>
        public int Start, A, B, C;
        /// <summary>
        /// Seconds over which Build's progress m rises from 0 to 1; at 0 or below, m is fixed at 1
        /// from the first frame.
        /// </summary>
        public float Ramp;
        /// <summary>
        /// Per-zone strengths for the Zones kind; only the first ten entries are read and missing
        /// ones stay 0.
        /// </summary>
        public int[] Z;
        /// <summary>
        /// Click rate of the PulseTrain kind, in cycles per second before the attack-speed factor.
        /// </summary>
        public float Hz;

        public static TFx None => new TFx { Kind = TKind.Off };

        public static TFx Pulses(int str, float hz)
        {
            return new TFx { Kind = TKind.PulseTrain, A = str, Ramp = 0f, Hz = hz };
        }
        /// <summary>
        /// Shared by every TFx; Plugin.Update sets it each frame to the body's attack speed, or 1
        /// without a body, before any trigger block is built.
        /// </summary>
        public static float SpeedMul = 1f;
        /// <summary>
        /// Raises a vibration frequency with attack speed but never above the larger of hz and 40:
        /// hz 30 at SpeedMul 1.2 gives min(40, 36) = 36, at SpeedMul 2 gives min(40, 60) = 40, and
        /// hz 50 stays 50. Zero or negative hz and multipliers up to 1.01 pass through unchanged.
        /// </summary>
        private static int SpeedHz(int hz) => (hz > 0 && SpeedMul > 1.01f) ? Mathf.Min(Mathf.Max(hz, 40), Mathf.RoundToInt(hz * SpeedMul)) : hz;
        /// <summary>
        /// Ramp is the charge time and C the buzz frequency while charging; the finished-charge
        /// buzz frequency is chosen from C in Build.
        /// </summary>
        public static TFx Charge(int start, float time, int hz = 32)
        {
            return new TFx { Kind = TKind.ChargeBuzz, Start = start, Ramp = time, C = hz };
        }
        /// <summary>
        /// At 18 Hz, C stays under 25, so a finished heavy charge buzzes at 10 Hz rather than 14.
        /// </summary>
        public static TFx HeavyCharge(int start, float time)
        {
            return Charge(start, time, 18);
        }
        /// <summary>
        /// Keeps the params array itself, so a caller that later edits the array changes the
        /// effect.
        /// </summary>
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
        /// <summary>
        /// A and B are the starting and final resistance strength, Ramp the time between them.
        /// </summary>
        public static TFx RampRes(int start, int from, int to, float time)
        { return new TFx { Kind = TKind.RampResistance, Start = start, A = from, B = to, Ramp = time }; }
        /// <summary>
        /// A and B are the frequencies before and after the ramp; C is the amplitude.
        /// </summary>
        public static TFx RampVib(int start, int amp, int fromHz, int toHz, float time)
        { return new TFx { Kind = TKind.RampVibration, Start = start, A = fromHz, B = toHz, C = amp, Ramp = time }; }

        public bool IsSet => Kind != TKind.Off;

        /// <summary>
        /// Returns a fresh byte block for the given age in seconds and user strength scale, so a
        /// held or ramping effect must be rebuilt every frame to move.
        /// </summary>
        public byte[] Build(float age, float scale)
        {
            // Progress through the ramp: Ramp 2 and age 0.5 give m = 0.25; any age of Ramp seconds
            // or more gives 1.
            float m = Ramp > 0f ? Mathf.Clamp01(age / Ramp) : 1f;
            switch (Kind)
            {
                case TKind.Resistance:
                    // Strength is capped at 3 before scaling, so even at scale 2 the result is at
                    // most 6.
                    return TriggerEffects.Resistance(Start, ScaledStrength(Mathf.Min(A, 3), scale));
                case TKind.Weapon:
                    return TriggerEffects.Weapon(Start, B, ScaledStrength(A, scale));
                case TKind.Bow:
                    return TriggerEffects.Bow(Start, B, ScaledStrength(A, scale), C);
                case TKind.ChargeBuzz:
                    // Once charged, this switches to a full-strength buzz at 14 Hz when C is at
                    // least 25, otherwise at 10 Hz. Before that, strength steps through 2, 3, 4
                    // and 5 by quarter, so m = 0.6 gives 4. This kind does not go through SpeedHz.
                    if (m >= 1f) return TriggerEffects.Vibration(0, 8, C >= 25 ? 14 : 10);
                    int stage = Mathf.FloorToInt(m * 4f);
                    return TriggerEffects.Vibration(Start, ScaledStrength(2 + stage, scale), C > 0 ? C : 32);
                case TKind.Zones:
                    if (Z == null) return TriggerEffects.Off();
                    var zones = new int[10];
                    // Each zone is scaled on its own, so a zone of 0 stays slack while every
                    // positive zone ends up between 1 and 8.
                    for (int i = 0; i < 10 && i < Z.Length; i++) zones[i] = ScaledStrength(Z[i], scale);
                    return TriggerEffects.Zones(zones);
                case TKind.PulseTrain:
                    // 50%-duty click train: play briefly, go slack for the rest.
                    bool on = (age * Hz * Mathf.Min(SpeedMul, 1.75f)) % 1f < 0.5f;
                    return on ? TriggerEffects.Resistance(0, ScaledStrength(A, scale)) : TriggerEffects.Resistance(0, 1);
                case TKind.Vibration:
                    return TriggerEffects.Vibration(Start, ScaledStrength(A, scale), SpeedHz(C));
                case TKind.RampResistance:
                    {
                        // Only a timed ramp ends in the full-strength buzz; with Ramp 0, m is 1 at
                        // once but the effect stays at its top resistance.
                        if (Ramp > 0f && m >= 1f) return TriggerEffects.Vibration(0, 8, 16);
                        int rmax = Mathf.Min(B, 5);
                        // The top strength is B capped at 5 and the start is A capped at that top:
                        // A 1, B 6, m 0.5 give round(lerp(1, 5, 0.5)) = 3 before scaling.
                        return TriggerEffects.Resistance(Start, ScaledStrength(Mathf.RoundToInt(Mathf.Lerp(Mathf.Min(A, rmax), rmax, m)), scale));
                    }
                case TKind.RampVibration:
                    {
                        // sm is 0 or 1, so the frequency holds at A for the whole ramp and jumps
                        // to B once it completes; with Ramp 0 it is B from the start.
                        float sm = m >= 1f ? 1f : 0f;
                        return TriggerEffects.Vibration(Start, ScaledStrength(C, scale), SpeedHz(Mathf.RoundToInt(Mathf.Lerp(A, B, sm))));
                    }
                default:
                    return TriggerEffects.Off();
            }
        }

        /// <summary>
        /// A zero or negative value stays 0 (off), and any positive value ends between 1 and 8, so
        /// scaling never silences a set effect: 1 at scale 0.2 rounds to 0 and is lifted to 1, 7 at
        /// scale 2 gives 14 and is cut to 8.
        /// </summary>
        private static int ScaledStrength(int v, float scale)
        {
            return v > 0 ? Mathf.Clamp(Mathf.RoundToInt(v * scale), 1, 8) : 0;
        }
    }

    // Haptic envelope.
    internal struct HFx
    {
        /// <summary>
        /// Heavy and Light are the two motor amplitudes; Dur is how long the envelope lasts.
        /// </summary>
        public float Heavy, Light, Dur;
        public HFx(float heavy, float light, float dur) { Heavy = heavy; Light = light; Dur = dur; }
        /// <summary>
        /// Only the amplitudes count, so an envelope with a duration but zero amplitudes counts as
        /// unset.
        /// </summary>
        public bool IsSet => Heavy > 0f || Light > 0f;
    }

    // ---------------- Game mapping ----------------
    internal sealed class StateFx
    {
        /// <summary>
        /// Per-entity-state settings returned by StateTracker.Lookup; the plugin reads the Enter,
        /// Tail, Exit, kick, boom and sound fields when a state machine changes state.
        /// </summary>
        public RoR2.SkillSlot Slot = RoR2.SkillSlot.None, Slot2 = RoR2.SkillSlot.None, KickSlot = RoR2.SkillSlot.None;
        public bool ReloadAlways = true;
        public TFx Hold, Hold2;
        /// <summary>
        /// Tail is queued to start once Enter.Dur has passed, so it follows the entry envelope
        /// instead of overlapping it.
        /// </summary>
        public HFx Enter, Tail;
        /// <summary>
        /// Used only when KickSlot is not None; the slot is resolved against the state's machine
        /// before the kick is stored.
        /// </summary>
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

namespace DualSenseRain
{
    [BepInPlugin("com.dualsenserain.plugin", "DualSenseRain", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object; every
        /// static patch checks it for null before forwarding.
        /// </summary>
        public static Plugin Instance;
        public static bool Verbose;
        /// <summary>
        /// Refreshed at the start of each Update; the Rewired input patches compare against it so
        /// that only the local player's button queries are changed.
        /// </summary>
        public static Player LocalInputPlayer;
        /// <summary>
        /// Set and cleared by the scoreboard patches; the touchpad reads it to learn whether the
        /// scoreboard is open.
        /// </summary>
        public static RoR2.UI.ScoreboardController openScoreboard;

        private ConfigEntry<bool> verboseCfg, triggersOn, hdOn, allowExclusive, speakerSounds, onlyInController, skillSounds, hitSounds;
        private ConfigEntry<float> triggerScale, motorGain, speakerVolume, pcCopyVolume;
        private ConfigEntry<string> endpointId;

        private Gyro gyro;
        private Touchpad touchpad;
        private Haptics haptics;
        private Lights lights;
        private HdHaptics hd;
        private GameSpeaker speaker;
        private GameAudio gameAudio;
        private PcAudio pc;
        private StateTracker tracker;
        private DualSenseHid pad;
        private Harmony harmony;

        private CharacterBody body;
        /// <summary>
        /// Replaced in OnBodyChanged by the profile for the new body's name; supplies the per-slot
        /// trigger, kick and hit settings.
        /// </summary>
        private SurvivorProfile profile = Profiles.Default;
        /// <summary>
        /// Previous-frame values that Update compares against to catch spawn end, death and revive
        /// transitions; hadDied carries over body changes so a new body after a death counts as a
        /// revive.
        /// </summary>
        private bool wasAlive, wasSpawning, hadDied;
        /// <summary>
        /// Remembers the last state entered on each local state machine so the next SetState can
        /// play that state's exit effects; cleared whenever the body changes.
        /// </summary>
        private readonly Dictionary<EntityStateMachine, EntityState> lastState = new Dictionary<EntityStateMachine, EntityState>();
        /// <summary>
        /// Filled by the tracker each frame after being cleared, then each entry is played as a
        /// state envelope.
        /// </summary>
        private readonly List<HFx> late = new List<HFx>();
        // Короткий отклик курка поверх правила кадра: удар (kick) или импульс такта выстрела.
        private readonly Dictionary<SkillSlot, (byte[] block, float until)> kicks = new Dictionary<SkillSlot, (byte[], float)>();
        /// <summary>
        /// Frame numbers of the last UI select and click haptic, so several patches firing in one
        /// frame produce only one pulse of each kind.
        /// </summary>
        private int uiSelectFrame = -1, uiClickFrame = -1;
        /// <summary>
        /// Set on the main thread before the HD start thread launches and cleared by that thread
        /// when it finishes; while set, Update won't launch another attempt.
        /// </summary>
        private volatile bool hdStarting;
        /// <summary>
        /// Unscaled time before which no HD start is tried; each attempt pushes it 10 seconds
        /// ahead, and a fresh gamepad connection resets it to 0.
        /// </summary>
        private float nextHdTry;
        private bool padWasConnected;
        /// <summary>
        /// Cleared at the top of each Update and set by the MoveTick callback during haptics
        /// evaluation; if still false afterwards, the HD movement loop is stopped.
        /// </summary>
        private bool moveTicked;
        /// <summary>
        /// Catalog name of the current body; keys the profile lookup and the movement loop clips.
        /// </summary>
        private string bodyName;
        // Ближний удар, чей взмах начался: его попадания бьют в курок, пока он идёт.
        private EntityState meleeSwing;

        // Синтезатор звуков мода: динамик геймпада, а без HD — колонки ПК.
        private ToneSynth Cues => hd != null && hd.Running ? hd.Speaker : pc != null && pc.Running ? pc.Synth : null;

        /// <summary>
        /// Binds the config, then builds the components and wires their callbacks before any patch
        /// can call into them; each patch class is applied on its own, so one failing patch leaves
        /// the rest active.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            verboseCfg = Config.Bind("General", "Verbose", false, "Подробный журнал (для диагностики).");
            Verbose = verboseCfg.Value;
            verboseCfg.SettingChanged += (s, e) => Verbose = verboseCfg.Value;
            triggersOn = Config.Bind("Triggers", "Enabled", true, "Адаптивные курки: R2 — основной навык, L2 — второй.");
            triggerScale = Config.Bind("Triggers", "Strength", 1f, new ConfigDescription("Сила эффектов курков.", new AcceptableValueRange<float>(0.2f, 2f)));
            hdOn = Config.Bind("Speaker", "HdHaptics", true, "HD-вибрация и динамик через звуковое устройство геймпада (только USB).");
            allowExclusive = Config.Bind("Speaker", "AllowExclusive", true, "Разрешить монопольный 4-канальный режим, если Windows видит геймпад как стерео.");
            endpointId = Config.Bind("Speaker", "EndpointId", "", "Id звукового устройства геймпада (пусто — найти по имени).");
            motorGain = Config.Bind("Speaker", "MotorGain", 1f, new ConfigDescription("Сила HD-вибрации.", new AcceptableValueRange<float>(0f, 2f)));
            speakerVolume = Config.Bind("Speaker", "Volume", 0.6f, new ConfigDescription("Громкость динамика геймпада.", new AcceptableValueRange<float>(0f, 1f)));
            speakerSounds = Config.Bind("Speaker", "GameSounds", true, "Звуки игры (интерфейс, предметы, перезарядка) в динамике геймпада.");
            onlyInController = Config.Bind("Speaker", "OnlyInController", true, "Звук, взятый геймпадом, не дублировать на колонках.");
            skillSounds = Config.Bind("Speaker", "SkillSounds", true, "Звуки своих способностей в динамике.");
            hitSounds = Config.Bind("Speaker", "HitSounds", true, "Звуки попаданий в динамике.");
            pcCopyVolume = Config.Bind("Speaker", "PcCopyVolume", 0.01f, new ConfigDescription("Громкость копии на колонках ПК, если её нельзя выключить.", new AcceptableValueRange<float>(0f, 1f)));

            DualSenseHid.Log = HdHaptics.Log = GameAudio.Log = GameSpeaker.Log = s => Logger.LogInfo(s);
            // Runs the static initializer of Profiles now, so a failure in it is logged here
            // rather than thrown later on first use.
            try { RuntimeHelpers.RunClassConstructor(typeof(Profiles).TypeHandle); }
            catch (Exception e) { Logger.LogError("Профили не загрузились: " + e); }

            gyro = new Gyro(Config);
            touchpad = new Touchpad(Config);
            haptics = new Haptics(Config);
            lights = new Lights(Config);
            tracker = new StateTracker();
            // Endpoint and exclusive-mode settings are read only here; changing them later does
            // not affect the running HD object.
            hd = new HdHaptics { EndpointId = endpointId.Value, AllowExclusive = allowExclusive.Value };
            speaker = new GameSpeaker();
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            // Gets the game's sound bank folder, the plugin's own folder and a cache folder under
            // the BepInEx cache path.
            gameAudio = new GameAudio(Path.Combine(Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows"), dir,
                Path.Combine(Paths.CachePath, "DualSenseRain")) { PluginsDir = Paths.PluginPath };
            pad = new DualSenseHid(gyro, touchpad);
            Wire();

            harmony = new Harmony("com.dualsenserain.plugin");
            foreach (var t in new[] { typeof(ShotPatches), typeof(Patches), typeof(ExtraPatches), typeof(ChefPatches), typeof(TouchPatches), typeof(SpeakerPatches) })
            {
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Logger.LogWarning("Патч " + t.Name + " не применён: " + e.Message); }
            }
            PatchByHand();
            try { gameAudio.Start(); } catch (Exception e) { Logger.LogWarning("Звуки игры не загружены: " + e.Message); }
            Logger.LogInfo("DualSenseRain загружен.");
        }

        private void Wire()
        {
            // Plays a transient as two HD hits, heavy and then light at half the duration, only
            // while HD haptics work and vibration is enabled.
            haptics.OnTransient = (h, l, dur, pan) => { if (hd.HapticsOk && haptics.Enabled.Value) { hd.Hit(h, 70f, dur, 0.1f, pan); hd.Hit(l, 230f, dur * 0.5f, 0f, pan); } };
            // Heartbeat level runs from 0.3 at u = 0 to 0.7 at u = 1, and the beat time is shared
            // with the lights.
            haptics.OnBeat = u => { lights.LastBeat = Time.unscaledTime; Cues?.Heartbeat(0.3f + 0.4f * u); };
            haptics.LandingCallback = k => lights.OnLanding(k);
            // Returns true only when a surface clip was played on the HD motors; false tells the
            // caller nothing was played.
            haptics.StepTexture = (surface, amp, pan, sprint, light) =>
            {
                var clip = hd.HapticsOk && haptics.Enabled.Value ? gameAudio.Step(surface) : null;
                if (clip == null) return false;
                hd.PlayHapticClip(clip, amp, pan);
                return true;
            };
            // The loop speed is cut to 70% when not sprinting; setting moveTicked keeps Update
            // from stopping the loop this frame.
            haptics.MoveTick = (kind, spd, sprint) =>
            {
                var loop = hd.HapticsOk && haptics.Enabled.Value ? gameAudio.Loop(bodyName) : null;
                if (loop == null) return;
                hd.SetLoop(loop, spd * (sprint ? 1f : 0.7f));
                moveTicked = true;
            };
            touchpad.Log = s => { if (Verbose) Logger.LogInfo(s); };
            touchpad.ScoreboardVisible = () => openScoreboard != null;
            touchpad.MenuMove = MenuMove;
            touchpad.MenuSubmit = () =>
            {
                var b = Selected()?.GetComponent<RoR2.UI.MPButton>();
                if (b && b.IsInteractable()) b.InvokeClick();
            };
            touchpad.MenuBack = () => touchpad.PressName("UICancel");
            touchpad.MenuTab = d => touchpad.PressName(d < 0 ? "UITabLeft" : "UITabRight");
            touchpad.OnGesture = () => haptics.AddUi(0.1f, 0.3f, 0.05f);
            // Each captured game audio buffer goes to both the HD speaker and the haptic channel.
            speaker.Sink = (buf, n, ch, rate) => { hd.PushGame(buf, n, ch, rate); hd.PushHaptic(buf, n, rate); };
            speaker.Fallback = hd.Speaker;
            GameSpeaker.AnyEvent = (name, go) => { if (Verbose) Logger.LogInfo("Звук игры: " + name + (go ? " (" + go.name + ")" : "")); };
            // Prefers a clip taken from the game's own sound banks; without one, it falls back to
            // a synth cue matched by name, and returns false when HD is not running.
            GameSpeaker.RealSound = name =>
            {
                if (!hd.Running) return false;
                var clip = gameAudio.Speaker(name);
                if (clip != null) { hd.PlayClip(clip, 1f, name); return true; }
                return PlayCue(hd.Speaker, name);
            };
            // Only reload-type sounds are served here, and only while speaker sounds are enabled
            // and HD is running.
            GameSpeaker.LocalSound = (name, id) =>
            {
                var clip = hd.Running && speakerSounds.Value ? gameAudio.Reload(name, id) : null;
                if (clip == null) return false;
                hd.PlayClip(clip, 1f, "reload");
                return true;
            };
        }

        // Запасной звук мода для события игры; false — подходящего нет.
        private static bool PlayCue(ToneSynth s, string name)
        {
            // The first matching keyword wins, so a name holding both "coin" and "pickup" plays
            // the coin cue, and any name with "menuhover" is a tick even if it also contains
            // "select".
            string k = name.ToLowerInvariant();
            if (k.Contains("menuhover")) s.UiTick();
            else if (k.Contains("menuback")) s.UiBack();
            else if (k.Contains("menuclick") || k.Contains("select")) s.UiClick();
            else if (k.Contains("insufficient")) s.Bad();
            else if (k.Contains("coin") || k.Contains("purchase")) s.Coin();
            else if (k.Contains("pickup")) s.ItemPickup();
            else if (k.Contains("equipment")) s.Equipment();
            else if (k.Contains("chest") || k.Contains("barrel") || k.Contains("lockbox") || k.Contains("cache")) s.Chime();
            else if (k.Contains("shrine") || k.Contains("printer") || k.Contains("repair")) s.Good();
            else if (k.Contains("unfold")) s.Select();
            else return false;
            return true;
        }

        /// <summary>
        /// Patches that can't be declared by attribute: the melee swing postfix on
        /// BasicMeleeAttack, and reload postfixes on a controller type found by name that exists
        /// only when another mod is loaded; without that type only the melee patch is applied, and
        /// each reload method is patched only if it is found.
        /// </summary>
        private void PatchByHand()
        {
            var swing = new HarmonyMethod(typeof(MeleeSwingPatches), nameof(MeleeSwingPatches.SwingPostfix));
            try { harmony.Patch(AccessTools.Method(typeof(BasicMeleeAttack), "BeginMeleeAttackEffect"), postfix: swing); }
            catch (Exception e) { Logger.LogWarning("Патч взмаха не применён: " + e.Message); }
            var sniper = AccessTools.TypeByName("SniperClassic.ReloadController");
            if (sniper == null) return;
            foreach (var (method, postfix) in new[] { ("Reload", nameof(ExtraPatches.SniperReloadPostfix)),
                ("ReloadBR", nameof(ExtraPatches.SniperReloadBrPostfix)), ("EnableReloadBar", nameof(ExtraPatches.SniperReloadStartPostfix)) })
            {
                var m = AccessTools.Method(sniper, method);
                try { if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(ExtraPatches), postfix)); }
                catch (Exception e) { Logger.LogWarning("Патч " + method + " не применён: " + e.Message); }
            }
        }

        /// <summary>
        /// Runs once per frame in a fixed order: pick up the local body and detect life
        /// transitions, update the tracker before the gyro and touchpad read it, compute vibration,
        /// build trigger blocks, push everything to the pad, then manage HD start-up and speaker
        /// settings.
        /// </summary>
        private void Update()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            LocalInputPlayer = user?.inputPlayer;
            var newBody = user?.cachedBody;
            // The body swap happens before the alive checks because OnBodyChanged resets wasAlive
            // and wasSpawning for the new body, so the swap itself is not taken for a death.
            if (newBody != body) OnBodyChanged(newBody);
            bool alive = body && body.healthComponent && body.healthComponent.alive;
            bool spawning = body && StateTracker.IsSpawning(body);
            // Spawn end marks the body as controllable; going from alive to dead records hadDied,
            // and a revive is signalled only when hadDied was set.
            if (body && wasSpawning && !spawning) lights.OnControllable();
            if (body && wasAlive && !alive) { lights.OnDeath(); hadDied = true; touchpad.CloseScoreboard(); }
            if (body && !wasAlive && alive && hadDied) { lights.OnRevive(); hadDied = false; }
            wasAlive = alive; wasSpawning = spawning;
            // True with no body, while paused or while the cursor is visible; it switches the
            // touchpad to cursor mode and turns the triggers off.
            bool menu = !body || PauseManager.isPaused || (user?.eventSystem && user.eventSystem.isCursorVisible);

            tracker.Update(body);
            gyro.AimingNow = tracker.IsAiming();
            touchpad.CursorMode = menu;
            touchpad.Update(gyro);
            // Retried every 60 frames (frames 1, 61, 121 and so on) until the patcher reports it
            // applied.
            if (!GlyphPatcher.Applied && Time.frameCount % 60 == 1) GlyphPatcher.Apply(s => Logger.LogInfo(s));

            // Вибрация: с телом — полная, в меню — только щелчки интерфейса.
            byte heavy = 0, light = 0;
            moveTicked = false;
            // Tells the haptics code whether HD movement loops exist for this body.
            haptics.HdTextures = hd.HapticsOk && gameAudio.Loop(bodyName) != null;
            if (body)
            {
                tracker.HoldRumble(out float hh, out float hl);
                haptics.SetHold(hh, hl);
                late.Clear();
                tracker.CollectLateStarts(late);
                foreach (var fx in late) haptics.OnState(fx);
                haptics.Evaluate(body, user, out heavy, out light);
            }
            else haptics.EvaluateImpulses(user, out heavy, out light);
            // Zeroing the continuous values as well keeps the HD continuous output silent when
            // vibration is switched off.
            if (!haptics.Enabled.Value) { heavy = light = 0; haptics.ContinuousHeavy = haptics.ContinuousLight = 0f; }
            if (hd.HapticsOk)
            {
                hd.SetContinuous(haptics.ContinuousHeavy, haptics.ContinuousHeavy, haptics.ContinuousLight, haptics.ContinuousLight);
                if (!moveTicked) hd.SetLoop(null, 0f);
            }

            // Курки.
            TFx.SpeedMul = body ? body.attackSpeed : 1f;
            // Triggers go slack in menus, while dead or spawning, or when disabled.
            bool off = !triggersOn.Value || menu || !alive || spawning;
            pad.RightTrigger = off ? TriggerEffects.Off() : Trigger(SkillSlot.Primary);
            pad.LeftTrigger = off ? TriggerEffects.Off() : Trigger(SkillSlot.Secondary);
            // Motor rumble is used only when HD haptics are not working.
            pad.Rumble = !hd.HapticsOk;
            pad.Heavy = heavy; pad.Light = light;
            lights.Evaluate(body, alive, out pad.R, out pad.G, out pad.B, out pad.Leds);
            pad.LightbarOn = lights.Mode.Value != LightbarMode.Off;
            pad.LedsOn = lights.Leds.Value != PlayerLedMode.Off;
            pad.Update();

            // HD-хаптика и динамик. Геймпад подключён заново — его звуковое устройство могло появиться: пробую сразу.
            if (pad.Connected && !padWasConnected) nextHdTry = 0f;
            padWasConnected = pad.Connected;
            // The start runs on a background thread, and hdStarting blocks overlapping attempts;
            // if HD fails and no PC audio is running, a PcAudio is created once and started so the
            // mod's cues still play through the PC.
            if (hdOn.Value && !hd.Running && !hdStarting && Time.unscaledTime >= nextHdTry && pad.Connected)
            {
                nextHdTry = Time.unscaledTime + 10f;
                hdStarting = true;
                new Thread(() =>
                {
                    try { if (!hd.Start() && (pc == null || !pc.Running)) { pc ??= new PcAudio(); pc.Start(); } }
                    catch (Exception e) { Logger.LogWarning("HD-хаптика: " + e.Message); }
                    hdStarting = false;
                }) { IsBackground = true }.Start();
            }
            // Applied every frame so config changes take effect during play.
            hd.Gain = motorGain.Value;
            hd.SpeakerVolume = hd.ClipVolume = speakerVolume.Value;
            speaker.FallbackEnabled = speakerSounds.Value;
            GameSpeaker.OnlyInController = onlyInController.Value;
            speaker.SkillSounds = skillSounds.Value;
            speaker.HitSounds = hitSounds.Value;
            speaker.PcCopyVolume = pcCopyVolume.Value;
            // Ready keeps the speaker from being started twice; it starts only once HD is running
            // and game sounds are enabled.
            if (hd.Running && speakerSounds.Value && !speaker.Ready) speaker.Start(hd.DeviceName);
            speaker.Pump();
            speaker.SetVolume(speakerVolume.Value, speakerVolume.Value, speakerVolume.Value);
        }

        /// <summary>
        /// Moves the item-pickup subscription from the old body's inventory to the new one, loads
        /// the matching profile and step settings, and drops all per-body state: state history and
        /// queued kicks.
        /// </summary>
        private void OnBodyChanged(CharacterBody newBody)
        {
            if (body) haptics.Detach();
            if (body && body.inventory) body.inventory.onItemAddedClient -= OnItemAdded;
            body = newBody;
            if (body && body.inventory) body.inventory.onItemAddedClient += OnItemAdded;
            bodyName = body ? BodyCatalog.GetBodyName(body.bodyIndex) : null;
            profile = Profiles.For(bodyName);
            haptics.Step = profile.Step;
            lastState.Clear();
            kicks.Clear();
            // Лишняя жизнь даёт новое тело: после смерти оно считается возрождением.
            wasAlive = !hadDied && body && body.healthComponent && body.healthComponent.alive;
            wasSpawning = body && StateTracker.IsSpawning(body);
            // Without a body the tracker is emptied and the scoreboard closed.
            if (!body) { tracker.Clear(); touchpad.CloseScoreboard(); }
            else if (Verbose) Logger.LogInfo("Тело: " + bodyName);
        }

        // Блок курка по правилу кадра: удар → перезарядка → удержание → готов → перезарядка навыка.
        private byte[] Trigger(SkillSlot slot)
        {
            float scale = triggerScale.Value;
            var skill = body.skillLocator ? body.skillLocator.GetSkill(slot) : null;
            if (kicks.TryGetValue(slot, out var k) && Time.unscaledTime < k.until) return k.block;
            if (tracker.IsReloading(slot, out bool always) && (always || !skill || skill.stock <= 0))
                return TriggerEffects.Resistance(0, 8);
            if (tracker.TryGetHold(slot, out TFx hold, out float age)) return hold.Build(age, scale);
            if (!skill) return TriggerEffects.Off();
            if (skill.stock > 0)
            {
                var feel = Feel(skill.activationState.stateType);
                return (feel != null && feel.HasReady ? feel.Ready : profile[slot].Ready).Build(0f, scale);
            }
            return TriggerEffects.Resistance(0, profile[slot].Cooldown);
        }

        /// <summary>
        /// Looks up skill-specific settings by the state type's full name; null for a null type, a
        /// type without a full name or an unknown name.
        /// </summary>
        private static SkillFeel Feel(Type t)
            => t != null && t.FullName != null && Profiles.Skills.TryGetValue(t.FullName, out var f) ? f : null;

        /// <summary>
        /// Ignores kicks with no amplitude or duration and slots outside Primary to Special. A
        /// negative start such as the default -1 becomes 0, and the amplitude is scaled and
        /// clamped: 5 at scale 2 gives 8, 5 at scale 0.2 gives 1. The kick replaces any current one
        /// in the slot.
        /// </summary>
        private void Kick(SkillSlot slot, int start, int amp, int hz, float dur)
        {
            if (amp <= 0 || dur <= 0f || slot < SkillSlot.Primary || slot > SkillSlot.Special) return;
            kicks[slot] = (TriggerEffects.Vibration(Mathf.Max(0, start), Mathf.Clamp(Mathf.RoundToInt(amp * triggerScale.Value), 1, 8), hz), Time.unscaledTime + dur);
        }

        private bool IsLocal(GameObject go) => body && go && go == body.gameObject;

        /// <summary>
        /// Every subscription here has a matching removal in OnDisable, which OnDestroy also calls.
        /// </summary>
        private void OnEnable()
        {
            GlobalEventManager.onClientDamageNotified += OnDamageNotified;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            EquipmentSlot.onServerEquipmentActivated += OnEquipmentActivated;
            Run.onClientGameOverGlobal += OnGameOver;
            Run.onRunDestroyGlobal += OnRunDestroy;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnSceneChanged;
        }

        private void OnDisable()
        {
            GlobalEventManager.onClientDamageNotified -= OnDamageNotified;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            EquipmentSlot.onServerEquipmentActivated -= OnEquipmentActivated;
            Run.onClientGameOverGlobal -= OnGameOver;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnSceneChanged;
        }

        /// <summary>
        /// Unpatching errors are swallowed so the remaining devices and audio outputs are still
        /// disposed.
        /// </summary>
        private void OnDestroy()
        {
            OnDisable();
            if (body && body.inventory) body.inventory.onItemAddedClient -= OnItemAdded;
            haptics?.Detach();
            try { harmony?.UnpatchAll(harmony.Id); } catch { }
            lights?.Dispose();
            pad?.Dispose();
            speaker?.Dispose();
            hd?.Dispose();
            pc?.Dispose();
            if (Instance == this) Instance = null;
        }

        // ---------------- События игры: урон, смерть, забег ----------------
        private void OnDamageNotified(DamageDealtMessage msg)
        {
            if (!body || msg == null) return;
            if (msg.victim == body.gameObject)
            {
                var h = body.healthComponent;
                // Share of full combined health lost: 50 damage on 200 health gives 0.25; zero
                // full health gives 0.
                float fraction = h && h.fullCombinedHealth > 0f ? msg.damage / h.fullCombinedHealth : 0f;
                // Сторона удара: проекция направления на атакующего на правую ось тела.
                Vector3 to = (msg.attacker ? msg.attacker.transform.position : msg.position) - body.transform.position;
                // The dot product with the body's right axis is +1 for a hit from the right and -1
                // from the left; mapped to 0..1, a hit from straight ahead or behind gives 0.5 and
                // one from the right gives 1.
                float side = Vector3.Dot(to.normalized, Vector3.Cross(Vector3.up, body.transform.forward));
                haptics.OnDamageTaken(fraction, Mathf.Clamp01(0.5f + 0.5f * side));
            }
            else if (msg.attacker == body.gameObject)
            {
                // Every hit this body deals gives a hit haptic, and a trigger kick too if a melee
                // swing is still running.
                haptics.OnDamageDealt(msg.crit, false, profile.HitScale);
                OnMeleeHit();
            }
        }

        // Попадание во время взмаха: удар в курок его слота, сила — из навыка, иначе из профиля.
        private void OnMeleeHit()
        {
            // Acts only while the recorded swing is still the current state of its machine; a
            // skill setting of 0 or less falls back to the profile, and a profile value of 0 makes
            // Kick do nothing.
            var st = meleeSwing;
            if (st == null || !st.outer || st.outer.state != st) return;
            var feel = Feel(st.GetType());
            Kick(StateTracker.MachineSlot(st.outer), 0, feel != null && feel.MeleeHit > 0 ? feel.MeleeHit : profile.MeleeHit, 30, 0.08f);
        }

        private void OnCharacterDeath(DamageReport report)
        {
            // Kills count only when this body is the attacker and the victim is another body.
            if (body && report != null && report.attackerBody == body && report.victimBody != body)
                haptics.OnDamageDealt(false, true, profile.HitScale);
        }

        private void OnEquipmentActivated(EquipmentSlot slot, EquipmentIndex index)
        {
            // Only equipment fired from this body's slot gives feedback.
            if (!body || !slot || slot.characterBody != body) return;
            haptics.OnEquipment();
            Cues?.Equipment();
        }

        /// <summary>
        /// Clearing hadDied keeps the next run's first body from being treated as a revive.
        /// </summary>
        private void OnGameOver(Run run, RunReport report)
        {
            lights.OnGameOver(report != null && report.gameEnding && report.gameEnding.isWin);
            hadDied = false;
            touchpad.CloseScoreboard();
        }

        private void OnRunDestroy(Run run) { haptics.Detach(); hadDied = false; touchpad.CloseScoreboard(); }

        private void OnSceneChanged(UnityEngine.SceneManagement.Scene from, UnityEngine.SceneManagement.Scene to) => touchpad.CloseScoreboard();

        /// <summary>
        /// The two cursed tiers get their own light effect; every other tier flashes its tier
        /// colour.
        /// </summary>
        private void OnItemAdded(ItemIndex index)
        {
            var def = ItemCatalog.GetItemDef(index);
            if (def == null) return;
            if (def.tier == Lights.CursedTierAmber || def.tier == Lights.CursedTierViolet) lights.OnCursed(def.tier, true);
            else lights.FlashColor(TierColor(def.tier), 0.9f, 0.03f, 0.25f, 0.4f);
            Cues?.ItemPickup();
        }

        /// <summary>
        /// Any tier not listed gets the violet default.
        /// </summary>
        private static Color TierColor(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier1: return Color.white;
                case ItemTier.Tier2: return new Color(0.35f, 1f, 0.2f);
                case ItemTier.Tier3: return new Color(1f, 0.15f, 0.1f);
                case ItemTier.Lunar: return new Color(0.2f, 0.5f, 1f);
                case ItemTier.Boss: return new Color(1f, 0.85f, 0.1f);
                default: return new Color(0.75f, 0.2f, 1f);
            }
        }

        // ---------------- Вибрация, шаги, взрывы, меню ----------------
        public bool SuppressGameVibration => haptics != null && haptics.Enabled.Value && haptics.ReplaceGameVibration.Value;

        /// <summary>
        /// Casts 3 units down from half a unit above the local body's foot handler; with nothing
        /// hit, no step is felt.
        /// </summary>
        public void OnFootstep(FootstepHandler handler)
        {
            if (!body || !handler || !GameSpeaker.IsLocalBodyObj(handler.gameObject)) return;
            Vector3 from = handler.transform.position + Vector3.up * 0.5f;
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 3f)) return;
            var sd = SurfaceDefProvider.GetObjectSurfaceDef(hit.collider, hit.point);
            string surface = SurfaceProbe.Refine(sd ? sd.name : null, hit);
            if (Verbose) Logger.LogInfo("Шаг: " + SurfaceProbe.LastSd + " → " + surface + " (" + SurfaceProbe.LastDetail + ")");
            haptics.OnFootstep(body.isSprinting, surface);
        }

        public void OnBlast(BlastAttack blast)
        {
            if (blast == null || !body || blast.attacker != body.gameObject) return;
            GameSpeaker.LastLocalBlastAt = Time.unscaledTime;
            GameSpeaker.LastLocalBlastPos = blast.position;
            // Сильнее от большого радиуса и вблизи.
            float dist = Vector3.Distance(blast.position, body.transform.position);
            // Strength grows with radius up to 15 and fades to 0 at radius + 30 away: radius 15 at
            // distance 0 gives 1, radius 7.5 at 18.75 away gives 0.5 × 0.5 = 0.25.
            float k = Mathf.Clamp01(blast.radius / 15f) * Mathf.Clamp01(1f - dist / (blast.radius + 30f));
            haptics.Boom(k);
            Cues?.Boom(k);
        }

        public void OnDroplet(PickupIndex index, Vector3 position)
        {
            var def = PickupCatalog.GetPickupDef(index);
            if (def == null) return;
            if (def.itemTier == Lights.CursedTierAmber || def.itemTier == Lights.CursedTierViolet) lights.OnCursed(def.itemTier, false);
            else lights.OnDrop(def.baseColor);
            Cues?.ItemDrop((int)def.itemTier);
        }

        /// <summary>
        /// Only purchases made by this body give feedback.
        /// </summary>
        public void OnPurchase(PurchaseInteraction purchase, Interactor activator)
        {
            if (!body || !activator || activator.gameObject != body.gameObject) return;
            haptics.Add(0.05f, 0.35f, 0.05f);
            Cues?.Coin();
        }

        public void OnAchievement()
        {
            haptics.AddUi(0.2f, 0.5f, 0.1f);
            lights.FlashColor(new Color(1f, 0.85f, 0.2f), 1f, 0.05f, 0.4f, 0.6f);
            Cues?.TrophyPop();
        }

        /// <summary>
        /// One select pulse per frame, so a hover and a select in the same frame feel like one.
        /// </summary>
        public void OnUiSelect(UnityEngine.EventSystems.BaseEventData e)
        {
            if (uiSelectFrame == Time.frameCount) return;
            uiSelectFrame = Time.frameCount;
            haptics.AddUi(0f, 0.18f, 0.03f);
        }

        public void OnUiClick(RoR2.UI.MPButton button)
        {
            if (uiClickFrame == Time.frameCount) return;
            uiClickFrame = Time.frameCount;
            haptics.AddUi(0.25f, 0.35f, 0.06f);
        }

        // ---------------- Тачпад ----------------
        public bool TouchSuppressInfo => touchpad.Enabled.Value && gyro.Running && touchpad.SuppressGameInfo;
        public bool TouchHeld(int actionId) => touchpad.IsHeld(actionId);
        public bool TouchDown(int actionId) => touchpad.IsDown(actionId);
        public bool TouchDownName(string actionName) => touchpad.IsDownName(actionName);

        private static GameObject Selected()
        {
            var es = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            return es ? es.currentSelectedGameObject : null;
        }

        /// <summary>
        /// Horizontal movement wins over vertical; dx 0 with dy 0 or below moves down.
        /// </summary>
        private void MenuMove(int dx, int dy)
        {
            var sel = Selected()?.GetComponent<UnityEngine.UI.Selectable>();
            if (!sel) return;
            var next = dx > 0 ? sel.FindSelectableOnRight() : dx < 0 ? sel.FindSelectableOnLeft()
                     : dy > 0 ? sel.FindSelectableOnUp() : sel.FindSelectableOnDown();
            if (next) next.Select();
        }

        // ---------------- Гироприцел и помощь в прицеливании ----------------
        public void ApplyGyro(ref RoR2.CameraModes.CameraModeBase.CameraModeContext context, ref Vector2 lookInput)
        {
            gyro.Consume(out float yaw, out float pitch);
            var v = context.viewerInfo;
            if (!gyro.Running || !gyro.IsActiveByInput() || v.hasCursor || v.isUIFocused) return;
            if (gyro.OnlyWithGamepad.Value && (!v.eventSystem || v.eventSystem.currentInputSource != RoR2.UI.MPEventSystem.InputSource.Gamepad)) return;
            if (gyro.DisableWhileSprinting.Value && context.targetInfo.isSprinting) return;
            float sens = gyro.Sensitivity.Value;
            lookInput.x += yaw * sens * gyro.SensitivityX.Value * (gyro.InvertX.Value ? -1f : 1f);
            lookInput.y += pitch * sens * gyro.SensitivityY.Value * (gyro.InvertY.Value ? -1f : 1f);
        }

        /// <summary>
        /// Scans every aim-assist target not on this body's team, skips those behind the camera,
        /// and picks the one nearest the screen centre within 0.12 of the viewport.
        /// </summary>
        public void ApplyAimAssist(ref RoR2.CameraModes.CameraModeBase.CameraModeContext context, ref Vector2 lookInput)
        {
            float assist = profile.AimAssist;
            var cam = context.cameraInfo.sceneCam;
            if (assist <= 0f || !body || !cam || context.viewerInfo.hasCursor) return;
            // Ближайшая к перекрестию цель врага в пределах 0.12 экрана тянет взгляд к себе.
            float best = 0.12f;
            Vector3 bestVp = default;
            bool found = false;
            foreach (var t in AimAssistTarget.instancesList)
            {
                if (!t || !t.teamComponent || (body.teamComponent && t.teamComponent.teamIndex == body.teamComponent.teamIndex)) continue;
                Vector3 vp = cam.WorldToViewportPoint(t.transform.position);
                if (vp.z <= 0f) continue;
                float d = new Vector2(vp.x - 0.5f, vp.y - 0.5f).magnitude;
                if (d < best) { best = d; bestVp = vp; found = true; }
            }
            if (!found) return;
            // Доля углового отклонения за кадр: у 1 — десятая часть.
            lookInput.x += (bestVp.x - 0.5f) * cam.fieldOfView * cam.aspect * 0.1f * assist;
            lookInput.y += (bestVp.y - 0.5f) * cam.fieldOfView * 0.1f * assist;
        }

        // ---------------- Навыки и состояния ----------------
        public void OnSkillExecuted(GenericSkill skill)
        {
            if (!body || !skill || skill.gameObject != body.gameObject) return;
            var slot = body.skillLocator ? body.skillLocator.FindSkillSlot(skill) : SkillSlot.None;
            if (slot == SkillSlot.None) return;
            StateTracker.NoteSkill(skill, slot);
            var fx = profile[slot];
            haptics.OnSkill(fx.Fire);
            if (slot == SkillSlot.Special) lights.OnSkillBig();
            var feel = Feel(skill.activationState.stateType);
            // Активирующее состояние уже вошло в машину: трекер должен его увидеть.
            tracker.Update(body);
            if (!tracker.PulseSuppressed(slot))
            {
                if (feel != null && feel.PulseAmp >= 0) Kick(slot, feel.PulseStart, feel.PulseAmp, feel.PulseFreq, feel.PulseDur);
                else Kick(slot, fx.PulseStart, fx.PulseAmp, fx.PulseFreq, fx.PulseDur);
            }
            GameSpeaker.OpenAbilityWindow(0.6f);
        }

        /// <summary>
        /// Plays the exit effects of the machine's previous state, records the new one, then plays
        /// its entry effects; the tail envelope is scaled by the character effect setting and
        /// delayed by the entry duration.
        /// </summary>
        public void OnStateEntered(EntityStateMachine machine, EntityState newState)
        {
            if (!tracker.IsLocal(machine)) return;
            if (lastState.TryGetValue(machine, out var old) && old != null && StateTracker.Lookup(old.GetType()) is StateFx ofx)
            {
                haptics.OnState(ofx.Exit);
                if (ofx.ExitBoom) haptics.Boom(0.8f);
                if (ofx.ExitSound != null) speaker.Play(ofx.ExitSound);
            }
            lastState[machine] = newState;
            var fx = newState != null ? StateTracker.Lookup(newState.GetType()) : null;
            if (fx == null) return;
            haptics.OnState(fx.Enter);
            if (fx.Tail.IsSet) haptics.AddDelayed(fx.Tail.Heavy * haptics.CharacterEffects.Value, fx.Tail.Light * haptics.CharacterEffects.Value, fx.Tail.Dur, fx.Enter.Dur);
            if (fx.KickSlot != SkillSlot.None) Kick(StateTracker.ResolveKickSlot(fx.KickSlot, machine), 0, fx.KickAmp, fx.KickFreq, fx.KickDur);
            if (fx.Boom) { haptics.Boom(0.8f); Cues?.Boom(0.6f); }
            if (fx.EnterSound != null) speaker.Play(fx.EnterSound);
        }

        /// <summary>
        /// The kick uses the slot of the machine named "Weapon", with a skill-specific shot kick
        /// when set to 0 or more and the profile's otherwise; frequency and duration always come
        /// from the profile slot.
        /// </summary>
        public void OnLocalShot(GameObject owner)
        {
            if (!IsLocal(owner)) return;
            var m = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            var slot = StateTracker.MachineSlot(m);
            var sfx = profile[slot];
            var feel = m && m.state != null ? Feel(m.state.GetType()) : null;
            int kick = feel != null && feel.ShotKick >= 0 ? feel.ShotKick : sfx.ShotKick;
            Kick(slot, 0, kick, sfx.PulseFreq, sfx.PulseDur);
            // Непрерывный огонь: удара нет, но отдача в корпус остаётся.
            haptics.OnSkill(feel != null && feel.ShotKick >= 0 ? feel.ShotHaptic : sfx.ShotHaptic);
            GameSpeaker.OpenAbilityWindow(0.3f);
        }

        public void OnLocalProjectile(RoR2.Projectile.FireProjectileInfo info) => Cues?.Throw(0.5f);

        /// <summary>
        /// Records the swing so later hits can kick, then kicks the slot: skill settings are used
        /// only when their PulseAmp is above 0, otherwise the profile swing strength, 30 Hz and
        /// 0.08 s. Strength 8 gives a 0.4/0.32 haptic and a full swing cue.
        /// </summary>
        public void OnMeleeSwing(EntityState st)
        {
            if (st == null || !tracker.IsLocal(st.outer)) return;
            meleeSwing = st;
            var slot = StateTracker.MachineSlot(st.outer);
            var feel = Feel(st.GetType());
            if (feel != null && feel.PulseAmp <= 0) feel = null;
            int k = feel != null ? feel.PulseAmp : profile.MeleeSwing;
            if (k <= 0) return;
            Kick(slot, feel != null ? feel.PulseStart : 0, k, feel != null ? feel.PulseFreq : 30, feel != null ? feel.PulseDur : 0.08f);
            haptics.OnSkill(new HFx(0.05f * k, 0.04f * k, 0.08f));
            Cues?.Swing(k / 8f);
            GameSpeaker.OpenAbilityWindow(0.4f);
        }

        public void OnChefCatch(ChefController chef)
        {
            if (!chef || !IsLocal(chef.gameObject)) return;
            Kick(SkillSlot.Primary, 0, 6, 18, 0.07f);
            haptics.OnState(new HFx(0.2f, 0.6f, 0.06f));
        }

        /// <summary>
        /// A successful boost gives a full trigger kick and a bright pulse; a failed one gives a
        /// heavy, dull pulse and the bad cue.
        /// </summary>
        public void OnRailgunBoost(Reloading st, bool success)
        {
            if (st == null || !tracker.IsLocal(st.outer)) return;
            if (success) { Kick(SkillSlot.Primary, 0, 8, 30, 0.1f); haptics.OnState(new HFx(0.3f, 0.6f, 0.08f)); Cues?.Good(); }
            else { haptics.OnState(new HFx(0.5f, 0.1f, 0.15f)); Cues?.Bad(); }
        }

        /// <summary>
        /// Quality 0 or below, or a forced failure, counts as a failed reload; quality 1 gives a
        /// kick of 5 for 0.08 s and the reload cue, quality 2 or more a kick of 8 for 0.12 s and
        /// the good cue.
        /// </summary>
        public void OnModReloadQuality(Component c, int quality, bool forceFail)
        {
            if (!c || !IsLocal(c.gameObject)) return;
            if (forceFail || quality <= 0) { haptics.OnState(new HFx(0.5f, 0.1f, 0.15f)); Cues?.Bad(); return; }
            Kick(SkillSlot.Primary, 0, quality >= 2 ? 8 : 5, 30, quality >= 2 ? 0.12f : 0.08f);
            haptics.OnState(quality >= 2 ? new HFx(0.3f, 0.7f, 0.1f) : new HFx(0.15f, 0.4f, 0.06f));
            if (quality >= 2) Cues?.Good(); else Cues?.Reload();
        }

        public void OnSniperReloadStart(Component c)
        {
            if (c && IsLocal(c.gameObject)) Cues?.Reload();
        }
    }
}
