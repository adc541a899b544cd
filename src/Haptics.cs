/*
 * Turns game events for one local player into two DualSense motor levels, a heavy one and a light
 * one, as bytes 0..255 each frame. Event handlers queue short impulses into one shared list.
 * Evaluate then adds continuous parts for hold, movement, camera shake, shield and heartbeat, and
 * sums every impulse with a 1 − t² decay and a left/right pan. EvaluateImpulses is the menu path
 * and keeps only UI clicks. Evaluate attaches to a new body when the body changes, subscribing to
 * its landing and inventory events, and Detach drops those subscriptions and all combat impulses.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using RoR2.Skills;

namespace DualSenseRain
{
    // Тактильная отдача DualSense по игровым событиям: складывает затухающие импульсы и непрерывные
    // составляющие в силу тяжёлого и лёгкого моторов. Ползунки: MasterScale (вся тряска 0..2),
    // ReplaceGameVibration (выкл. штатную тряску), ScreenShake, Damage, Firing, Landing,
    // ItemPickup; Heartbeat / HeartbeatThreshold.
    internal sealed class Haptics
    {
        public readonly ConfigEntry<float> ShieldHum; // лёгкий гул, пока на тебе щит
        public readonly ConfigEntry<bool> DirectionalDamage; // урон слева/справа сильнее ощущается с той стороны
        /// <summary>
        /// Called once per accepted step with the surface, an amplitude already times MasterScale,
        /// the pan, the sprint flag and Step.IsLight. A true result marks the step impulse noHd, so
        /// Evaluate still drives the motors with it but calls no OnTransient for it.
        /// </summary>
        public System.Func<string, float, float, bool, bool, bool> StepTexture; // текстура шагов; true — шаг уже отыгран ею
        /// <summary>
        /// Receives the movement kind (1 rolling, 2 crackling roll, 3 run hum), the speed 0..1 and
        /// the sprint flag on each frame in which Movement adds that part.
        /// </summary>
        public System.Action<int, float, bool> MoveTick; // тиканье паттерна бега/качения
        /// <summary>
        /// Multiplies the rolling and run-hum parts by 0.25 instead of 1; the sway part is not
        /// affected.
        /// </summary>
        public bool HdTextures;            // при HD-текстурах непрерывная часть движения приглушается
        /// <summary>
        /// Evaluate sets these to hold + movement + shake + shield level times master, clamped to
        /// 0..1, before impulses are summed, so impulses are not included; EvaluateImpulses sets
        /// both to zero.
        /// </summary>
        public float ContinuousHeavy, ContinuousLight; // текущая непрерывная часть (качение/бег)
        /// <summary>
        /// Fired once per impulse when its start time is reached, with heavy and light already
        /// times master; the menu path always passes pan 0.5.
        /// </summary>
        public System.Action<float, float, float, float> OnTransient; // (heavy, light, duration, pan) — старт импульса
        public System.Action<float> OnBeat; // сердцебиение (срочность 0..1)
        public readonly ConfigEntry<float> Footsteps; // шаги персонажа и движение (бег, качение)
        /// <summary>
        /// Unscaled time of the last accepted footstep, for the 0.08 s debounce.
        /// </summary>
        private float lastStepAt;
        public readonly ConfigEntry<float> Hits;           // попадания и убийства врагов
        public readonly ConfigEntry<float> CharacterEffects; // особые эффекты: заряд навыков и прочее
        public System.Action<float> LandingCallback; // сила приземления 0..1
        /// <summary>
        /// Unscaled times of the last hit and kill feedback, used to space out OnDamageDealt
        /// impulses.
        /// </summary>
        private float lastHitAt;
        private float lastKillAt;
        /// <summary>
        /// Set by SetHold, already times CharacterEffects, and added to every Evaluate frame until
        /// SetHold is called again.
        /// </summary>
        private float holdHeavy;
        private float holdLight;
        public ConfigEntry<float> MenuHaptics; // вибрация в меню: пункты, кнопки, навыки, выбор персонажа
        /// <summary>
        /// Entries are structs, so a change to one must be written back by index.
        /// </summary>
        private readonly List<Impulse> impulses = new List<Impulse>();
        private CharacterBody trackedBody;
        private CharacterMotor trackedMotor;
        private Inventory trackedInventory;
        private float lastHealth = -1f;
        /// <summary>
        /// Unscaled time before which no new heartbeat starts.
        /// </summary>
        private float nextBeat;
        /// <summary>
        /// Seconds during which inventory changes give no feedback; counted down only inside
        /// Evaluate.
        /// </summary>
        private float pickupCooldown;
        /// <summary>
        /// Per-character step and movement values read by OnFootstep and Movement: base strengths,
        /// duration, clicks, and the rolling, sway and run-hum amounts.
        /// </summary>
        public StepFx Step = new StepFx();

        public readonly ConfigEntry<float> MasterScale;
        public readonly ConfigEntry<float> ScreenShake;
        public readonly ConfigEntry<float> Damage;
        public readonly ConfigEntry<float> Firing;
        public readonly ConfigEntry<float> Landing;
        public readonly ConfigEntry<float> ItemPickup;
        public readonly ConfigEntry<bool> Heartbeat;
        public readonly ConfigEntry<float> HeartbeatThreshold;
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> ReplaceGameVibration;

        /// <summary>
        /// Binds each setting in the "Haptics" section of the given file. The float sliders are
        /// limited to 0..2, except ShieldHum (0..0.3) and HeartbeatThreshold (0.05..0.6).
        /// </summary>
        public Haptics(ConfigFile c)
        {
            Enabled = c.Bind("Haptics", "Enabled", true, "Тактильная отдача DualSense (вибрация актуаторов) от игровых событий.");
            ReplaceGameVibration = c.Bind("Haptics", "ReplaceGameVibration", true,
                "Отключить штатную вибрацию игры (только тряска камеры), чтобы она не перебивала мод. Тряска камеры всё равно передаётся через ScreenShake.");
            MasterScale = c.Bind("Haptics", "MasterScale", 1f, new ConfigDescription(
                "Общая сила вибрации. Также умножается на «Вибрацию геймпада» из настроек игры.", new AcceptableValueRange<float>(0f, 2f)));
            ScreenShake = c.Bind("Haptics", "ScreenShake", 1f, new ConfigDescription("Взрывы, удары боссов, тряска камеры.", new AcceptableValueRange<float>(0f, 2f)));
            Damage = c.Bind("Haptics", "Damage", 1f, new ConfigDescription("Получение урона (сила зависит от доли потерянного здоровья).", new AcceptableValueRange<float>(0f, 2f)));
            Firing = c.Bind("Haptics", "Firing", 0.6f, new ConfigDescription("Отдача при использовании способностей.", new AcceptableValueRange<float>(0f, 2f)));
            Landing = c.Bind("Haptics", "Landing", 1f, new ConfigDescription("Приземление после падения с высоты.", new AcceptableValueRange<float>(0f, 2f)));
            ItemPickup = c.Bind("Haptics", "ItemPickup", 0.7f, new ConfigDescription("Подбор предмета.", new AcceptableValueRange<float>(0f, 2f)));
            Footsteps = c.Bind("Haptics", "Footsteps", 0.6f, new ConfigDescription("Шаги персонажа (при беге сильнее). 0 — выключить.", new AcceptableValueRange<float>(0f, 2f)));
            Hits = c.Bind("Haptics", "Hits", 1f, new ConfigDescription("Отдача от попаданий по врагам и убийств (у бойцов ближнего боя сильнее).", new AcceptableValueRange<float>(0f, 2f)));
            CharacterEffects = c.Bind("Haptics", "CharacterEffects", 1f, new ConfigDescription("Особые эффекты персонажей: зарядка, прицел, лучи, мощные выстрелы.", new AcceptableValueRange<float>(0f, 2f)));
            Heartbeat = c.Bind("Haptics", "Heartbeat", true, "Сердцебиение при низком здоровье.");
            MenuHaptics = c.Bind("Haptics", "MenuHaptics", 1f, new ConfigDescription(
                "Вибрация в меню: щелчок при перемещении по пунктам, нажатие кнопок, выбор персонажа и способностей. 0 — выключить.",
                new AcceptableValueRange<float>(0f, 2f)));
            ShieldHum = c.Bind("Haptics", "ShieldHum", 0.05f, new ConfigDescription("Совсем лёгкий гул, пока на тебе щит («ты под защитой»). 0 — выключить.", new AcceptableValueRange<float>(0f, 0.3f)));
            DirectionalDamage = c.Bind("Haptics", "DirectionalDamage", true, "Урон слева/справа сильнее ощущается с той стороны геймпада, откуда пришёл удар.");
            HeartbeatThreshold = c.Bind("Haptics", "HeartbeatThreshold", 0.3f,
                new ConfigDescription("Доля здоровья, ниже которой начинается сердцебиение.", new AcceptableValueRange<float>(0.05f, 0.6f)));
        }

        // Шаги по типу поверхности под ногами: твёрдые поверхности сильнее рубят, мягкие (снег, песок,
        // грязь, вода) гасят резкий удар, но дают более долгий плотный гул.
        private static void Surface(string sd, ref float h, ref float l, ref float d)
        {
            // A null or empty name leaves the three values unchanged.
            if (string.IsNullOrEmpty(sd)) return;
            // Keywords match as lowercase substrings and the first matching branch wins, so a name
            // with both "ice" and "stone" counts as ice. Example: metal turns h 0.3, l 0.2, d 0.08
            // into 0.24, 0.36 and 0.056.
            sd = sd.ToLowerInvariant();
            if (sd.Contains("ice")) { h *= 0.6f; l *= 1.6f; d *= 0.6f; }                  // лёд: скользко, шорох
            else if (sd.Contains("snow")) { h *= 0.8f; l *= 0.5f; d *= 1.4f; }            // снег: мягкий гул
            else if (sd.Contains("sand") || sd.Contains("sulfur") || sd.Contains("ash")) { h *= 0.85f; l *= 0.6f; d *= 1.5f; } // песок
            else if (sd.Contains("mud") || sd.Contains("goo") || sd.Contains("water") || sd.Contains("swamp")) { h *= 1.1f; l *= 0.4f; d *= 1.7f; } // грязь/вода
            else if (sd.Contains("metal") || sd.Contains("mech") || sd.Contains("robot")) { h *= 0.8f; l *= 1.8f; d *= 0.7f; } // металл: звонкий щелчок
            else if (sd.Contains("wood")) { h *= 1.0f; l *= 1.2f; d *= 0.9f; }            // дерево
            else if (sd.Contains("grass") || sd.Contains("dirt") || sd.Contains("moss")) { h *= 0.85f; l *= 0.7f; d *= 1.1f; } // трава/мох
            else if (sd.Contains("stone") || sd.Contains("rock") || sd.Contains("lunar")) { h *= 1.0f; l *= 1.1f; d *= 0.9f; } // камень
        }

        public void Add(float heavy, float light, float duration, float pan = 0.5f)
        {
            // Starts at the current unscaled time with no slider applied; pan 0.5 keeps the heavy
            // and light parts on their own motors.
            impulses.Add(new Impulse { heavy = heavy, light = light, start = Time.unscaledTime, duration = duration, pan = pan });
        }

        public void OnDamageTaken(float fraction, float pan)
        {
            if (Damage.Value <= 0f) return;
            // Strength rises linearly with the lost fraction and saturates at a quarter of health.
            // Fraction 0.1 gives t 0.4, amount 0.22 + 0.43 × 0.4 ≈ 0.39 and duration 0.07 + 0.21 ×
            // 0.4 ≈ 0.15 s. Fraction 0.25 or more gives 0.65 and 0.28 s, all times Damage.
            float amount = Mathf.Lerp(0.22f, 0.65f, Mathf.Clamp01(fraction * 4f)) * Damage.Value;
            // A centred impulse is split by its own heavy and light parts instead of by side.
            if (!DirectionalDamage.Value) pan = 0.5f;
            Add(amount, amount * 0.7f, Mathf.Lerp(0.07f, 0.28f, Mathf.Clamp01(fraction * 4f)), pan);
        }

        public void Boom(float k)
        {
            // With the ScreenShake slider, k can reach 2, so heavy can exceed 1, while Lerp caps
            // the duration at 0.4 s. With the slider at 1 and k 0.5, the impulse is 0.5 heavy and
            // 0.225 light over 0.26 s. Values at or below 0.02 are dropped.
            k = Mathf.Clamp01(k) * ScreenShake.Value;
            if (k > 0.02f) Add(k, k * 0.45f, Mathf.Lerp(0.12f, 0.4f, k), 0.5f);
        }

        // Шаги: затухающий удар по земле, при включённых щелчках — ещё короткий лёгкий щелчок
        // с противоположной стороны чуть позже. При беге сильнее.
        public void OnFootstep(bool sprinting, string surface)
        {
            float scale = Footsteps.Value;
            if (scale <= 0f || Step.NoSteps) return;
            float now = Time.unscaledTime;
            // Steps less than 0.08 s apart are dropped, so double-reported footfalls give one
            // impulse.
            if (now - lastStepAt < 0.08f) return;
            lastStepAt = now;
            // The sprint boost is 1.35, or 1.15 when Step.IsLight.
            float mul = sprinting ? (Step.IsLight ? 1.15f : 1.35f) : 1f;
            float h = Step.Heavy, l = Step.Light, d = Step.Dur;
            Surface(surface, ref h, ref l, ref d);
            // шаги попеременно смещены влево и вправо
            stepLeft = !stepLeft;
            // The side flips on each accepted step, so consecutive steps alternate between pan 0.2
            // and 0.8, which Evaluate maps mostly to the heavy and the light motor.
            float pan = stepLeft ? 0.2f : 0.8f;
            float master = MasterScale.Value;
            // Example: h 0.3, l 0.2, slider 0.6 and sprint 1.35 give 0.5 × 0.9 × 0.6 × 1.35 ≈
            // 0.36.
            float amp = Mathf.Clamp01((h + l) * 0.9f * scale * mul);
            bool textured = StepTexture != null && StepTexture(surface, amp * master, pan, sprinting, Step.IsLight);
            impulses.Add(new Impulse { heavy = h * scale * mul, light = l * scale * mul, start = now, duration = d, pan = pan, noHd = textured });
            // короткий щелчок с другой стороны
            if (Step.Clicks) AddDelayed(0f, l * scale * 0.8f, 0.02f, 0.06f, 1f - pan);
        }

        private bool stepLeft;

        private void Movement(CharacterBody body, ref float heavy, ref float light)
        {
            float scale = Footsteps.Value;
            // Adds nothing when the slider is off or the character has none of the three
            // continuous parts.
            if (scale <= 0f || (Step.Rolling <= 0f && Step.Sway <= 0f && Step.RunHum <= 0f)) return;
            var m = body.characterMotor;
            if (!m || !m.isGrounded) return;
            Vector3 v = m.velocity; v.y = 0f;
            // Horizontal speed is divided by the expected top speed (times the sprint multiplier
            // when sprinting), floored at 1 so a zero speed stat cannot divide by zero. Example: 5
            // m/s at moveSpeed 10, not sprinting, gives 0.5. Below 0.05 the character counts as
            // standing.
            float spd = Mathf.Clamp01(v.magnitude / Mathf.Max(1f, body.moveSpeed * (body.isSprinting ? body.sprintingSpeedMultiplier : 1f)));
            if (spd < 0.05f) return;
            float t = Time.unscaledTime;
            float crisp = HdTextures ? 0.25f : 1f;
            if (Step.Rolling > 0f)
            {
                if (Step.RollKind == 2) // потрескивание, частота растёт со скоростью
                {
                    // Swings between 0.6 and 1.0, faster as speed rises (8 to 18 rad/s).
                    float pop = 0.8f + 0.2f * Mathf.Sin(t * Mathf.Lerp(8f, 18f, spd));
                    heavy += Step.Rolling * 0.55f * scale * spd * pop * crisp;
                    light += Step.Rolling * 0.6f * scale * spd * crisp;
                }
                else // качение неровными всплесками вместо ровного гудения
                {
                    // The product of two sines gives an uneven 0.4..1.0 envelope rather than a
                    // steady level.
                    float env = 0.7f + 0.3f * Mathf.Sin(t * 37f) * Mathf.Sin(t * 11f);
                    heavy += Step.Rolling * scale * spd * env * crisp;
                    light += Step.Rolling * 0.25f * scale * spd * crisp;
                }
                MoveTick?.Invoke(Step.RollKind == 2 ? 2 : 1, spd, body.isSprinting);
            }
            if (Step.RunHum > 0f)
            {
                float g = 0.85f + 0.15f * Mathf.Sin(t * 5f); // ровный гул бега
                heavy += Step.RunHum * scale * spd * g * (body.isSprinting ? 1.4f : 1f) * crisp;
                MoveTick?.Invoke(3, spd, body.isSprinting);
            }
            if (Step.Sway > 0f)
            {
                // Runs 0..1 at SwayHz cycles per second, 40% faster while sprinting. It feeds only
                // the light motor and is not damped by crisp.
                float hz = Step.SwayHz * (body.isSprinting ? 1.4f : 1f);
                float sway = 0.5f + 0.5f * Mathf.Sin(t * hz * Mathf.PI * 2f);
                light += Step.Sway * scale * spd * sway; // мягкое покачивание — лёгкий мотор
            }
        }

        // Отдача способности: импульс из fx, громкостью ползунка Firing.
        public void OnSkill(HFx fx)
        {
            float scale = Firing.Value; // отдача от способностей — та же группа ползунков, что и стрельба
            // A centred impulse; an unset fx or a zero slider adds nothing.
            if (scale > 0f && fx.IsSet) Add(fx.Heavy * scale, fx.Light * scale, fx.Dur, 0.5f);
        }

        // Особый эффект тела/предмета (зарядка, прицел): всё — громкостью ползунка CharacterEffects.
        public void OnState(HFx fx)
        {
            float scale = CharacterEffects.Value;
            if (scale > 0f && fx.IsSet) Add(fx.Heavy * scale, fx.Light * scale, fx.Dur, 0.5f);
        }

        // Отдача при попадании / убийстве: сила умножается на scale; крит сильнее обычного попадания.
        public void OnDamageDealt(bool crit, bool killed, float scale)
        {
            float k = Hits.Value * scale;
            if (k <= 0f) return;
            float now = Time.unscaledTime;
            // A kill counts only if the previous one was more than 0.08 s ago. A kill inside that
            // window falls through to the hit branch and is felt as a hit if the 0.035 s hit
            // spacing allows.
            if (killed && now - lastKillAt > 0.08f)
            {
                lastKillAt = now;
                Add(0.25f * k, 0.30f * k, 0.09f, 0.5f);
            }
            else if (now - lastHitAt >= 0.035f)
            {
                lastHitAt = now;
                // With k 1, a crit is 0.12 heavy and 0.32 light for 0.05 s, and a normal hit is
                // 0.04 and 0.16 for 0.035 s, so hits sit mostly on the light motor.
                if (crit) Add(0.12f * k, 0.32f * k, 0.05f, 0.5f);
                else Add(0.04f * k, 0.16f * k, 0.035f, 0.5f);
            }
        }

        // Удерживаемая непрерывная вибрация (лучи, зарядка) — ползунок CharacterEffects.
        public void SetHold(float heavy, float light)
        {
            float scale = CharacterEffects.Value;
            // The values replace the previous hold rather than add to it; passing zeros stops it.
            holdHeavy = heavy * scale;
            holdLight = light * scale;
        }

        public void OnEquipment()
        {
            float scale = Firing.Value;
            // Fixed centred impulse, 0.6 heavy and 0.5 light for 0.25 s, times Firing.
            if (scale > 0f) Add(0.6f * scale, 0.5f * scale, 0.25f, 0.5f);
        }

        // Отвязать подписки на событиях персонажа (при выходе в меню, чтоб не висеть после EndOfGame).
        public void Detach()
        {
            // The Unity object checks skip components that are null or destroyed.
            if (trackedMotor) trackedMotor.onHitGroundAuthority -= OnHitGround;
            if (trackedInventory) trackedInventory.onInventoryChanged -= OnInventoryChanged;
            trackedBody = null; trackedMotor = null; trackedInventory = null; lastHealth = -1f;
            // UI clicks survive, so queued menu feedback keeps playing; the SetHold values are not
            // reset here.
            impulses.RemoveAll(i => !i.ui); // боевые толчки без персонажа больше не нужны
        }

        // Вибрация меню: один щелчок на вход в пункт / нажатие, умножается на свой масштаб.
        public void AddUi(float heavy, float light, float duration)
        {
            float scale = MenuHaptics.Value;
            if (scale <= 0f) return;
            // Only MenuHaptics is applied here; MasterScale and the game's vibration setting come
            // in at evaluation.
            impulses.Add(new Impulse { heavy = heavy * scale, light = light * scale, start = Time.unscaledTime, duration = duration, pan = 0.5f, ui = true });
        }

        // Импульс с задержкой: стартует через delay секунд.
        public void AddDelayed(float heavy, float light, float duration, float delay, float pan = 0.5f)
        {
            // Like Add, no slider is applied; the start can lie in the future, and the impulse
            // stays silent until it is reached.
            impulses.Add(new Impulse { heavy = heavy, light = light, start = Time.unscaledTime + delay, duration = duration, pan = pan });
        }

        public void AddUiDelayed(float heavy, float light, float duration, float delay)
        {
            float scale = MenuHaptics.Value;
            if (scale <= 0f) return;
            impulses.Add(new Impulse { heavy = heavy * scale, light = light * scale, start = Time.unscaledTime + delay, duration = duration, pan = 0.5f, ui = true });
        }

        // Только ui-толчки (щелчки меню) — без завязки на персонажа и без тяжёлых событий в игре.
        public void EvaluateImpulses(LocalUser user, out byte heavyOut, out byte lightOut)
        {
            float now = Time.unscaledTime;
            float h = 0f, l = 0f;
            // MasterScale times the profile's gamepad vibration scale, or times 1 when there is no
            // user or profile.
            float master = MasterScale.Value * (user?.userProfile?.gamepadVibrationScale ?? 1f);
            ContinuousHeavy = ContinuousLight = 0f;
            // Iterating backwards keeps the remaining indices valid while RemoveAt deletes
            // entries.
            for (int i = impulses.Count - 1; i >= 0; i--)
            {
                var it = impulses[i];
                if (!it.ui) { impulses.RemoveAt(i); continue; } // боевые толчки в меню не считаем и не копим
                // Progress of the impulse: negative before a delayed start, 1 at its end.
                float t = (now - it.start) / it.duration;
                // fired is written back because Impulse is a struct; without that, OnTransient
                // would repeat every frame.
                if (t >= 0f && !it.fired) { it.fired = true; impulses[i] = it; OnTransient?.Invoke(it.heavy * master, it.light * master, it.duration, 0.5f); }
                if (t >= 1f) { impulses.RemoveAt(i); continue; }
                if (t < 0f) continue;
                // Quadratic decay: 1 at the start, 0.75 at half time, 0 at the end.
                float k = 1f - t * t;
                h += it.heavy * k;
                l += it.light * k;
            }
            // The sum is scaled and clamped before conversion; for example, 0.4 at master 1 gives
            // 102.
            heavyOut = (byte)Mathf.RoundToInt(Mathf.Clamp01(h * master) * 255f);
            lightOut = (byte)Mathf.RoundToInt(Mathf.Clamp01(l * master) * 255f);
        }

        // Сила моторов за кадр: удержание, движение, тряска камеры, щит, сердцебиение и импульсы.
        public void Evaluate(CharacterBody body, LocalUser user, out byte heavyOut, out byte lightOut)
        {
            // Both outputs start at zero, so a missing body yields silence.
            heavyOut = lightOut = 0;
            // A changed body, including one that became null, re-attaches, which also clears the
            // old body's combat impulses; Attach(null) leaves nothing tracked.
            if (body != trackedBody) Attach(body);
            if (!body) return;
            float now = Time.unscaledTime;

            float heavy = holdHeavy, light = holdLight;
            Movement(body, ref heavy, ref light);

            // Тряска камеры: величина её смещения.
            var rig = user?.cameraRigController;
            if (rig && ScreenShake.Value > 0f)
            {
                // Read every frame from the rig's raw displacement; each part is clamped to 1
                // before it is added.
                float shake = rig.rawScreenShakeDisplacement.magnitude * ScreenShake.Value;
                heavy += Mathf.Clamp01(shake * 0.6f);
                light += Mathf.Clamp01(shake * 0.25f);
            }

            // Щит — лёгкий гул; сердцебиение при здоровье ниже порога, чаще и сильнее при меньшем здоровье.
            var health = body.healthComponent;
            if (health)
            {
                // At the 0.05 default, the shield adds 0.03 heavy and 0.015 light every frame.
                if (health.shield > 0f && ShieldHum.Value > 0f) { heavy += ShieldHum.Value * 0.6f; light += ShieldHum.Value * 0.3f; }
                // A zero full health counts as full, so no heartbeat starts.
                float frac = health.fullHealth > 0f ? health.health / health.fullHealth : 1f;
                if (Heartbeat.Value && health.alive && frac < HeartbeatThreshold.Value && now >= nextBeat)
                {
                    // Example: threshold 0.3 and health fraction 0.15 give urgency 0.5, the next
                    // beat 0.825 s later and strength 0.525, with a second beat of 0.3675 at +0.17
                    // s.
                    float urgency = 1f - frac / HeartbeatThreshold.Value;
                    float interval = Mathf.Lerp(1.1f, 0.55f, urgency);
                    nextBeat = now + interval;
                    float strength = Mathf.Lerp(0.3f, 0.75f, urgency);
                    Add(strength, 0f, 0.07f, 0.5f);
                    // «лаб-дуб»: второй удар чуть слабее и позже.
                    impulses.Add(new Impulse { heavy = strength * 0.7f, light = 0f, start = now + 0.17f, duration = 0.07f, pan = 0.5f });
                    OnBeat?.Invoke(urgency);
                }
            }
            // The only place the pickup cooldown counts down, so it runs only while Evaluate has a
            // body.
            if (pickupCooldown > 0f) pickupCooldown -= Time.unscaledDeltaTime;

            float master = MasterScale.Value * (user?.userProfile?.gamepadVibrationScale ?? 1f); // «Вибрация геймпада» из настроек игры
            // Captured before impulses are added, so outside readers get only the continuous
            // level.
            ContinuousHeavy = Mathf.Clamp01(heavy * master); ContinuousLight = Mathf.Clamp01(light * master);
            for (int i = impulses.Count - 1; i >= 0; i--)
            {
                var it = impulses[i];
                float t = (now - it.start) / it.duration;
                // noHd impulses skip the callback but still add to the motor levels below.
                if (t >= 0f && !it.fired) { it.fired = true; impulses[i] = it; if (!it.noHd) OnTransient?.Invoke(it.heavy * master, it.light * master, it.duration, it.pan); }
                if (t >= 1f) { impulses.RemoveAt(i); continue; }
                if (t < 0f) continue;
                float k = 1f - t * t;
                // Панорама: сторона рулит долей силы (pan из событий: урон — фактическая сторона).
                float left = Mathf.Min(1f, 2f * (1f - it.pan)), right = Mathf.Min(1f, 2f * it.pan);
                float total = it.heavy + it.light;
                // Centred impulses keep their own heavy/light split. Off centre, the impulse's
                // heavy + light total is shared by side. At pan 0.2, the heavy motor gets 0.75 ×
                // total × k and the light motor 0.3 × total × k, so left events land on the heavy
                // motor and right ones on the light motor. Max avoids dividing by a zero total.
                heavy += total * k * left * (it.pan == 0.5f ? it.heavy / Mathf.Max(0.0001f, total) : 0.75f);
                light += total * k * right * (it.pan == 0.5f ? it.light / Mathf.Max(0.0001f, total) : 0.75f);
            }

            heavyOut = (byte)Mathf.RoundToInt(Mathf.Clamp01(heavy * master) * 255f);
            lightOut = (byte)Mathf.RoundToInt(Mathf.Clamp01(light * master) * 255f);
        }

        void Attach(CharacterBody body)
        {
            // Detach runs first so the old body's handlers are removed before new ones are added;
            // otherwise the old motor and inventory would keep calling in.
            Detach();
            trackedBody = body;
            if (!body) return;
            trackedMotor = body.characterMotor;
            if (trackedMotor) trackedMotor.onHitGroundAuthority += OnHitGround;
            trackedInventory = body.inventory;
            if (trackedInventory) trackedInventory.onInventoryChanged += OnInventoryChanged;
            // A one-second window so items given on spawn produce no pickup clicks.
            pickupCooldown = 1f; // пропустить первичную раздачу стартовых предметов
        }

        void OnHitGround(ref CharacterMotor.HitGroundInfo info)
        {
            // Приземление: сила по вертикальной скорости падения.
            float fall = -info.velocity.y;
            // Fall speeds below 12 are ignored.
            if (fall < 12f) return; // короткие прыжки не чувствуются
            // With the slider at zero, the callback still gets the strength, but no vibration is
            // queued.
            if (Landing.Value <= 0f) { LandingCallback?.Invoke(Mathf.Clamp01((fall - 12f) / 30f)); return; }
            // Strength goes from 0 at fall speed 12 to 1 at 42. A fall of 27 gives 0.5, queuing
            // 0.65 heavy and 0.1 light for 0.175 s, times Landing.
            float amount = Mathf.Clamp01((fall - 12f) / 30f);
            LandingCallback?.Invoke(amount);
            Add((0.3f + 0.7f * amount) * Landing.Value, (0.2f * amount) * Landing.Value, 0.1f + 0.15f * amount);
        }

        void OnInventoryChanged()
        {
            if (ItemPickup.Value <= 0f || pickupCooldown > 0f) return;
            // Changes within the next 0.15 s are ignored, so several items at once give one
            // feedback.
            pickupCooldown = 0.15f;
            Add(0f, 0.5f * ItemPickup.Value, 0.05f); // мягкий щелчок: хапнул — держи
            // Second, weaker click 0.09 s after the first.
            impulses.Add(new Impulse { heavy = 0f, light = 0.35f * ItemPickup.Value, start = Time.unscaledTime + 0.09f, duration = 0.06f, pan = 0.5f });
        }

        /// <summary>
        /// fired makes OnTransient run once per impulse. ui keeps an impulse through Detach and
        /// makes it the only kind EvaluateImpulses keeps. noHd makes Evaluate skip OnTransient for
        /// it.
        /// </summary>
        private struct Impulse { public float heavy, light, start, duration, pan; public bool fired, ui, noHd; }
    }
}
