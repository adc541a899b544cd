/*
 * Turns the state of one tracked character body into a lightbar colour and a 5-bit touchpad LED
 * mask each time Evaluate runs. Evaluate layers its work in a fixed order: a base colour from
 * health or survivor colour, then barrier or shield, the optional SurvivorTint callback, the
 * location colour, the teleporter pulse, the low-health heartbeat and the portal blend. Queued
 * flashes are blended over that result, brightness is applied and the LED mask is chosen. An
 * active death, revive, win or lose sequence can then override both outputs. Event methods such as
 * FlashColor, OnDeath and OnCursed only record state that the next Evaluate consumes. Stage-start
 * and scene-exit subscriptions made in the constructor are removed by Dispose.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace DualSenseRain
{
    internal sealed class Lights
    {
        /// <summary>
        /// Lightbar source; when Off, Evaluate still runs fully but ends by forcing the output to a
        /// fixed dim blue (0, 0, 64).
        /// </summary>
        public readonly ConfigEntry<LightbarMode> Mode;
        /// <summary>
        /// Chooses how Evaluate builds the LED mask: a health bar, a single middle LED, or all off.
        /// </summary>
        public readonly ConfigEntry<PlayerLedMode> Leds;
        /// <summary>
        /// Multiplies each channel just before clamping and byte conversion, so a value of 0.5
        /// halves every channel of flashes and sequences too.
        /// </summary>
        public readonly ConfigEntry<float> Brightness;
        /// <summary>
        /// When false, every flash-adding method returns early, and Evaluate drops any running
        /// sequence instead of applying it.
        /// </summary>
        public readonly ConfigEntry<bool> Flashes;
        public readonly ConfigEntry<bool> LocationColors;
        /// <summary>
        /// Used twice: OnStageStart adds it plus 6 s, and OnControllable restarts the window with
        /// just this length.
        /// </summary>
        public readonly ConfigEntry<float> LocationSeconds;
        /// <summary>
        /// Optional hook given the body and its health fraction; a non-null result replaces the
        /// colour computed so far, and any exception it throws is swallowed.
        /// </summary>
        public Func<CharacterBody, float, Color?> SurvivorTint;

        /// <summary>
        /// Body seen by the previous Evaluate; a change resets the damage and level baselines, and
        /// OnGameOver copies it into seqBody.
        /// </summary>
        private CharacterBody tracked;
        /// <summary>
        /// Teleporter charging state from the previous Evaluate, so the frame where charging stops
        /// can be detected.
        /// </summary>
        private bool wasCharging;
        /// <summary>
        /// Read only by the low-health branch: beats less than 1.2 s old drive the double-beat
        /// curve, and the initial -10 keeps that branch off until a beat time is stored.
        /// </summary>
        public float LastBeat = -10f;

        /// <summary>
        /// One timed overlay: from Start (unscaled seconds), the weight ramps 0→1 over Attack,
        /// stays 1 for Hold, then falls 1→0 over Fade; Rainbow cycles hue, Blink alternates Color
        /// and Color2, and Strength scales the blend weight.
        /// </summary>
        private struct Flash { public Color Color; public float Start, Attack, Hold, Fade, Strength; public bool Rainbow, Blink; public Color Color2; }
        /// <summary>
        /// Pending overlays in insertion order; Evaluate removes expired entries and keeps at most
        /// the 24 newest.
        /// </summary>
        private readonly List<Flash> flashes = new List<Flash>();

        /// <summary>
        /// Raw ItemTier values that OnCursed compares against to pick its blink colours.
        /// </summary>
        internal const ItemTier CursedTierViolet = (ItemTier)13;
        internal const ItemTier CursedTierAmber = (ItemTier)12;

        /// <summary>
        /// Binds every setting under the "Lightbar" section and subscribes to two static events;
        /// those subscriptions keep this instance reachable until Dispose removes them.
        /// </summary>
        public Lights(ConfigFile c)
        {
            Mode = c.Bind("Lightbar", "Mode", LightbarMode.Health,
                "Health — цвет по здоровью (зелёный/оранжевый/красный, щит синий, барьер жёлтый); Survivor — цвет персонажа; Off — не трогать.");
            Leds = c.Bind("Lightbar", "PlayerLeds", PlayerLedMode.Health,
                "5 светодиодов под тачпадом: Health — шкала здоровья слева направо (гаснет справа); Player1 — индикатор игрока; Off — не трогать.");
            Brightness = c.Bind("Lightbar", "Brightness", 1.0f,
                new ConfigDescription("Яркость световой панели.", new AcceptableValueRange<float>(0.05f, 1f)));
            Flashes = c.Bind("Lightbar", "Flashes", true,
                "Вспышки: урон, приземление, предметы (цвет по редкости), радуга временных предметов, уровень, телепорт.");
            LocationColors = c.Bind("Lightbar", "LocationColors", true,
                "Цвет локации в начале уровня (выход из капсулы/портала) и постоянно на лунном базаре.");
            LocationSeconds = c.Bind("Lightbar", "LocationSeconds", 4f,
                new ConfigDescription("Сколько секунд держать цвет локации после выхода из капсулы/портала.",
                    new AcceptableValueRange<float>(1f, 15f)));
            Stage.onStageStartGlobal += OnStageStart;
            SceneExitController.onBeginExit += OnBeginExit;
        }

        /// <summary>
        /// True unless both the lightbar mode and the LED mode are Off.
        /// </summary>
        public bool Enabled => Mode.Value != LightbarMode.Off || Leds.Value != PlayerLedMode.Off;

        /// <summary>
        /// Queues a plain-colour flash; times use unscaled time, so pausing or slowing the game
        /// does not stretch it.
        /// </summary>
        public void FlashColor(Color c, float strength, float attack, float hold, float fade)
        {
            if (!Flashes.Value) return;
            flashes.Add(new Flash { Color = c, Strength = strength, Start = Time.unscaledTime, Attack = attack, Hold = hold, Fade = fade });
        }
        /// <summary>
        /// Hue-cycling flash held for the given seconds, with a 0.05 s ramp-in and a 0.4 s fade.
        /// </summary>
        public void Rainbow(float seconds)
        {
            if (!Flashes.Value) return;
            flashes.Add(new Flash { Rainbow = true, Strength = 1f, Start = Time.unscaledTime, Attack = 0.05f, Hold = seconds, Fade = 0.4f });
        }
        /// <summary>
        /// Alternates a and b every 0.125 s (the phase is t × 8) for the given seconds.
        /// </summary>
        public void Blink(Color a, Color b, float seconds)
        {
            if (!Flashes.Value) return;
            flashes.Add(new Flash { Blink = true, Color = a, Color2 = b, Strength = 1f, Start = Time.unscaledTime,
                Attack = 0.02f, Hold = seconds, Fade = 0.3f });
        }

        /// <summary>
        /// impact01 scales both strength and fade; for example, 0.5 gives strength 0.675 and a 0.5
        /// s fade, and Mathf.Lerp clamps values outside 0..1.
        /// </summary>
        public void OnLanding(float impact01) => FlashColor(new Color(1f, 0.95f, 0.85f), Mathf.Lerp(0.35f, 1f, impact01), 0.02f, 0.05f, 0.35f + 0.3f * impact01);
        /// <summary>
        /// The colour follows protectedBy as left by the latest Evaluate: yellow for barrier, cyan
        /// for shield, red otherwise. Strength is 0.4 + 3 × fraction, so a 10% loss gives 0.7 and
        /// any loss of 20% or more is clamped to 1.
        /// </summary>
        public void OnDamageTaken(float fraction) => FlashColor(
            protectedBy == 2 ? new Color(1f, 0.95f, 0.5f) : protectedBy == 1 ? new Color(0.6f, 0.95f, 1f) : new Color(1f, 0f, 0f),
            Mathf.Clamp01(0.4f + fraction * 3f), 0.01f, 0.06f, 0.3f);
        /// <summary>
        /// Short, faint white pulse lasting about 0.18 s in total.
        /// </summary>
        public void OnSkillBig() => FlashColor(Color.white, 0.25f, 0.01f, 0.02f, 0.15f);

        // цвет локации — только один раз в начале уровня (и на лунном базаре)
        public void OnControllable()
        {
            // Restarts the location window from now; it is skipped while no stage name has been
            // recorded.
            if (LocationColors.Value && !string.IsNullOrEmpty(sceneName)) locationUntil = Time.unscaledTime + LocationSeconds.Value;
        }

        // лут не следует за игроком (в отличие от предметов в инвентаре), поэтому цвет — в момент вылета
        public void OnDrop(Color c) => FlashColor(c, 1f, 0.03f, 0.45f, 0.35f);

        // последовательности по событиям: смерть, возрождение, поражение, победа
        private enum Seq { None, Death, Revive, Lose, Win }
        /// <summary>
        /// Active event sequence. It is set by OnDeath, OnRevive and OnGameOver, and Evaluate
        /// clears it when ApplySeq finishes or a cancel condition is met.
        /// </summary>
        private Seq seq;
        /// <summary>
        /// Unscaled time the sequence started; ApplySeq measures its timeline from here.
        /// </summary>
        private float seqStart;
        /// <summary>
        /// Body tracked at game over; Evaluate cancels Win or Lose once a different body appears.
        /// </summary>
        private CharacterBody seqBody;

        public void OnDeath() { seq = Seq.Death; seqStart = Time.unscaledTime; }
        public void OnRevive() { seq = Seq.Revive; seqStart = Time.unscaledTime; }
        public void OnGameOver(bool win) { seq = win ? Seq.Win : Seq.Lose; seqStart = Time.unscaledTime; seqBody = tracked; }

        // проклятие
        public void OnCursed(ItemTier tier, bool pickup)
        {
            // Cursed flashes are skipped entirely when flashes are disabled, like the other flash
            // methods.
            if (!Flashes.Value) return;
            // Picks the main blink colour by tier, with a fallback for any other tier.
            Color col = tier == CursedTierViolet ? new Color(0.55f, 0f, 0.9f)
                      : tier == CursedTierAmber ? new Color(0.9f, 0.55f, 0.15f)
                      : new Color(0.45f, 0f, 0.6f);
            // вспышка проклятия чередуется со второй краской
            Color other = tier == CursedTierAmber ? new Color(0.25f, 0.05f, 0f) : new Color(0.15f, 0.9f, 0.25f);
            // A pickup gets a longer blink (1.1 s hold, 0.8 s fade) than the other case (0.45 s,
            // 0.4 s).
            flashes.Add(new Flash { Blink = true, Color = col, Color2 = other, Strength = 1f, Start = Time.unscaledTime,
                Attack = 0.05f, Hold = pickup ? 1.1f : 0.45f, Fade = pickup ? 0.8f : 0.4f });
            // Added after the blink, so it is blended on top and briefly darkens the first ~0.44 s
            // of the blink.
            if (pickup) FlashColor(new Color(0.05f, 0f, 0.08f), 1f, 0.02f, 0.12f, 0.3f);
        }

        // возвращает true, если последовательность перехватила панель
        private bool ApplySeq(ref Color col, ref byte leds, float now)
        {
            // Seconds elapsed since the sequence began; every branch below is a timeline over this
            // value.
            float a = now - seqStart;
            switch (seq)
            {
                // Death timeline: 0–0.12 s solid red with all LEDs lit. Up to 1.4 s, red toggles
                // every 1/6 s and LEDs go out one per 0.25 s (at a = 0.62, n = 3 → mask 0x07). Up
                // to 3.5 s, a dim red fades with k² easing while the middle LED toggles every 0.5
                // s.
                case Seq.Death:
                    if (a < 0.12f) { col = new Color(1f, 0.05f, 0f); leds = 0x1F; return true; }
                    if (a < 1.4f)
                    {
                        bool on = ((int)((a - 0.12f) * 6f)) % 2 == 0;
                        col = on ? new Color(1f, 0f, 0f) : Color.black;
                        int n = Mathf.Clamp(5 - (int)((a - 0.12f) / 0.25f), 0, 5);
                        leds = 0;
                        for (int i = 0; i < n; i++) leds |= (byte)(1 << i);
                        return true;
                    }
                    if (a < 3.5f)
                    {
                        float k = 1f - (a - 1.4f) / 2.1f;
                        col = Color.Lerp(new Color(0.18f, 0f, 0f), new Color(0.8f, 0f, 0f), k * k);
                        leds = ((int)(a * 2f)) % 2 == 0 ? (byte)0x04 : (byte)0x00;
                        return true;
                    }
                    return false;
                case Seq.Revive:
                    // Revive timeline: 0.15 s white with all LEDs, then until 1.6 s
                    // white→cyan→green while LEDs fill from the left; at k = 0.5, n = 3 → mask
                    // 0x07.
                    if (a < 0.15f) { col = Color.white; leds = 0x1F; return true; }
                    if (a < 1.6f)
                    {
                        float k = (a - 0.15f) / 1.45f;
                        col = k < 0.5f ? Color.Lerp(Color.white, new Color(0.1f, 1f, 0.9f), k * 2f)
                                       : Color.Lerp(new Color(0.1f, 1f, 0.9f), new Color(0.1f, 1f, 0.2f), (k - 0.5f) * 2f);
                        int n = Mathf.Clamp(1 + (int)(k * 5f), 1, 5);
                        leds = 0;
                        for (int i = 0; i < n; i++) leds |= (byte)(1 << i);
                        return true;
                    }
                    return false;
                case Seq.Lose:
                    // The cosine repeats every 1.25 s; k² scales brightness between 8% and 100%,
                    // and the LEDs are lit only in the brighter half of each cycle.
                    if (a < 4.5f)
                    {
                        float k = 0.5f + 0.5f * Mathf.Cos(a * Mathf.PI * 1.6f); // плавная пульсация
                        col = new Color(0.9f, 0f, 0.02f) * (0.08f + 0.92f * k * k);
                        leds = k > 0.5f ? (byte)0x1F : (byte)0x00;
                        return true;
                    }
                    if (a < 30f) { col = new Color(0.15f, 0f, 0f); leds = 0; return true; } // тёмно-красный фон до конца фазы
                    return false;
                case Seq.Win:
                    // Colour switches between gold and a cycling hue every 1/3 s. Because % binds
                    // tighter than >>, the mask shifts by 0, 1 or 2 every 1/6 s, giving 0x1F, 0x0F
                    // or 0x07.
                    if (a < 3f)
                    {
                        col = ((int)(a * 3f)) % 2 == 0 ? new Color(1f, 0.8f, 0.1f) : Color.HSVToRGB((a * 0.8f) % 1f, 1f, 1f);
                        leds = (byte)(0x1F >> ((int)(a * 6f)) % 3);
                        return true;
                    }
                    if (a < 30f) { col = new Color(1f, 0.75f, 0.2f) * 0.6f; leds = 0x1F; return true; } // как меню победы до конца контроллируемой фазы
                    return false;
            }
            // Reached for Seq.None, leaving colour and LEDs untouched.
            return false;
        }

        // --- цвет локации ---
        // выход через портал: заранее переходим к цвету следующей сцены
        private bool portalTransit;
        /// <summary>
        /// Colour of the exit's destination scene, the target Evaluate blends toward during
        /// transit.
        /// </summary>
        private Color portalColor;
        private float portalStart;

        /// <summary>
        /// Starts a blend toward the next scene's colour; Evaluate completes it over 1.5 s and ends
        /// it after 6 s, or OnStageStart ends it earlier.
        /// </summary>
        private void OnBeginExit(SceneExitController exit)
        {
            if (!LocationColors.Value) return;
            portalTransit = true;
            portalStart = Time.unscaledTime;
            // A missing exit or destination falls back to white.
            portalColor = exit && exit.destinationScene ? SceneColor(exit.destinationScene) : Color.white;
        }

        /// <summary>
        /// Base name of the current stage; it stays empty until a stage starts and becomes empty
        /// for a stage without a SceneDef.
        /// </summary>
        private string sceneName = "";
        private Color sceneColor = Color.white;
        /// <summary>
        /// Unscaled time until which the location colour is blended in; -1 keeps it inactive.
        /// </summary>
        private float locationUntil = -1f;

        /// <summary>
        /// Records the new scene and opens a location window of LocationSeconds + 6 s (10 s with
        /// the default 4). A later OnControllable shortens that to LocationSeconds from its own
        /// moment.
        /// </summary>
        private void OnStageStart(Stage stage)
        {
            portalTransit = false;
            sceneName = stage && stage.sceneDef ? stage.sceneDef.baseSceneName : "";
            sceneColor = stage && stage.sceneDef ? SceneColor(stage.sceneDef) : Color.white;
            locationUntil = Time.unscaledTime + LocationSeconds.Value + 6f;
        }

        /// <summary>
        /// In this scene the location colour is held at full weight with no expiry.
        /// </summary>
        public bool InBazaar => sceneName == "bazaar";

        // цвет по имени сцены, иначе по порядку стадии
        public static Color SceneColor(SceneDef def)
        {
            // Matches on base scene name; a null def yields an empty name, which falls to the
            // default branch and then to stageOrder 0.
            switch (def ? def.baseSceneName : "")
            {
                case "golemplains":
                case "blackbeach2":
                case "golemplains2":
                case "blackbeach": return new Color(0.45f, 1f, 0.6f);
                case "snowyforest": return new Color(0.6f, 0.85f, 1f);
                case "villagenight":
                case "lakesnight":
                case "lakes":
                case "village": return new Color(0.5f, 0.95f, 0.75f);
                case "goolake": return new Color(1f, 0.6f, 0.1f);
                case "foggyswamp": return new Color(0.55f, 0.8f, 0.3f);
                case "ancientloft": return new Color(0.9f, 0.85f, 0.6f);
                case "lemuriantemple": return new Color(1f, 0.5f, 0.2f);
                case "wispgraveyard": return new Color(0.6f, 0.15f, 0.9f);
                case "frozenwall": return new Color(0.55f, 0.85f, 1f);
                case "sulfurpools": return new Color(0.9f, 0.95f, 0.2f);
                case "habitatfall":
                case "habitat": return new Color(0.4f, 0.9f, 0.5f);
                case "dampcavesimple": return new Color(1f, 0.08f, 0f);
                case "shipgraveyard": return new Color(0.2f, 0.75f, 0.8f);
                case "rootjungle": return new Color(0.3f, 0.85f, 0.35f);
                case "skymeadow": return new Color(0.35f, 0.2f, 1f);
                case "helminthroost": return new Color(1f, 0.35f, 0.05f);
                case "artifactworld": return new Color(0.9f, 0.1f, 0.35f);
                case "meridian": return new Color(1f, 0.85f, 0.45f);
                case "computationalexchange": return new Color(0f, 1f, 0.6f);
                case "moon2":
                case "moon": return new Color(1f, 1f, 1f);
                case "bazaar": return new Color(0.1f, 0.85f, 0.95f);
                case "arena": return new Color(0.65f, 0f, 1f);
                case "voidstage": return new Color(0.45f, 0f, 0.85f);
                case "voidraid": return new Color(0.35f, 0f, 0.7f);
                case "goldshores": return new Color(1f, 0.75f, 0f);
                case "mysteryspace":
                case "limbo": return new Color(0.85f, 0.9f, 1f);
                default: // по позиции через порядок стадий RoR2 (компат с модами)
                    // Scenes not listed above get a colour by stageOrder 1–5; any other order gets
                    // a pale blue-white.
                    switch (def ? def.stageOrder : 0)
                    {
                        case 1: return new Color(0.45f, 1f, 0.6f);
                        case 2: return new Color(1f, 0.6f, 0.1f);
                        case 3: return new Color(0.6f, 0.15f, 0.9f);
                        case 4: return new Color(1f, 0.1f, 0f);
                        case 5: return new Color(0.35f, 0.2f, 1f);
                        default: return new Color(0.8f, 0.85f, 1f);
                    }
            }
        }

        /// <summary>
        /// The -1 sentinels skip the comparison on the first frame of a new body, so switching
        /// bodies produces no damage or level-up flash.
        /// </summary>
        private float lastHealth = -1f, lastLevel = -1f;
        /// <summary>
        /// Recomputed on every Evaluate of a living body; it is read by OnDamageTaken and by the
        /// low-health branch.
        /// </summary>
        private int protectedBy; // 0 = нет, 1 = щит, 2 = барьер

        /// <summary>
        /// Produces 8-bit RGB and an LED mask. Stored state is updated in place: baselines, the
        /// flash list, the sequence and the portal transit.
        /// </summary>
        public void Evaluate(CharacterBody body, bool alive, out byte r, out byte g, out byte b, out byte leds)
        {
            if (body != tracked)
            {
                tracked = body;
                lastHealth = -1f;
                lastLevel = body ? body.level : -1f;
            }
            float now = Time.unscaledTime;
            Color c; float frac = 1f;
            // Without a body the fraction stays 1, but the Health LED mode shows no LEDs because
            // it checks the body first.
            if (!body) c = new Color(0f, 0.15f, 0.6f); // до захода в игру — как свечение глаз
            else if (!alive) { c = new Color(0.18f, 0f, 0f); frac = 0f; }
            else
            {
                HealthComponent h = body.healthComponent;
                // The fraction covers health plus shield. For example, 60 health and 20 shield out
                // of 100 + 50 gives 80/150 ≈ 0.53. Without a health component, or with a zero
                // total, the fraction is 1.
                float full = h ? h.fullHealth + h.fullShield : 0f;
                frac = h && full > 0f ? Mathf.Clamp01((h.health + h.shield) / full) : 1f;
                c = HealthColor(frac, body);
                // Cleared before the checks below so a spent barrier or shield does not keep
                // suppressing the red effects.
                protectedBy = 0;
                if (h)
                {
                    // барьер (жёлтый) или щит (синий) рисуются поверх цвета хелса
                    if (h.barrier > 0f)
                    {
                        // Barrier as a share of full combined health (divisor at least 1); yellow
                        // brightness goes from 0.85 up to 1.0 at half or more, so bk = 0.25 gives
                        // 0.925.
                        float bk = Mathf.Clamp01(h.barrier / Mathf.Max(1f, h.fullCombinedHealth));
                        c = new Color(1f, 0.79f, 0.045f) * (0.85f + 0.15f * Mathf.Clamp01(bk * 2f));
                        protectedBy = 2;
                    }
                    else if (h.shield > 0f && h.fullShield > 0f)
                    {
                        // Shield pulses between 0.8 and 1.0 brightness and blends 70–100% by
                        // shield fraction. It only counts as protection above 15%, so the red
                        // damage flash and low-health pulse return as the shield runs out.
                        float sk = Mathf.Clamp01(h.shield / h.fullShield);
                        float pulse = 0.8f + 0.2f * Mathf.Sin(now * 1.6f);
                        c = Color.Lerp(c, new Color(0.1f, 0.8f, 1f) * pulse, 0.7f + 0.3f * sk);
                        if (sk > 0.15f) protectedBy = 1;
                    }
                    // вспышка урона — когда combinedHealth упал
                    float max = Mathf.Max(1f, h.fullCombinedHealth);
                    // Only a drop since the last frame flashes, scaled by max combined health. For
                    // example, 300 → 270 of 300 gives 0.1 and strength 0.7; healing does nothing.
                    if (lastHealth >= 0f && h.combinedHealth < lastHealth) OnDamageTaken((lastHealth - h.combinedHealth) / max);
                    lastHealth = h.combinedHealth;
                }
                Color? st = null;
                // Any exception from the hook is ignored and the computed colour is kept.
                try { st = SurvivorTint?.Invoke(body, frac); } catch { }
                if (st.HasValue) c = st.Value;
                // цвет локации — в начале уровня и на лунном базаре
                if (LocationColors.Value && (InBazaar || now < locationUntil))
                {
                    // затухает за последние 1.5 с
                    float lk = InBazaar ? 1f : Mathf.Clamp01((locationUntil - now) / 1.5f);
                    c = Color.Lerp(c, sceneColor, lk);
                }
                // вспышка уровня
                if (lastLevel >= 0f && body.level > lastLevel) FlashColor(new Color(1f, 0.8f, 0.1f), 1f, 0.05f, 0.4f, 0.8f);
                // Stored after the level comparison, so each increase flashes exactly once.
                lastLevel = body.level;

                // красноватая пульсация — телепортер заряжается
                TeleporterInteraction ti = TeleporterInteraction.instance;
                // There may be no teleporter instance, which counts as not charging.
                bool charging = ti && ti.isCharging;
                // Adds up to 25% red-orange on a sine with a period of about 3.5 s (2π / 1.8).
                if (charging) c = Color.Lerp(c, new Color(1f, 0.15f, 0.05f), 0.25f * (0.5f + 0.5f * Mathf.Sin(now * 1.8f)));
                // Flashes on the first frame after charging stops, provided the teleporter still
                // exists and is not idle.
                if (wasCharging && ti && !charging && !ti.isIdle)
                    FlashColor(new Color(1f, 0.25f, 0.1f), 1f, 0.05f, 0.5f, 1.2f);
                wasCharging = charging;

                // красный мигающий с сердцебиением при малом здоровье
                if (frac < 0.3f && protectedBy == 0)
                {
                    // This branch applies only when unprotected and below 30%.
                    float pulse;
                    if (frac < 0.15f && now - LastBeat < 1.2f) // двойной удар сердца: lub-dub
                    {
                        float dt = now - LastBeat;
                        // The first beat decays as e^(−9dt), and a second one at 0.85 height
                        // starts at 0.18 s; the larger of the two wins. At dt = 0.18 this gives
                        // 0.85, then 0.15 + 0.85 × 0.85 ≈ 0.87.
                        pulse = Mathf.Max(Mathf.Exp(-dt * 9f), (0.85f * Mathf.Exp(-Mathf.Max(0f, dt - 0.18f) * 9f)) * (dt >= 0.18f ? 1f : 0f));
                        pulse = 0.15f + 0.85f * pulse;
                    }
                    else
                    {
                        // Blink speed runs from 3 at 30% health to 7 at zero; 15% gives 5.
                        float speed = Mathf.Lerp(7f, 3f, frac / 0.3f);
                        pulse = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(now * speed));
                    }
                    // Pulls 85% toward red, then scales by the pulse, so brightness dips to 15–35%
                    // between beats.
                    c = Color.Lerp(c, new Color(1f, 0f, 0f), 0.85f) * pulse;
                }
            }
            if (portalTransit)
            {
                // Reaches the destination colour after 1.5 s; transit ends after 6 s if no stage
                // start arrives first.
                float k = Mathf.Clamp01((now - portalStart) / 1.5f);
                c = Color.Lerp(c, portalColor, k);
                if (now - portalStart > 6f) portalTransit = false;
            }
            // Flashes are blended onto this copy, leaving c unchanged.
            Color paint = c;
            // Oldest first, so the newest flash is blended last and ends up on top; i steps back
            // after RemoveAt so no entry is skipped.
            for (int i = 0; i < flashes.Count; i++)
            {
                Flash f = flashes[i]; float t = now - f.Start;
                // Total lifetime of the flash; once elapsed time reaches it, the entry is removed.
                float total = f.Attack + f.Hold + f.Fade;
                if (t >= total) { flashes.RemoveAt(i--); continue; }
                // Envelope weight: with Attack 0.05, Hold 0.4 and Fade 0.8, t = 0.85 gives 1 −
                // 0.4/0.8 = 0.5. A zero Attack jumps straight to 1, and Fade is floored to avoid
                // division by zero.
                float k = t < f.Attack ? (f.Attack > 0 ? t / f.Attack : 1f)
                        : t < f.Attack + f.Hold ? 1f
                        : 1f - (t - f.Attack - f.Hold) / Mathf.Max(0.001f, f.Fade);
                // Rainbow hue completes a cycle every 2/3 s; Blink switches colour every 0.125 s.
                Color fc = f.Rainbow ? Color.HSVToRGB((t * 1.5f) % 1f, 1f, 1f)
                         : f.Blink ? ((int)(t * 8f) % 2 == 0 ? f.Color : f.Color2)
                         : f.Color;
                // Strength scales the weight, so a 0.25-strength flash at full envelope is only a
                // 25% blend.
                paint = Color.Lerp(paint, fc, Mathf.Clamp01(k * f.Strength));
            }
            // When more than 24 remain, the oldest are dropped first.
            if (flashes.Count > 24) flashes.RemoveRange(0, flashes.Count - 24);

            float bright = Brightness.Value;
            // The scaled channel is clamped before conversion, so 1.2 × 1.0 becomes 255 rather
            // than overflowing the byte.
            r = (byte)Mathf.RoundToInt(Mathf.Clamp01(paint.r * bright) * 255f);
            g = (byte)Mathf.RoundToInt(Mathf.Clamp01(paint.g * bright) * 255f);
            b = (byte)Mathf.RoundToInt(Mathf.Clamp01(paint.b * bright) * 255f);

            // 5 светодиодов тач-панели
            int n;
            switch (Leds.Value)
            {
                case PlayerLedMode.Health:
                    // левые зажигаются первыми: ceil(healthFrac*5), мигают при малом здоровье
                    n = !body ? 0 : Mathf.CeilToInt(frac * 5f - 0.001f);
                    leds = 0;
                    for (int i = 0; i < n; i++) leds |= (byte)(1 << i);
                    // With one or zero LEDs lit on a living body, the leftmost LED toggles every
                    // 0.25 s: the even phase clears it, and the odd phase keeps bit 0 or sets it
                    // when n is 0.
                    if (body && alive && n <= 1 && ((int)(now * 4f)) % 2 == 0) leds = 0;    // одна левая — мигает
                    else if (body && alive && n == 0) leds = 0x01;                          // совсем пусто, но жив — левая мигает
                    break;
                case PlayerLedMode.Player1:
                    leds = 0x04; // индикатор: один средний светодиод — первый игрок
                    break;
                default:
                    leds = 0x00;
                    break;
            }

            // серии поверх хелс-шкалы и событий выше; победу и поражение — до окончания контроллируемой фазы (после неё свичит сцена)
            if (seq != Seq.None)
            {
                // Death ends early once a living body is seen more than 0.3 s after it started.
                if (seq == Seq.Death && body && alive && now - seqStart > 0.3f) seq = Seq.None;
                if ((seq == Seq.Lose || seq == Seq.Win) && body && body != seqBody) seq = Seq.None;
                // Starts from the blended colour; ApplySeq overwrites it and the LEDs only when it
                // returns true.
                Color sc = paint;
                // A finished sequence, or flashes being disabled, clears seq so later frames skip
                // this block.
                if (seq != Seq.None && Flashes.Value && ApplySeq(ref sc, ref leds, now))
                {
                    r = (byte)Mathf.RoundToInt(Mathf.Clamp01(sc.r * bright) * 255f);
                    g = (byte)Mathf.RoundToInt(Mathf.Clamp01(sc.g * bright) * 255f);
                    b = (byte)Mathf.RoundToInt(Mathf.Clamp01(sc.b * bright) * 255f);
                }
                else seq = Seq.None;
            }
            // The forced value replaces any sequence colour too, while the LED mask is left as
            // computed.
            if (Mode.Value == LightbarMode.Off) { r = 0; g = 0; b = 64; }
        }

        /// <summary>
        /// Survivor mode uses the body colour when its alpha is above zero, otherwise the standard
        /// ramp. The ramp is green above 0.85, orange→green over 0.6–0.85 (0.725 is halfway),
        /// orange over 0.3–0.6, and red→orange over 0.2–0.3.
        /// </summary>
        private Color HealthColor(float frac, CharacterBody body)
        {
            if (Mode.Value == LightbarMode.Survivor && body.bodyColor.a > 0f)
            {
                // цвет персонажа + резкий переход к красному при низком здоровье (ниже 50%)
                Color sc = body.bodyColor; sc.a = 1f; // полная непрозрачность
                // Color.Lerp clamps, so a fraction of 0.1 or less is pure red and 0.3 is halfway
                // to the body colour.
                if (frac <= 0.5f) return Color.Lerp(new Color(1f, 0f, 0f), sc, (frac - 0.1f) / 0.4f);
                return sc;
            }
            Color green = new Color(0f, 1f, 0.15f);
            Color orange = new Color(1f, 0.38f, 0f);
            Color red = new Color(1f, 0f, 0f);
            if (frac > 0.6f) return Color.Lerp(orange, green, Mathf.Clamp01((frac - 0.6f) / 0.25f));
            if (frac > 0.3f) return orange;
            return Color.Lerp(red, orange, Mathf.Clamp01((frac - 0.2f) / 0.1f));
        }

        /// <summary>
        /// Unsubscribes both static events; it leaves flashes and sequence state untouched.
        /// </summary>
        public void Dispose()
        {
            Stage.onStageStartGlobal -= OnStageStart;
            SceneExitController.onBeginExit -= OnBeginExit;
        }
    }
}
