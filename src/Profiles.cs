/*
 * Builds lookup tables once, in the static constructor. Body names map to SurvivorProfile records:
 * per-slot fire haptics, ready triggers, pulses, kicks, aim assist and footsteps. Full state type
 * names map to StateFx records (enter, hold, tail, exit and late effects on the triggers and the
 * body) and to SkillFeel records (ready cues and shot kicks). Every helper gets or creates a
 * shared entry and mutates it, so the constructor's call order is part of the data: a later write
 * to the same state, slot or step field replaces an earlier one. Bodies must be registered before
 * sections that index Survivors directly. Profiles are read through For, which falls back to
 * Default; States and Skills are public readonly dictionaries.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DualSenseRain
{
    /// <summary>
    /// Per-survivor, per-skill tactile signatures: trigger effects (vibration / resistance)
    /// per skill slot and state, plus hand-authored body rumble envelopes.
    /// </summary>
    static class Profiles
    {
        /// <summary>
        /// Keyed by body name. Surv stores a fresh profile under its name, so registering the same
        /// body twice discards everything written to the first one. WeaponFeel, Bow and Tuning read
        /// entries with the indexer, so they depend on the survivor sections having run first.
        /// </summary>
        public static readonly Dictionary<string, SurvivorProfile> Survivors = new Dictionary<string, SurvivorProfile>();
        /// <summary>
        /// Keyed by the full state type name, never by body, so every body that runs a state of a
        /// given name shares one StateFx. St is the only method that creates entries, and it reuses
        /// an existing one. That is why later sections can add fields to, or overwrite fields of, a
        /// state an earlier section set up.
        /// </summary>
        public static readonly Dictionary<string, StateFx> States = new Dictionary<string, StateFx>();
        /// <summary>
        /// Returned by For for any body not in Survivors and never added to that dictionary. The
        /// constructor configures its Secondary, Utility and Special slots only, so its Primary
        /// keeps whatever a new SurvivorProfile starts with.
        /// </summary>
        public static readonly SurvivorProfile Default = new SurvivorProfile { Name = "Default" };

        /// <summary>
        /// The null test comes first because Dictionary.TryGetValue throws ArgumentNullException on
        /// a null key. Any unknown name yields the one shared Default instance, so changing the
        /// returned profile changes it for every unlisted body.
        /// </summary>
        public static SurvivorProfile For(string bodyName)
            => bodyName != null && Survivors.TryGetValue(bodyName, out var p) ? p : Default;

        private const SkillSlot P = SkillSlot.Primary, S = SkillSlot.Secondary,
                                U = SkillSlot.Utility, R = SkillSlot.Special;
        /// <summary>
        /// A slot value outside the four named ones. HoldA, ShotA, Auto and the Acolyte catch
        /// states write it into Slot or KickSlot where no named slot is given. ReloadA and the
        /// SniperClassic reload loop overwrite it with Primary.
        /// </summary>
        public const SkillSlot AutoSlot = (SkillSlot)50;
        /// <summary>
        /// Per-state ready cues, pulses, shot kicks and melee hit strength, keyed by the name Sk
        /// builds. Kept apart from States, so one state name can have both a SkillFeel and a
        /// StateFx, as the Chef and Engineer grenade states do.
        /// </summary>
        public static readonly Dictionary<string, SkillFeel> Skills = new Dictionary<string, SkillFeel>();

        /// <summary>
        /// Each call below mutates shared entries, so a later section's write to the same field
        /// replaces an earlier one. The Railgunner scope triggers, for example, are written in
        /// Railgunner, WeaponFeel, Sniper and Tuning, and only Tuning's values remain. An exception
        /// thrown here surfaces as TypeInitializationException on the first use of Profiles.
        /// </summary>
        static Profiles()
        {
            // Baseline for any body not listed.
            Default[SkillSlot.Secondary].Fire = new HFx(0.35f, 0.40f, 0.12f);
            // Only Default's Secondary gets a ready trigger. Its Utility and Special get Fire
            // haptics only.
            Default[SkillSlot.Secondary].Ready = TFx.Gun(3, 6, 5);
            // Default's secondary cooldown is 7. Profiles built through Slot get 6 unless a
            // section passes another value.
            Default[SkillSlot.Secondary].Cooldown = 7;
            Default[SkillSlot.Utility].Fire = new HFx(0.30f, 0.20f, 0.14f);
            Default[SkillSlot.Special].Fire = new HFx(0.60f, 0.50f, 0.22f);

            // The survivor sections must run before anything below. Each calls Surv to create its
            // body's profile, and WeaponFeel, Bow and Tuning read Survivors with the indexer,
            // which throws KeyNotFoundException for a body not yet registered.
            Commando();
            Huntress();
            Bandit();
            MulT();
            Engineer();
            Artificer();
            Mercenary();
            Rex();
            Loader();
            Acrid();
            Captain();
            Railgunner();
            VoidFiend();
            Heretic();
            Seeker();
            FalseSon();
            Chef();
            Operator();
            Drifter();
            Enforcer();
            Acolyte();
            // Rewrites the primary Ready trigger and pulse that each section passed to Slot. For
            // example, Commando's primary pulse frequency goes from 55 to 60 and its Ready from
            // TFx.Res(2, 2) to TFx.Gun(2, 4, 3).
            WeaponFeel();
            AimStates();
            // Sets step weights before StepFeel adds each body's finish. Steps copies the finish
            // forward, so Tuning can call Steps again for ChefBody without losing its pitch or
            // roll kind.
            Footsteps();
            Sniper();
            Bow();
            // Runs after Sniper and Bow, so its values win on the fields they share, such as the
            // Railgunner shot tails and the Huntress aim hold. It runs before ModSurvivors, which
            // adds only Enter to the HAND_Overclocked states whose hold rumble Tuning already
            // created.
            Tuning();
            // Builds each mod body's profile and Step through ModSurv. ModStepFeel must follow,
            // because StepFeel skips bodies that have no profile yet.
            ModSurvivors();
            ModStepFeel();
        }

        // Railgunner: every shot is a report with a kick on the primary trigger.
        private static void Sniper()
        {
            // Writes the report and kick fields for one Railgunner weapon state. Tuning later
            // writes Enter, Tail and all four kick fields of the same four states, so the values
            // that remain are set there.
            void Shot(string st, float tail, float kickDur)
            {
                var f = St("EntityStates.Railgunner.Weapon." + st);
                f.Enter = new HFx(1, 1, 0.07f);
                // The tail's heavy part scales with the tail factor: FireSnipeSuper gets 0.85 ×
                // 1.2 = 1.02, and FireSnipeLight gets 0.85 × 0.6 = 0.51.
                f.Tail = new HFx(0.85f * tail, 0.15f, 0.32f);
                f.KickSlot = SkillSlot.Primary; f.KickAmp = 8; f.KickFreq = 12; f.KickDur = kickDur;
            }
            // scope: gun pull on the primary
            foreach (var s in new[] { "ActiveScopeHeavy", "ActiveScopeLight" })
            {
                var f = St("EntityStates.Railgunner.Scope." + s);
                // Only the second trigger is written here. The scope's Slot and Hold come from
                // Railgunner and are later replaced in WeaponFeel and Tuning.
                f.Slot2 = SkillSlot.Primary; f.Hold2 = TFx.Gun(3, 5, 8);
            }
            Shot("FireSnipeHeavy", 1f, 0.10f);
            Shot("FireSnipeLight", 0.6f, 0.07f);
            Shot("FireSnipeCryo", 1f, 0.12f);
            Shot("FireSnipeSuper", 1.2f, 0.16f);
        }

        // ----- Huntress bow: a notch, a rising pull, a named release -------------------
        private static void Bow()
        {
            // The indexer needs Huntress() to have registered the body, which it has by this point
            // in the constructor.
            var hv = Survivors["HuntressBody"];
            // Replaces the primary Ready trigger and pulse that Huntress set through Slot and that
            // WeaponFeel then set to TFx.Res(2, 3) with pulse 3 at 50.
            hv[SkillSlot.Primary].Ready = TFx.BowFx(1, 6, 5, 4);    // Half: first notch
            hv[SkillSlot.Primary].PulseAmp = 6; hv[SkillSlot.Primary].PulseFreq = 28; hv[SkillSlot.Primary].PulseDur = 0.05f;
            // Replaces the primary Fire haptic from Huntress() with heavy 0.05, light 0.4 over
            // 0.05 s.
            hv[SkillSlot.Primary].Fire = new HFx(0.05f, 0.4f, 0.05f);  // release

            // Assigned field by field rather than through Hold, so SuppressSlotPulse and the held
            // rumble set by Huntress() stay as they were. Tuning later rewrites this hold through
            // Hold.
            var aim = St("EntityStates.Huntress.AimArrowSnipe");        // Full: rising pull
            aim.Slot = SkillSlot.Primary; aim.Hold = TFx.BowFx(2, 7, 8, 8);
            // Clears any second trigger, so the aimed shot drives only the primary.
            aim.Slot2 = SkillSlot.None; aim.Hold2 = default;

            var fire = St("EntityStates.Huntress.Weapon.FireArrowSnipe"); // the named release
            fire.Enter = new HFx(0.6f, 0.9f, 0.08f);
            fire.Tail = new HFx(0.4f, 0.1f, 0.2f);
            // A kick on the primary when the release fires: amplitude 7, frequency 20, 0.08 s.
            fire.KickSlot = SkillSlot.Primary; fire.KickAmp = 7; fire.KickFreq = 20; fire.KickDur = 0.08f;

            // the flurry arrow: a light tap
            St("EntityStates.Huntress.HuntressWeapon.FireFlurrySeekingArrow").Enter = new HFx(0.1f, 0.45f, 0.06f);
        }

        // Footstep weight per body; keeps the finish that StepFeel stamped.
        private static void Steps(string body, float heavy, float light, float dur, float rolling = 0f, float sway = 0f, float swayHz = 1.8f, bool noSteps = false)
        {
            // A body with no profile is skipped without error, so a misspelt name has no effect.
            if (Survivors.TryGetValue(body, out var pr))
            {
                // The current step record, read only to carry the finish fields across. For
                // example, Tuning's later Steps call for ChefBody replaces the weights and rolling
                // values but keeps Pitch 1 and RollKind 2 from StepFeel.
                var z = pr.Step;
                // A new record is built from the arguments. IsLight and Clicks are also taken from
                // the old one, so flags set by the Tuning pass survive if Steps runs again on that
                // body.
                pr.Step = new StepFx { Heavy = heavy, Light = light, Dur = dur, Rolling = rolling,
                                       Sway = sway, SwayHz = swayHz, NoSteps = noSteps,
                                       Pitch = z.Pitch, Clank = z.Clank, Soft = z.Soft, Wet = z.Wet,
                                       RunHum = z.RunHum, RollKind = z.RollKind,
                                       Clicks = z.Clicks, IsLight = z.IsLight };
            }
        }
        // step finish, per chassis (no-op if the body has no profile)
        private static void StepFeel(string body, float pitch, bool clank = false, bool soft = false, bool wet = false, float runHum = 0f, int rollKind = 0)
        {
            // Unlike Steps, this writes only the six finish fields and leaves the weights alone. A
            // body without a profile is ignored.
            if (!Survivors.TryGetValue(body, out var pr)) return;
            pr.Step.Pitch = pitch; pr.Step.Clank = clank; pr.Step.Soft = soft; pr.Step.Wet = wet;
            pr.Step.RunHum = runHum; pr.Step.RollKind = rollKind;
        }
        /// <summary>
        /// Tuning adjusts these weights later. For ten light bodies it multiplies Heavy by 0.45,
        /// Light by 0.6 and Dur by 0.7 and sets IsLight, so Commando's 0.12 / 0.04 / 0.045 ends as
        /// 0.054 / 0.024 / 0.0315. Rex's weights are replaced outright with click steps.
        /// </summary>
        private static void Footsteps()
        {
            // base game — heavy/light/dur = the weight of a committed step
            Steps("CommandoBody",      0.12f, 0.04f, 0.045f);
            Steps("HuntressBody",      0.045f, 0.035f, 0.025f); // light on her feet
            Steps("Bandit2Body",       0.10f, 0.06f, 0.050f);
            // Positional arguments after the three zero weights: rolling 0.22, sway 0, swayHz 0,
            // noSteps true.
            Steps("ToolbotBody",       0,     0,     0,     0.22f, 0f, 0f, true); // rolling: no committed steps — a constant grind
            Steps("EngiBody",          0.16f, 0.04f, 0.050f);
            Steps("MageBody",          0.07f, 0.035f, 0.035f);
            Steps("MercBody",          0.05f, 0.045f, 0.022f);
            Steps("TreebotBody",       0.30f, 0.03f, 0.080f);
            Steps("LoaderBody",        0.24f, 0.05f, 0.060f);
            Steps("CrocoBody",         0.14f, 0.05f, 0.040f);
            Steps("CaptainBody",       0.14f, 0.045f, 0.055f);
            // Sway 0.06 at swayHz 1.7 over light step weights.
            Steps("RailgunnerBody",    0.05f, 0.025f, 0.030f, 0, 0.06f, 1.7f); // light boots, the rifle sways on her back
            Steps("VoidSurvivorBody",  0.10f, 0.06f, 0.040f);
            Steps("HereticBody",       0.13f, 0.07f, 0.040f);
            Steps("SeekerBody",        0.04f, 0.02f, 0.040f);      // barefoot meditation glide
            Steps("FalseSonBody",      0.38f, 0.04f, 0.090f);
            Steps("ChefBody",          0.10f, 0.05f, 0.040f);
            Steps("DroneTechBody",     0.07f, 0.03f, 0.035f);
            Steps("DrifterBody",       0.22f, 0.05f, 0.060f);
            // Sway 0.03 at swayHz 1.3. ModSurvivors gives the mod EnforcerBody the same weights
            // and sway.
            Steps("Enforcer2Body",     0.32f, 0.06f, 0.080f, 0, 0.03f, 1.3f); // riot armour, with sway
            Steps("AcolyteBody",       0.06f, 0.04f, 0.028f);

            // step finish: pitch, clank, soft, wet, run hum, roll kind
            StepFeel("CommandoBody", 1f);
            StepFeel("HuntressBody", 1.3f, soft: true);                          // padded sprint
            StepFeel("Bandit2Body", 1.05f, clank: true);                         // a bandit's rig rattles
            // Flags clank, soft and wet are all false, runHum is 0 and rollKind is 1.
            StepFeel("ToolbotBody", 0.7f, false, false, false, 0, 1);            // MULT: treads
            StepFeel("EngiBody", 0.85f, clank: true);                            // heavy, metallic
            StepFeel("MageBody", 1.15f, clank: true);
            StepFeel("MercBody", 1.4f, soft: true);                              // assassin silence
            // runHum 0.07 with no flags set.
            StepFeel("TreebotBody", 0.7f, false, false, false, 0.07f);           // leaf crunch hum
            StepFeel("LoaderBody", 0.75f, clank: true);
            StepFeel("CrocoBody", 0.9f, soft: true);
            StepFeel("CaptainBody", 0.95f);
            StepFeel("RailgunnerBody", 1.2f);
            StepFeel("VoidSurvivorBody", 0.9f, soft: true, wet: true);           // the tide shuffle
            StepFeel("HereticBody", 1.1f, clank: true);
            StepFeel("SeekerBody", 1.35f, soft: true);                           // barefoot: silent
            StepFeel("FalseSonBody", 0.6f);                                      // boss stomp
            // rollKind 2, which the later Steps call in Tuning keeps.
            StepFeel("ChefBody", 1f, false, false, false, 0, 2);                 // rolling chef: the rhythm IS a wheel
            StepFeel("DroneTechBody", 1.1f, clank: true);
            StepFeel("DrifterBody", 0.8f, clank: true);
            StepFeel("Enforcer2Body", 0.72f, clank: true);                       // riot boot
            StepFeel("AcolyteBody", 1.25f, soft: true);

            // railgunner reload: full resistance on both triggers
            // Railgunner() already gave the primary its lock and the held rumble, kept here.
            var rl = St("EntityStates.Railgunner.Reload.Reloading");
            // Adds the secondary as a second trigger with the same TFx.Res(0, 8) that Reload gives
            // the primary.
            rl.Slot2 = SkillSlot.Secondary; rl.Hold2 = TFx.Res(0, 8);
        }

        // States that turn on gyro aiming while they run.
        private static void Aim(params string[] states)
        {
            // Each name gets the "EntityStates." prefix, and its entry is created if missing. Only
            // GyroAim is set, so listing a state here adds no trigger or rumble.
            foreach (var cr in states)
                St("EntityStates." + cr).GyroAim = true;
        }
        /// <summary>
        /// Only switches gyro aiming on; nothing in this file switches it off. The prefix added to
        /// the mod names is the same one Full adds, so these keys match those of the A-suffixed
        /// helpers.
        /// </summary>
        private static void AimStates()
        {
            // rifles and their scopes
            Aim("Railgunner.Scope.ActiveScopeHeavy", "Railgunner.Scope.ActiveScopeLight",
                "Railgunner.Scope.WindUpScopeHeavy", "Railgunner.Scope.WindUpScopeLight",
                "Railgunner.Weapon.ChargeSnipeSuper", "Railgunner.Weapon.ChargeSnipeCryo");
            // enforcer shield stances
            Aim("Enforcer.EnforcerCharacterMainShielded", "Enforcer.KineticChargeShieldActive");
            Aim("Huntress.AimArrowSnipe");
            Aim("Captain.Weapon.SetupAirstrike", "Captain.Weapon.SetupAirstrikeAlt",
                "Captain.Weapon.SetupSupplyDrop", "Captain.Weapon.ChargeCaptainShotgun");
            Aim("Bandit2.Weapon.PrepSidearmResetRevolver", "Bandit2.Weapon.PrepSidearmSkullRevolver");
            Aim("Engi.EngiMissilePainter.Paint", "DroneTech.Weapon.Paint.Paint");
            Aim("Treebot.Weapon.AimMortar2", "Treebot.Weapon.AimMortarRain", "Treebot.Weapon.AimFlower");
            Aim("Toolbot.AimStunDrone", "Toolbot.ChargeSpear");
            Aim("Mage.Weapon.ChargeNovabomb", "Mage.Weapon.ChargeIcebomb", "Mage.Weapon.PrepWall");
            // aimed throws
            Aim("FalseSon.MeridiansWillAim", "Acolyte.Weapon.AimSacrifice", "Drifter.AimRepossess", "Drifter.AimMagicBag");
            // charged hand blasts
            Aim("VoidSurvivor.Weapon.ChargeMegaBlaster", "Seeker.BaseChargePalmBlast");
            // anything thrown, dropped or placed
            Aim("Huntress.ArrowRain", "Engi.EngiWeapon.PlaceTurret", "Engi.EngiWeapon.PlaceWalkerTurret",
                "Toolbot.AimGrenade", "Treebot.Weapon.AimMortar", "Acolyte.AimSoulJar", "Drifter.EmptyBag");
            // modded survivors' aimed skills
            Aim("SniperClassicSkills.AimSmokeGrenade", "Chirr.SpitBombFuse", "Chirr.AimDrop", "Cyborg2.FireBloonTrap", "NemRailgunner.AimRifle");
        }
        // primary ready cue, pulse and aim assist per body; shot kicks and melee strengths
        private static void WeaponFeel()
        {
            // Sets one body's primary ready cue, pulse and aim assist. Survivors[body] throws if
            // the body was never registered.
            void Feel(string body, TFx ready, int amp, int freq, float dur, float assist)
            {
                var p = Survivors[body];
                p[SkillSlot.Primary].Ready = ready;
                p[SkillSlot.Primary].PulseAmp = amp;
                p[SkillSlot.Primary].PulseFreq = freq;
                p[SkillSlot.Primary].PulseDur = dur;
                // 0 for Railgunner and Huntress, between 0.5 and 1 for the rest. The value is only
                // stored here.
                p.AimAssist = assist;
            }
            // shot kick per body (primary / secondary / utility / special)
            void Kick(string body, int p0, int s0, int u0, int r0)
            {
                // Inside WeaponFeel this local Kick hides the static Kick extension. It writes the
                // profile's per-slot ShotKick rather than a SkillFeel entry, and a 0 stores a zero
                // kick for that slot.
                var p = Survivors[body];
                p[SkillSlot.Primary].ShotKick = p0;
                p[SkillSlot.Secondary].ShotKick = s0;
                p[SkillSlot.Utility].ShotKick = u0;
                p[SkillSlot.Special].ShotKick = r0;
            }
            // melee swing and hit strength
            void Melee(string body, int swing, int hit)
            {
                // Likewise, this local Melee hides the seven-argument static Melee here. It writes
                // profile-level MeleeSwing and MeleeHit, not per-state values.
                var p = Survivors[body];
                p.MeleeSwing = swing;
                p.MeleeHit = hit;
            }
            // Arguments are the primary, secondary, utility and special kicks, in that order.
            Kick("CommandoBody", 5, 7, 5, 6);
            Kick("DroneTechBody", 5, 6, 5, 6);
            Kick("RailgunnerBody", 6, 7, 0, 0);
            Kick("Bandit2Body", 8, 6, 0, 8);
            Kick("Enforcer2Body", 8, 7, 0, 8); // riot shotgun: the slam in the pad
            Kick("CaptainBody", 8, 6, 0, 0);
            Kick("ToolbotBody", 0, 7, 0, 6);
            Kick("TreebotBody", 5, 6, 0, 0);
            Kick("HereticBody", 4, 5, 0, 6);
            Kick("MageBody", 5, 7, 0, 0);
            Kick("VoidSurvivorBody", 5, 7, 0, 0);
            Kick("EngiBody", 6, 6, 0, 0);
            Kick("ChefBody", 4, 5, 0, 0);
            Kick("SeekerBody", 4, 5, 0, 0);
            Kick("AcolyteBody", 4, 5, 0, 0);
            Kick("CrocoBody", 0, 5, 0, 0);
            Melee("MercBody", 5, 7);          // feint snap
            Melee("LoaderBody", 7, 8);        // bareknuckle swing + uppercut punch
            Melee("CrocoBody", 6, 7);
            Melee("FalseSonBody", 8, 8);      // the stomp, every time
            Melee("DrifterBody", 8, 8);       // heavy swing + thud per hit
            Melee("SeekerBody", 5, 6);        // spirit punch snap
            Melee("AcolyteBody", 5, 6);
            Melee("ChefBody", 5, 6);

            // Arguments are the ready trigger, pulse amplitude, pulse frequency, pulse duration
            // and aim assist. They replace the Ready and pulse each section passed to Slot for the
            // primary.
            Feel("CommandoBody", TFx.Gun(2, 4, 3), 4, 60, 0.04f, 1.0f);
            Feel("DroneTechBody", TFx.Gun(2, 4, 3), 4, 60, 0.04f, 1.0f);
            Feel("RailgunnerBody", TFx.Gun(3, 5, 5), 5, 45, 0.05f, 0.0f);  // FPS aim: no magnetism
            Feel("Bandit2Body", TFx.Gun(3, 7, 7), 8, 22, 0.10f, 0.8f);     // tension on the spur, no wall
            Feel("Enforcer2Body", TFx.Gun(3, 7, 7), 8, 20, 0.11f, 1.0f); // riot grip: slower, harder, deeper pull
            Feel("CaptainBody", TFx.Gun(2, 5, 5), 8, 22, 0.09f, 1.0f);
            Feel("ToolbotBody", TFx.Res(1, 2), 4, 70, 0.03f, 1.0f);
            Feel("TreebotBody", TFx.Res(1, 2), 4, 70, 0.03f, 1.0f);
            Feel("HereticBody", TFx.Res(1, 1), 3, 80, 0.03f, 1.0f);
            Feel("HuntressBody", TFx.Res(2, 3), 3, 50, 0.04f, 0.0f);
            Feel("MageBody", TFx.Res(1, 1), 5, 50, 0.05f, 1.0f);
            Feel("VoidSurvivorBody", TFx.Res(1, 2), 4, 55, 0.05f, 1.0f);
            Feel("EngiBody", TFx.Res(2, 2), 5, 40, 0.06f, 0.8f);
            Feel("ChefBody", TFx.Res(1, 2), 4, 50, 0.05f, 0.8f);
            Feel("MercBody", TFx.Res(3, 2), 5, 35, 0.05f, 0.5f);
            Feel("LoaderBody", TFx.Res(3, 3), 6, 30, 0.06f, 0.5f);
            Feel("CrocoBody", TFx.Res(3, 2), 5, 35, 0.05f, 0.5f);
            Feel("FalseSonBody", TFx.Res(3, 4), 7, 25, 0.08f, 0.5f);
            Feel("DrifterBody", TFx.Res(3, 4), 7, 25, 0.08f, 0.5f);
            Feel("SeekerBody", TFx.Res(3, 2), 5, 40, 0.05f, 0.6f);
            Feel("AcolyteBody", TFx.Res(3, 2), 5, 40, 0.05f, 0.6f);
            // railgunner scope: resistance on the secondary, a gun pull on the primary
            foreach (var sc in new[] { "ActiveScopeHeavy", "ActiveScopeLight" })
            {
                // Written straight to the fields, so the HoldLight 0.03 and SuppressSlotPulse from
                // Railgunner's Hold call remain. Tuning rewrites Slot, Hold, Slot2 and Hold2
                // again.
                var s = St("EntityStates.Railgunner.Scope." + sc);
                s.Slot = SkillSlot.Secondary; s.Hold = TFx.Res(1, 4);
                s.Slot2 = SkillSlot.Primary; s.Hold2 = TFx.Gun(5, 8, 8);
            }
            // enforcer shielded: resistance on the secondary, a gun pull on the primary
            var ef = St("EntityStates.Enforcer.EnforcerCharacterMainShielded");
            // Direct field writes again. The HoldHeavy 0.04 that Enforcer() set through Rumble
            // stays, and SuppressSlotPulse is not set on this entry.
            ef.Slot = SkillSlot.Secondary; ef.Hold = TFx.Res(0, 5);
            ef.Slot2 = SkillSlot.Primary; ef.Hold2 = TFx.Gun(3, 7, 8); // raise for the swing
        }

        // ===================================== survivors ========================================
        // registers a survivor profile with the scale of its hit cues
        private static SurvivorProfile Surv(string body, float hit = 1f)
        {
            // HitScale defaults to 1. Some sections pass between 1.3 and 2.0.
            var p = new SurvivorProfile { Name = body, HitScale = hit };
            // Indexer assignment overwrites any profile already stored under this name, where
            // Dictionary.Add would throw.
            Survivors[body] = p; return p;
        }
        // consistent defaults: cooldown 6, medium ready pulse
        private static void Slot(SurvivorProfile p, SkillSlot s, HFx fire, TFx ready, int cooldown = 6, int pulseAmp = 5, int pulseFreq = 40, float pulseDur = 0.06f)
        {
            // All six slot values are written in one call, even when defaults are used. A section
            // that omits pulseFreq still sets it to 40.
            var slot = p[s]; slot.Fire = fire; slot.Ready = ready; slot.Cooldown = cooldown;
            slot.PulseAmp = pulseAmp; slot.PulseFreq = pulseFreq; slot.PulseDur = pulseDur;
        }
        private static StateFx St(string fullName)
        {
            // Get-or-create: never returns null and never replaces an existing entry, so all
            // writers share one object per name.
            if (!States.TryGetValue(fullName, out var s)) States[fullName] = s = new StateFx();
            return s;
        }
        // entering / firing this state hits the body with this profile
        private static void Hit(string state, float heavy, float light, float dur)
        { St("EntityStates." + state).Enter = new HFx(heavy, light, dur); }

        // holding this state drives its own slot; the slot's ready pulse is suppressed under its hold
        private static StateFx Hold(string state, SkillSlot slot, TFx trig, float heavy = 0, float light = 0, float ramp = 0)
        {
            // Always adds the "EntityStates." prefix, so state must be the short name.
            var s = St("EntityStates." + state);
            // All five hold values are written even when left at their defaults. A later Hold on
            // the same state therefore resets any heavy, light or ramp an earlier call gave it to
            // zero unless it passes them again.
            s.Slot = slot; s.Hold = trig; s.HoldHeavy = heavy; s.HoldLight = light; s.HoldRamp = ramp;
            // No code in this file sets SuppressSlotPulse back to false; Rumble and Hit leave it
            // unchanged. The entry is returned so callers can add Slot2, Hold2 or HoldModHz.
            s.SuppressSlotPulse = true; return s;
        }
        // reload: full resistance on the slot, locked while the state runs
        private static void Reload(string state, SkillSlot slot = SkillSlot.Primary, bool always = true)
        {
            // A reload is a Hold with TFx.Res(0, 8) and no body rumble, so it also sets
            // SuppressSlotPulse.
            var s = Hold(state, slot, TFx.Res(0, 8));
            // ReloadAlways false is passed for the Bandit and Enforcer reload states and true for
            // Railgunner. The flag is only stored here.
            s.ReloadLock = true; s.ReloadAlways = always;
        }
        private static void Rumble(string state, float heavy, float light, float ramp = 0)
        {
            // Body only: Slot, Hold and SuppressSlotPulse are left alone, so a state set up only
            // through Rumble drives no trigger. Calling it after Hold on the same state changes
            // just the rumble values.
            var s = St("EntityStates." + state);
            s.HoldHeavy = heavy; s.HoldLight = light; s.HoldRamp = ramp;
        }

        // ------------- Commando: the default -------------
        private static void Commando()
        {
            var p = Surv("CommandoBody");
            // After the ready trigger come cooldown 4, pulse amplitude 4, pulse frequency 55 and
            // pulse duration 0.04 s. WeaponFeel later replaces this primary's ready and pulse.
            Slot(p, SkillSlot.Primary, new HFx(0.04f, 0.30f, 0.05f), TFx.Res(2, 2), 4, 4, 55, 0.04f);
            Slot(p, SkillSlot.Secondary, new HFx(0.55f, 0.55f, 0.15f), TFx.Gun(3, 6, 6), 7, 7, 30, 0.10f);
            Slot(p, SkillSlot.Utility, new HFx(0.25f, 0.10f, 0.15f), TFx.Res(3, 2), 6);
            Slot(p, SkillSlot.Special, new HFx(0.20f, 0.30f, 0.08f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            // Heavy 0.4 and light 0.75 with ramp 0 while the barrage runs; no slot is driven.
            Rumble("Commando.CommandoWeapon.FireBarrage", 0.4f, 0.75f, 0);
            // reload: full resistance on the pistol trigger
            Reload("Commando.CommandoWeapon.ReloadPistols");
            // Tuning later gives this state a SkillFeel through Thrown. The Enter set here lives
            // in States and is not touched by that.
            Hit("Commando.CommandoWeapon.ThrowGrenade", 0.35f, 0.20f, 0.12f);
            Hit("Commando.CommandoWeapon.FireShotgunBlast", 0.6f, 0.6f, 0.16f);
        }

        // ------------- Huntress: hyper-fast primary -------------
        private static void Huntress()
        {
            var p = Surv("HuntressBody");
            Slot(p, SkillSlot.Primary, new HFx(0.02f, 0.25f, 0.04f), TFx.Res(1, 1), 3, 3, 70, 0.04f);
            Slot(p, SkillSlot.Secondary, new HFx(0.20f, 0.35f, 0.10f), TFx.Gun(2, 5, 4), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.15f, 0.45f, 0.12f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.30f, 0.30f, 0.15f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            // The first of three writes to this state. Bow then sets Slot and Hold and clears
            // Slot2, and Tuning's Hold call replaces Hold and the rumble values.
            Hold("Huntress.AimArrowSnipe", SkillSlot.Primary, TFx.Gun(4, 7, 6), 0.03f, 0.03f);
            Hit("Huntress.HuntressWeapon.FireFlurrySeekingArrow", 0.10f, 0.35f, 0.06f);
            Hit("Huntress.ArrowRain", 0.6f, 0.4f, 0.25f);
            Hit("Huntress.BackflipState", 0.25f, 0.15f, 0.12f);
        }

        // ------------- Bandit: the drawn revolver is the signature -------------
        private static void Bandit()
        {
            var p = Surv("Bandit2Body");
            // Cooldown 7, with pulse amplitude 7 at frequency 30 for 0.07 s. WeaponFeel later
            // replaces this primary's Ready and pulse with TFx.Gun(3, 7, 7), 8, 22 and 0.10.
            Slot(p, SkillSlot.Primary, new HFx(0.4f, 0.5f, 0.09f), TFx.Gun(2, 5, 5), 7, 7, 30, 0.07f);
            Slot(p, SkillSlot.Secondary, new HFx(0.25f, 0.35f, 0.09f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.4f, 0.0f, 0.30f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.9f, 0.85f, 0.25f), TFx.Gun(3, 7, 7), 8, 8, 25, 0.12f);
            // shotgun reload: locked until loaded
            Reload("Bandit2.Weapon.Reload", SkillSlot.Primary, always: false);
            // Both shotgun reload states lock the primary with ReloadAlways false.
            Reload("Bandit2.Weapon.EnterReload", SkillSlot.Primary, always: false);
            // Adds an Enter haptic to the reload state configured above. Enter and the hold fields
            // are separate, so both apply.
            Hit("Bandit2.Weapon.Reload", 0.05f, 0.35f, 0.04f); // a tick per shell
            // cocked & drawn: pull on both triggers until it lets go
            var rr = Hold("Bandit2.Weapon.PrepSidearmResetRevolver", SkillSlot.Special, TFx.Gun(3, 7, 8), light: 0.06f);
            // The primary gets the same gun pull as the special, so both triggers resist while
            // this state runs. The skull revolver below is configured the same way.
            rr.Slot2 = SkillSlot.Primary; rr.Hold2 = TFx.Gun(3, 7, 8);
            var sr = Hold("Bandit2.Weapon.PrepSidearmSkullRevolver", SkillSlot.Special, TFx.Gun(3, 7, 8), light: 0.06f);
            sr.Slot2 = SkillSlot.Primary; sr.Hold2 = TFx.Gun(3, 7, 8);
            Hit("Bandit2.Weapon.FireSidearmResetRevolver", 0.95f, 0.85f, 0.28f);
            Hit("Bandit2.Weapon.FireSidearmSkullRevolver", 1.0f, 0.9f, 0.32f);
            Hit("Bandit2.Weapon.SlashBlade", 0.3f, 0.3f, 0.1f);
            // A heavy rumble of 0.05 with no light part.
            Rumble("Bandit2.StealthMode", 0.05f, 0);
        }

        // ------------- MULT -------------
        // Nailgun and buzzsaw vibrate while held; the spear charges.
        private static void MulT()
        {
            var p = Surv("ToolbotBody");
            Slot(p, SkillSlot.Primary, new HFx(0.1f, 0.3f, 0.04f), TFx.Res(2, 3), 5, 4, 60, 0.04f);
            Slot(p, SkillSlot.Secondary, new HFx(0.4f, 0.35f, 0.15f), TFx.Gun(3, 6, 5), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.4f, 0.1f, 0.2f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.35f, 0.45f, 0.15f), TFx.Res(2, 2), 4, 5, 40, 0.06f);
            // Tuning replaces this hold with a ramping vibration and stronger rumble, and adds a
            // SkillFeel body kick for the nailgun.
            Hold("Toolbot.FireNailgun", SkillSlot.Primary, TFx.Vib(1, 8, 12), 0.12f, 0.35f, 1.2f);
            Hit("Toolbot.NailgunFinalBurst", 0.7f, 0.6f, 0.2f);
            // Tuning later swaps this trigger for TFx.HeavyCharge(1, 1f), with rumble 0.1 / 0.25
            // and HoldModHz 5.
            Hold("Toolbot.ChargeSpear", SkillSlot.Primary, TFx.RampRes(1, 1, 8, 1.0f), 0f, 0.25f, 1.0f);
            Hit("Toolbot.FireSpear", 0.9f, 0.7f, 0.22f);
            Hit("Toolbot.FireGrenadeLauncher", 0.55f, 0.35f, 0.12f);
            // Heavy 0.6 and light 0.8 with no ramp. Tuning changes the rumble to 0.55 / 0.75 and
            // adds HoldModHz 11.
            Hold("Toolbot.FireBuzzsaw", SkillSlot.Primary, TFx.Vib(0, 8, 24), 0.6f, 0.8f);
            // Tuning later replaces this Res(2, 4) trigger with TFx.Grenade.
            Hold("Toolbot.AimStunDrone", SkillSlot.Secondary, TFx.Res(2, 4));
            Hit("Toolbot.RecoverAimStunDrone", 0.35f, 0.3f, 0.12f);
            Rumble("Toolbot.ToolbotDash", 0.75f, 0.35f, 0.15f);
            Hit("Toolbot.ToolbotDashImpact", 1.0f, 0.8f, 0.32f);
            Hit("Toolbot.ToolbotStanceSwap", 0.3f, 0.5f, 0.15f);
            Hit("Toolbot.ToolbotDualWieldStart", 0.5f, 0.5f, 0.2f);
        }

        // ------------- Engineer -------------
        private static void Engineer()
        {
            var p = Surv("EngiBody");
            Slot(p, SkillSlot.Primary, new HFx(0.3f, 0.3f, 0.1f), TFx.Res(2, 2), 4, 5, 40, 0.06f);
            Slot(p, SkillSlot.Secondary, new HFx(0.15f, 0.25f, 0.08f), TFx.Gun(3, 5, 4), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.5f, 0.2f, 0.2f), TFx.Res(3, 3), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.6f, 0.3f, 0.22f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            // Tuning's Hold on this state replaces the trigger, rumble and ramp and adds HoldModHz
            // 6.
            Hold("Engi.EngiWeapon.ChargeGrenades", SkillSlot.Primary, TFx.RampRes(1, 1, 7, 1.5f), 0.05f, 0.2f, 1.5f);
            Hit("Engi.EngiWeapon.FireGrenades", 0.35f, 0.35f, 0.12f);
            Hold("Engi.EngiMissilePainter.Paint", SkillSlot.Primary, TFx.Vib(2, 3, 30), 0f, 0.08f);
            Hit("Engi.EngiMissilePainter.Fire", 0.15f, 0.35f, 0.06f);
            Hit("Engi.EngiWeapon.FireBubbleShield", 0.5f, 0.2f, 0.22f);
            Hit("Engi.EngiWeapon.PlaceTurret", 0.6f, 0.3f, 0.2f);
            Hit("Engi.EngiWeapon.PlaceWalkerTurret", 0.6f, 0.3f, 0.2f);
        }

        // ------------- Artificer -------------
        private static void Artificer()
        {
            var p = Surv("MageBody");
            Slot(p, SkillSlot.Primary, new HFx(0.08f, 0.35f, 0.06f), TFx.Res(2, 2), 6, 5, 50, 0.05f);
            Slot(p, SkillSlot.Secondary, new HFx(0.6f, 0.55f, 0.2f), TFx.Res(2, 2), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.4f, 0.2f, 0.18f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.4f, 0.3f, 0.18f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            // Both bomb charges share TFx.Charge(2, 2.0f, 32) with ramp 2. Tuning adds HoldModHz 6
            // without changing these.
            Hold("Mage.Weapon.ChargeNovabomb", SkillSlot.Secondary, TFx.Charge(2, 2.0f, 32), 0.05f, 0.3f, 2);
            Hold("Mage.Weapon.ChargeIcebomb", SkillSlot.Secondary, TFx.Charge(2, 2.0f, 32), 0.05f, 0.3f, 2);
            Hit("Mage.Weapon.ThrowNovabomb", 0.8f, 0.7f, 0.22f);
            Hit("Mage.Weapon.ThrowIcebomb", 0.7f, 0.5f, 0.2f);
            Hold("Mage.Weapon.Flamethrower", SkillSlot.Special, TFx.Vib(1, 6, 90), 0.35f, 0.35f);
            Hold("Mage.Weapon.PrepWall", SkillSlot.Utility, TFx.Res(2, 3), 0f, 0.05f);
            Hit("Mage.Weapon.FireRoller", 0.4f, 0.3f, 0.15f);
            Hit("Mage.Weapon.IceNova", 0.5f, 0.5f, 0.2f);
            Hit("Mage.FlyUpState", 0.7f, 0.4f, 0.3f);
            Rumble("Mage.JetpackOn", 0.08f, 0.05f);
        }

        // ------------- Mercenary -------------
        private static void Mercenary()
        {
            // HitScale 1.6 for this body.
            var p = Surv("MercBody", hit: 1.6f);
            Slot(p, SkillSlot.Primary, new HFx(0.1f, 0.3f, 0.06f), TFx.Res(2, 2), 4, 4, 60, 0.05f);
            Slot(p, SkillSlot.Secondary, new HFx(0.4f, 0.35f, 0.14f), TFx.Gun(3, 6, 5), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.3f, 0.45f, 0.15f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.4f, 0.3f, 0.2f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            // Whirlwind and Eviscerate: held rumble.
            Rumble("Merc.WhirlwindGround", 0.2f, 0.35f);
            Rumble("Merc.WhirlwindAir", 0.2f, 0.35f);
            Hit("Merc.Uppercut", 0.5f, 0.35f, 0.15f);
            Hit("Merc.Assaulter2", 0.3f, 0.45f, 0.15f);
            // Replaced in Tuning by TFx.HeavyCharge(1, 1f), with heavy 0.1, light 0.25 and
            // HoldModHz 6.
            Hold("Merc.FocusedAssaultPrep", SkillSlot.Utility, TFx.RampRes(1, 2, 8, 1.0f), 0.05f, 0.2f, 1.0f);
            Hit("Merc.FocusedAssaultDash", 0.7f, 0.6f, 0.2f);
            Rumble("Merc.Evis", 0.15f, 0.5f);
            Hit("Merc.EvisDash", 0.4f, 0.4f, 0.18f);
            Hit("Merc.Weapon.ThrowEvisProjectile", 0.5f, 0.5f, 0.18f);
        }

        // ------------- Rex -------------
        private static void Rex()
        {
            var p = Surv("TreebotBody");
            Slot(p, SkillSlot.Primary, new HFx(0.04f, 0.30f, 0.05f), TFx.Res(2, 2), 4, 4, 60, 0.04f);
            Slot(p, SkillSlot.Secondary, new HFx(0.6f, 0.4f, 0.15f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.7f, 0.7f, 0.25f), TFx.Gun(3, 6, 5), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.4f, 0.3f, 0.2f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            // Both mortar aims hold the secondary with Res(2, 4) and a faint 0.05 light rumble.
            Hold("Treebot.Weapon.AimMortar2", SkillSlot.Secondary, TFx.Res(2, 4), 0f, 0.05f);
            Hold("Treebot.Weapon.AimMortarRain", SkillSlot.Secondary, TFx.Res(2, 4), 0f, 0.05f);
            Hit("Treebot.Weapon.FireMortar2", 0.65f, 0.4f, 0.16f);
            // Heavy and light are zero, so this is a trigger only; Tuning adds HoldModHz 6.
            Hold("Treebot.Weapon.ChargeSonicBoom", SkillSlot.Utility, TFx.Charge(2, 0.8f, 32), 0f, 0f);
            Hit("Treebot.Weapon.FireSonicBoom", 0.8f, 0.75f, 0.26f);
            Hit("Treebot.Weapon.FireSonicPull", 0.8f, 0.75f, 0.26f);
            Hold("Treebot.Weapon.AimFlower", SkillSlot.Special, TFx.Res(2, 3), 0f, 0f);
            Hit("Treebot.TreebotFireFruitSeed", 0.4f, 0.3f, 0.15f);
            // Tuning replaces this rumble with the quaking hold it gives all the burrow states.
            Rumble("Treebot.Burrowed", 0.15f, 0.05f);
            // Tuning rewrites this Enter as heavy 0.9, light 0.5 over 0.3 s.
            Hit("Treebot.BurrowOut", 0.7f, 0.4f, 0.25f);
        }

        // ------------- Loader -------------
        private static void Loader()
        {
            // HitScale 2.0, the highest of the base roster with False Son.
            var p = Surv("LoaderBody", hit: 2.0f);
            Slot(p, SkillSlot.Primary, new HFx(0.2f, 0.3f, 0.08f), TFx.Res(2, 3), 4, 5, 40, 0.06f);
            Slot(p, SkillSlot.Secondary, new HFx(0.3f, 0.4f, 0.12f), TFx.Gun(3, 6, 5), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.9f, 0.7f, 0.28f), TFx.Res(1, 3), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.5f, 0.4f, 0.2f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            // Replaced in Tuning with TFx.HeavyCharge(0, 2f), heavy 0.45, light 0.15, ramp 2 and
            // HoldModHz 4.
            Hold("Loader.ChargeFist", SkillSlot.Utility, TFx.RampRes(0, 1, 8, 2.0f), 0.4f, 0.1f, 2);
            Hold("Loader.ChargeZapFist", SkillSlot.Utility, TFx.Charge(0, 2.0f, 32), 0.3f, 0.25f, 2);
            Hit("Loader.SwingChargedFist", 1.0f, 0.8f, 0.3f);
            Hit("Loader.SwingZapFist", 0.9f, 0.9f, 0.3f);
            Hit("Loader.FireHook", 0.3f, 0.4f, 0.12f);
            Hit("Loader.FireYankHook", 0.4f, 0.4f, 0.14f);
            Rumble("Loader.PreGroundSlam", 0.15f, 0.1f);
            Hit("Loader.GroundSlam", 1.0f, 0.6f, 0.38f);
            Hit("Loader.ThrowPylon", 0.3f, 0.4f, 0.12f);
        }

        // ------------- Acrid -------------
        private static void Acrid()
        {
            var p = Surv("CrocoBody", hit: 1.6f);
            Slot(p, SkillSlot.Primary, new HFx(0.15f, 0.30f, 0.07f), TFx.Res(2, 2), 4, 4, 50, 0.05f);
            Slot(p, SkillSlot.Secondary, new HFx(0.3f, 0.3f, 0.10f), TFx.Gun(3, 6, 5), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.35f, 0.2f, 0.15f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.35f, 0.35f, 0.15f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            // bite: a committed lunge
            Hit("Croco.Bite", 0.55f, 0.45f, 0.15f);
            Hit("Croco.Disease", 0.35f, 0.35f, 0.15f);
            Hit("Croco.FireDiseaseProjectile", 0.35f, 0.35f, 0.15f);
        }

        // ------------- Captain -------------
        private static void Captain()
        {
            var p = Surv("CaptainBody");
            // Heavy 0.75 and light 0.7 over 0.18 s, with pulse amplitude 7 at frequency 30.
            Slot(p, SkillSlot.Primary, new HFx(0.75f, 0.7f, 0.18f), TFx.Res(2, 2), 4, 7, 30, 0.08f);
            Slot(p, SkillSlot.Secondary, new HFx(0.25f, 0.45f, 0.10f), TFx.Gun(3, 6, 5), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.30f, 0.30f, 0.12f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.40f, 0.30f, 0.15f), TFx.Res(2, 3), 8, 5, 40, 0.06f);
            // Replaced in Tuning with TFx.HeavyCharge(2, 1.2f). Tuning also gives this state a
            // Shotgun-class SkillFeel.
            Hold("Captain.Weapon.ChargeCaptainShotgun", SkillSlot.Primary, TFx.RampRes(2, 1, 8, 1.2f), 0f, 0.15f, 1.2f);
            Hit("Captain.Weapon.FireCaptainShotgun", 0.8f, 0.75f, 0.18f);
            Hold("Captain.Weapon.SetupAirstrike", SkillSlot.Primary, TFx.Gun(3, 6, 6), 0f, 0.05f);
            Hold("Captain.Weapon.SetupAirstrikeAlt", SkillSlot.Primary, TFx.Gun(3, 7, 8), 0f, 0.05f);
            Hit("Captain.Weapon.CallAirstrike1", 0.4f, 0.3f, 0.15f);
            Hit("Captain.Weapon.CallAirstrike2", 0.4f, 0.3f, 0.15f);
            Hit("Captain.Weapon.CallAirstrike3", 0.5f, 0.35f, 0.18f);
            // Tuning rewrites this Enter to heavy 1, light 0.9 over 0.5 s.
            Hit("Captain.Weapon.CallAirstrikeAlt", 1.0f, 0.8f, 0.45f);
            var sd = Hold("Captain.Weapon.SetupSupplyDrop", SkillSlot.Primary, TFx.Gun(3, 6, 6), 0f, 0.05f);
            // While this state runs, both triggers hold the same pull.
            sd.Slot2 = SkillSlot.Secondary; sd.Hold2 = TFx.Gun(3, 6, 6);
            // Builds the six supply drop state names by appending each kind to
            // "Captain.Weapon.CallSupplyDrop"; all six share one Enter.
            foreach (var t in new[] { "Healing", "Shocking", "Hacking", "Plating", "EquipmentRestock", "Force" })
                Hit("Captain.Weapon.CallSupplyDrop" + t, 0.9f, 0.6f, 0.35f);
        }

        // ------------- Railgunner -------------
        private static void Railgunner()
        {
            var p = Surv("RailgunnerBody");
            Slot(p, SkillSlot.Primary, new HFx(0.04f, 0.30f, 0.05f), TFx.Res(2, 2), 4, 4, 55, 0.04f);
            // Cooldown 0, where the other slots pass 6 to 8. Tuning later sets this slot's Ready
            // to TFx.Gun(1, 2, 6) and its PulseAmp to 0.
            Slot(p, SkillSlot.Secondary, new HFx(0.1f, 0.1f, 0.08f), TFx.Res(1, 3), 0, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.3f, 0.35f, 0.12f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.3f, 0.3f, 0.15f), TFx.Res(2, 3), 8, 5, 40, 0.06f);
            // scope (secondary): light resistance; the shot gets a gun pull on the primary
            foreach (var s in new[] { "ActiveScopeHeavy", "ActiveScopeLight" })
            {
                // The scope's first configuration. WeaponFeel, Sniper and Tuning rewrite its
                // triggers, but none of them rewrites the HoldLight 0.03 set here.
                var f = Hold("Railgunner.Scope." + s, SkillSlot.Secondary, TFx.Res(1, 3), 0f, 0.03f);
                f.Slot2 = SkillSlot.Primary; f.Hold2 = TFx.Gun(3, 5, 8); // squeeze-then-ease
            }
            // Tuning rewrites both wind-ups as heavy 0.15, light 1 over 0.035 s.
            Hit("Railgunner.Scope.WindUpScopeHeavy", 0.10f, 0.25f, 0.10f);
            Hit("Railgunner.Scope.WindUpScopeLight", 0.10f, 0.25f, 0.10f);
            // snipe: the rifle's report on the body
            Hit("Railgunner.Weapon.FireSnipeHeavy", 1.0f, 0.9f, 0.3f);
            // These Enter values are overwritten first by Sniper and then by Tuning.
            Hit("Railgunner.Weapon.FireSnipeLight", 0.7f, 0.7f, 0.2f);
            Hit("Railgunner.Weapon.FireSnipeCryo", 1.0f, 0.8f, 0.4f);
            Hit("Railgunner.Weapon.FireSnipeSuper", 1.0f, 1.0f, 0.55f);
            // Both charged shots use TFx.Charge(2, 1.0f, 32) with ramp 1; Tuning adds HoldModHz 6.
            Hold("Railgunner.Weapon.ChargeSnipeSuper", SkillSlot.Primary, TFx.Charge(2, 1.0f, 32), 0.1f, 0.3f, 1);
            Hold("Railgunner.Weapon.ChargeSnipeCryo", SkillSlot.Primary, TFx.Charge(2, 1.0f, 32), 0.1f, 0.3f, 1);
            // The primary lock; Footsteps adds the secondary.
            Reload("Railgunner.Reload.Reloading", SkillSlot.Primary, always: true);
            // Sets a 0.04 light rumble on the reload state.
            Rumble("Railgunner.Reload.Reloading", 0f, 0.04f);
            Hit("Railgunner.Reload.BoostConfirm", 0.2f, 0.8f, 0.14f);
            Hit("Railgunner.Weapon.FireMineConcussive", 0.35f, 0.3f, 0.12f);
            Hit("Railgunner.Weapon.FireMineBlinding", 0.35f, 0.3f, 0.12f);
        }

        // ------------- Void Fiend -------------
        private static void VoidFiend()
        {
            var p = Surv("VoidSurvivorBody");
            Slot(p, SkillSlot.Primary, new HFx(0.05f, 0.25f, 0.05f), TFx.Res(2, 2), 4, 5, 40, 0.06f);
            Slot(p, SkillSlot.Secondary, new HFx(0.6f, 0.5f, 0.15f), TFx.Res(2, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.3f, 0.4f, 0.20f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.5f, 0.3f, 0.25f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            // hand beam: a fingertip hum, stronger on the corrupted beam
            Hold("VoidSurvivor.Weapon.FireHandBeam", SkillSlot.Primary, TFx.Vib(1, 4, 55), 0.08f, 0.3f);
            // The corrupted beam has a stronger Vib(1, 6, 80) and a heavier 0.25 / 0.45 rumble
            // than the normal beam's Vib(1, 4, 55) and 0.08 / 0.3.
            Hold("VoidSurvivor.Weapon.FireCorruptHandBeam", SkillSlot.Primary, TFx.Vib(1, 6, 80), 0.25f, 0.45f);
            Hold("VoidSurvivor.Weapon.ChargeMegaBlaster", SkillSlot.Secondary, TFx.Charge(2, 1.0f, 32), 0f, 0.2f, 1);
            Hit("VoidSurvivor.Weapon.FireMegaBlasterBig", 0.8f, 0.7f, 0.2f);
            Hit("VoidSurvivor.Weapon.FireMegaBlasterSmall", 0.5f, 0.5f, 0.14f);
            Hit("VoidSurvivor.Weapon.FireCorruptDisks", 0.5f, 0.5f, 0.15f);
            Hit("VoidSurvivor.Weapon.CrushCorruption", 0.6f, 0.3f, 0.3f);
            Hit("VoidSurvivor.Weapon.CrushHealth", 0.6f, 0.3f, 0.3f);
            Hit("VoidSurvivor.EnterCorruptionTransition", 0.8f, 0.5f, 0.6f);
            Hit("VoidSurvivor.ExitCorruptionTransition", 0.4f, 0.2f, 0.4f);
            Rumble("VoidSurvivor.CorruptMode.CorruptMode", 0.06f, 0f); // corruption hum
        }

        // ------------- Heretic -------------
        private static void Heretic()
        {
            var p = Surv("HereticBody");
            Slot(p, SkillSlot.Primary, new HFx(0.04f, 0.30f, 0.04f), TFx.Res(2, 2), 4, 4, 60, 0.04f);
            Slot(p, SkillSlot.Secondary, new HFx(0.6f, 0.5f, 0.20f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.20f, 0.10f, 0.2f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.7f, 0.6f, 0.30f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            // This is a shared lunar-item state, so the entry applies to any body that runs it,
            // not only this one.
            Hold("GlobalSkills.LunarNeedle.ChargeLunarSecondary", SkillSlot.Secondary, TFx.Charge(2, 1.5f, 32), 0.1f, 0.25f, 1.5f);
            Hit("GlobalSkills.LunarNeedle.ThrowLunarSecondary", 0.7f, 0.6f, 0.20f);
            // Keyed by state name alone, so this Enter also applies to any body using the
            // detonator.
            Hit("GlobalSkills.LunarDetonator.Detonate", 0.9f, 0.7f, 0.35f);
            Hit("Heretic.Weapon.Squawk", 0.3f, 0.6f, 0.25f);
        }

        // ------------- Seeker -------------
        private static void Seeker()
        {
            // HitScale 1.3.
            var p = Surv("SeekerBody", hit: 1.3f);
            Slot(p, SkillSlot.Primary, new HFx(0.15f, 0.35f, 0.07f), TFx.Res(2, 2), 4, 4, 50, 0.05f);
            Slot(p, SkillSlot.Secondary, new HFx(0.6f, 0.4f, 0.20f), TFx.Gun(3, 6, 5), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.25f, 0.20f, 0.15f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.4f, 0.30f, 0.2f), TFx.Res(2, 3), 8, 5, 40, 0.06f);
            Rumble("Seeker.Sojourn", 0.18f, 0.10f);
            Rumble("Seeker.Meditate", 0.05f, 0.10f);
            Hold("Seeker.BaseChargePalmBlast", SkillSlot.Special, TFx.Charge(2, 1.5f, 32), 0.1f, 0.25f, 1.5f);
            Hit("Seeker.BaseFirePalmBlast", 0.8f, 0.6f, 0.25f);
            Hit("Seeker.SoulSpiral", 0.3f, 0.4f, 0.15f);
            Hit("Seeker.UnseenHand", 0.6f, 0.4f, 0.20f);
        }

        // ------------- False Son -------------
        private static void FalseSon()
        {
            var p = Surv("FalseSonBody", hit: 2.0f);
            Slot(p, SkillSlot.Primary, new HFx(0.4f, 0.3f, 0.12f), TFx.Res(2, 3), 4, 5, 35, 0.07f);
            Slot(p, SkillSlot.Secondary, new HFx(0.2f, 0.3f, 0.08f), TFx.Gun(3, 6, 5), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.3f, 0.3f, 0.15f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.6f, 0.5f, 0.20f), TFx.Res(2, 3), 8, 5, 40, 0.06f);
            // Tuning later clears this hold, leaving the slot at None, and moves the charge to
            // ClubSwing3.
            Hold("FalseSon.ChargedClubSwing", SkillSlot.Primary, TFx.RampRes(1, 2, 8, 1.2f), 0.2f, 0.1f, 1.2f);
            Hit("FalseSon.ClubGroundSlam", 1.0f, 0.7f, 0.35f);
            Hit("FalseSon.OverheadClubSwing", 0.6f, 0.4f, 0.15f);
            Hold("FalseSon.LaserFather", SkillSlot.Special, TFx.Vib(1, 7, 70), 0.5f, 0.5f);
            // Tuning replaces this hold with TFx.Charge(0, 1f, 28), rumble 0.5 / 0.45 and
            // HoldModHz 7.
            Hold("FalseSon.LaserFatherCharged", SkillSlot.Special, TFx.Vib(1, 8, 90), 0.7f, 0.6f);
            Hit("FalseSon.LaserFatherBurst", 1.0f, 0.9f, 0.35f);
            Hit("FalseSon.StepBrothers", 0.35f, 0.3f, 0.15f);
            Hold("FalseSon.MeridiansWillAim", SkillSlot.Special, TFx.Res(2, 4), 0f, 0.05f);
            Hit("FalseSon.MeridiansWillFire", 0.9f, 0.7f, 0.3f);
        }

        // ------------- Chef -------------
        private static void Chef()
        {
            var p = Surv("ChefBody");
            Slot(p, SkillSlot.Primary, new HFx(0.08f, 0.30f, 0.06f), TFx.Res(2, 2), 4, 5, 40, 0.06f);
            Slot(p, SkillSlot.Secondary, new HFx(0.20f, 0.30f, 0.10f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.30f, 0.10f, 0.15f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.5f, 0.5f, 0.25f), TFx.Res(2, 3), 8, 5, 40, 0.06f);
            // Tuning replaces this with a heavy charge plus a Late vibration set.
            Hold("Chef.Sear", SkillSlot.Secondary, TFx.Vib(1, 4, 110), 0.2f, 0.3f);
            // A body-only rumble with ramp 0.5.
            Rumble("Chef.RolyPoly", 0.3f, 0.12f, 0.5f);
            Rumble("Chef.OilSpillBase", 0.15f, 0.2f);
            Hit("Chef.Glaze", 0.30f, 0.35f, 0.12f);
            Hit("Chef.IceBox", 0.6f, 0.5f, 0.25f);
            Hit("Chef.YesChef", 0.5f, 0.6f, 0.25f);
        }


        // ------------- Operator / DroneTech: drones + a tablet in the free hand -------------
        private static void Operator()
        {
            var p = Surv("DroneTechBody");
            Slot(p, SkillSlot.Primary, new HFx(0.05f, 0.35f, 0.05f), TFx.Res(2, 2), 4, 4, 60, 0.04f);
            Slot(p, SkillSlot.Secondary, new HFx(0.4f, 0.4f, 0.15f), TFx.Gun(3, 6, 5), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.3f, 0.2f, 0.15f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.4f, 0.35f, 0.15f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            // Tuning later sets this to Vib(1, 4, 30) with rumble 0.06 / 0.14 and HoldModHz 8.
            Hold("DroneTech.Weapon.Paint.Paint", SkillSlot.Primary, TFx.Vib(2, 3, 30), 0f, 0.08f);
            Hit("DroneTech.Weapon.Paint.Fire", 0.30f, 0.40f, 0.10f);
            Hit("DroneTech.Weapon.NanoBomb", 0.5f, 0.4f, 0.15f);
            Hit("DroneTech.Weapon.ThrowDroneBall", 0.35f, 0.3f, 0.12f);
            Hit("DroneTech.Weapon.FireShield", 0.4f, 0.2f, 0.18f);
            Hit("DroneTech.DroneLeap", 0.35f, 0.20f, 0.15f);
            // Tuning adds a body-only hold rumble to this state; the Enter set here stays.
            Hit("DroneTech.Command", 0.2f, 0.4f, 0.10f);
        }

        // ------------- Enforcer -------------
        private static void Enforcer()
        {
            // HitScale 1.4.
            var p = Surv("Enforcer2Body", hit: 1.4f);
            // The primary Ready TFx.Gun(2, 4, 8) is written here and again in Tuning. WeaponFeel
            // sets TFx.Gun(3, 7, 7) in between, so the Tuning write is the one kept.
            Slot(p, SkillSlot.Primary, new HFx(0.75f, 0.7f, 0.16f), TFx.Gun(2, 4, 8), 7, 7, 28, 0.08f);
            Slot(p, SkillSlot.Secondary, new HFx(0.6f, 0.4f, 0.18f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.35f, 0.3f, 0.14f), TFx.Gun(3, 6, 5), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.6f, 0.3f, 0.25f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            // riot shotgun: a clear report
            Hit("Enforcer.FireRiotShotgun", 0.8f, 0.75f, 0.16f);
            Hit("Enforcer.FireRiotShotgunShielded", 0.85f, 0.75f, 0.18f);
            // reloads, main and shielded
            foreach (var cr in new[] { "EnforcerReload", "EnforcerReloadEnter", "ReloadRiotShotgun", "ReloadRiotShotgunShielded",
                                       "EnterReloadRiotShotgun", "EnterReloadRiotShotgunShielded",
                                       "ReloadClusterGrenade", "ReloadClusterGrenadeShielded",
                                       "EnterReloadClusterGrenade", "EnterReloadClusterGrenadeShielded" })
                Reload("Enforcer." + cr, SkillSlot.Primary, always: false);
            // Adds a shell tick on entry to two of the reload states locked above.
            Hit("Enforcer.ReloadRiotShotgun", 0.05f, 0.35f, 0.04f);     // a tick per shell
            Hit("Enforcer.ReloadRiotShotgunShielded", 0.05f, 0.35f, 0.04f);
            Hit("Enforcer.FireClusterGrenade", 0.5f, 0.4f, 0.14f);
            Hit("Enforcer.FireTearGasGrenade", 0.3f, 0.3f, 0.12f);
            Hit("Enforcer.DetonateTearGasGrenade", 0.5f, 0.4f, 0.2f);
            Hit("Enforcer.FireStunNet", 0.3f, 0.45f, 0.12f);
            // shield dash charge
            Hold("Enforcer.BaseShieldDashPrepCharge", SkillSlot.Secondary, TFx.RampRes(1, 2, 8, 1.2f), 0.15f, 0.15f, 1.2f);
            Hit("Enforcer.ShieldDashOverlapLight", 0.6f, 0.5f, 0.18f);
            Hit("Enforcer.ShieldDashOverlapHeavy", 1.0f, 0.75f, 0.3f);
            // shield slam
            Hit("Enforcer.ShieldSlam", 0.5f, 0.4f, 0.15f);
            // Tuning flags this slam and the two hits below as Boom.
            Hit("Enforcer.ShieldSlamImpact", 1.0f, 0.6f, 0.35f);
            Hit("Enforcer.CrowdControlSlamGround", 1.0f, 0.7f, 0.35f);
            Hit("Enforcer.ProtectAndServeActivate", 0.6f, 0.3f, 0.25f);
            Hit("Enforcer.ProtectAndServeDeactivate", 0.3f, 0.2f, 0.15f);
            // A 0.04 heavy rumble with no light part. WeaponFeel later adds trigger holds to the
            // same state.
            Rumble("Enforcer.EnforcerCharacterMainShielded", 0.04f, 0f); // shielded stance
            Rumble("Enforcer.KineticChargeShieldActive", 0.1f, 0.12f);
            Hit("Enforcer.KineticChargeExplode", 1.0f, 0.85f, 0.4f);
        }

        /// <summary>
        /// Sets up the Acolyte with HitScale 1.6: slot defaults, an Enter for each throw, dash and
        /// strike, and a gun pull held on the special while aiming the sacrifice.
        /// </summary>
        private static void Acolyte()
        {
            var p = Surv("AcolyteBody", hit: 1.6f);
            Slot(p, SkillSlot.Primary, new HFx(0.15f, 0.35f, 0.07f), TFx.Res(2, 2), 4, 4, 55, 0.05f);
            Slot(p, SkillSlot.Secondary, new HFx(0.4f, 0.4f, 0.14f), TFx.Gun(3, 6, 5), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.3f, 0.35f, 0.14f), TFx.Res(3, 2), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.7f, 0.5f, 0.3f), TFx.Res(2, 3), 8, 5, 40, 0.06f);
            Hit("Acolyte.ThrowJavelin", 0.5f, 0.45f, 0.15f);
            Hit("Acolyte.JavelinDash", 0.4f, 0.4f, 0.15f);
            Hit("Acolyte.BladeSling", 0.3f, 0.4f, 0.12f);
            Hit("Acolyte.BladeDash", 0.3f, 0.4f, 0.12f);
            Hit("Acolyte.BolaWhip", 0.35f, 0.4f, 0.14f);
            Hit("Acolyte.Weapon.BladeJumpStrike", 0.6f, 0.4f, 0.18f);
            Hold("Acolyte.Weapon.AimSacrifice", SkillSlot.Special, TFx.Gun(3, 7, 7), 0f, 0.06f);
            Hit("Acolyte.Weapon.Sacrifice", 1.0f, 0.8f, 0.45f);
            Hit("Acolyte.TransformBackpack", 0.6f, 0.4f, 0.3f);
        }

        /// <summary>
        /// Sets up the Drifter with HitScale 1.8. Tuning later rewrites the tornado charge, tornado
        /// slam, cube slam and the primary Ready.
        /// </summary>
        private static void Drifter()
        {
            var p = Surv("DrifterBody", hit: 1.8f);
            Slot(p, SkillSlot.Primary, new HFx(0.4f, 0.3f, 0.12f), TFx.Res(2, 3), 4, 5, 35, 0.07f);
            Slot(p, SkillSlot.Secondary, new HFx(0.3f, 0.3f, 0.12f), TFx.Res(2, 3), 6, 5, 40, 0.06f);
            Slot(p, SkillSlot.Utility, new HFx(0.5f, 0.3f, 0.18f), TFx.Res(3, 2), 7, 5, 40, 0.06f);
            Slot(p, SkillSlot.Special, new HFx(0.5f, 0.4f, 0.20f), TFx.Res(2, 3), 7, 5, 40, 0.06f);
            Hit("Drifter.BluntForceHit3", 0.7f, 0.5f, 0.18f);
            Hold("Drifter.ChargeTornadoSlam", SkillSlot.Utility, TFx.RampRes(1, 2, 8, 1.2f), 0.2f, 0.15f, 1.2f);
            Hit("Drifter.TornadoSlam", 1.0f, 0.7f, 0.35f);
            Hit("Drifter.SuffocateSlam", 0.9f, 0.6f, 0.3f);
            Hit("Drifter.CubeSlam", 0.9f, 0.6f, 0.3f);
            Rumble("Drifter.Vacuum", 0.25f, 0.3f);
            Hold("Drifter.AimRepossess", SkillSlot.Secondary, TFx.Res(2, 4), 0f, 0.05f);
            Hit("Drifter.Repossess", 0.5f, 0.4f, 0.20f);
            Hit("Drifter.Salvage", 0.2f, 0.5f, 0.12f);
            Hit("Drifter.EmptyBag", 0.5f, 0.3f, 0.18f);
        }

        /// <summary>
        /// Normalizes a name the same way Sk does. "Digger.Gouge" becomes
        /// "EntityStates.Digger.Gouge", while "ArsonistMod.SkillStates.Flamethrower" and
        /// "BetterArsonist.Changes.MasochismFire" are kept as given. Only the A-suffixed helpers
        /// use it; Hold, Hit, Rumble and Aim always add the prefix.
        /// </summary>
        private static string Full(string s) => (s.StartsWith("EntityStates.") || s.Contains(".SkillStates.") || s.StartsWith("BetterArsonist.")) ? s : "EntityStates." + s;
        /// <summary>
        /// Like Hold, but names go through Full and the slot is AutoSlot. It also writes all five
        /// hold values, so a second HoldA on a state resets any it omits.
        /// </summary>
        private static StateFx HoldA(string state, TFx trig, float heavy = 0f, float light = 0f, float ramp = 0f)
        {
            var f = St(Full(state)); f.Slot = AutoSlot;
            f.Hold = trig; f.HoldHeavy = heavy; f.HoldLight = light; f.HoldRamp = ramp;
            f.SuppressSlotPulse = true; return f;
        }
        /// <summary>
        /// Boom is only ever set, never cleared, so passing false leaves an earlier true in place.
        /// </summary>
        private static StateFx HitA(string state, float heavy, float light, float dur, bool boom = false)
        {
            var f = St(Full(state)); f.Enter = new HFx(heavy, light, dur); if (boom) f.Boom = true; return f;
        }
        /// <summary>
        /// Sets up a shot in one call. Enter uses heavy and light for a fixed 0.05 s, Tail is heavy
        /// × tail with light 0.20 over 0.35 s, and the kick goes to AutoSlot with Boom set. For
        /// RMOR's FireCannon, heavy 1 and tail 1 give a tail heavy of 1.
        /// </summary>
        private static StateFx ShotA(string state, int kickAmp, int kickFreq, float kickDur, float heavy, float light, float tail)
        {
            var f = St(Full(state));
            f.Enter = new HFx(heavy, light, 0.05f); f.Tail = new HFx(heavy * tail, 0.20f, 0.35f);
            f.KickSlot = AutoSlot; f.KickAmp = kickAmp; f.KickFreq = kickFreq; f.KickDur = kickDur;
            f.Boom = true; return f;
        }
        /// <summary>
        /// HoldA sets Slot to AutoSlot first; the last line pins the reload lock to the primary.
        /// </summary>
        private static void ReloadA(string state, bool always = true)
        {
            var f = HoldA(state, TFx.Res(0, 8));
            f.ReloadLock = true; f.ReloadAlways = always;
            f.Slot = SkillSlot.Primary;
        }
        /// <summary>
        /// Creates the profile through Surv, so a name already registered loses its earlier
        /// settings. Unlike the base roster, step weights are set here rather than through Steps,
        /// and aim assist defaults to 1.
        /// </summary>
        private static SurvivorProfile ModSurv(string body, float hit, float stepHeavy, float stepLight, float stepDur, float assist = 1f)
        {
            var p = Surv(body, hit);
            // IsLight is derived from the heavy weight. Sniper's 0.06, NemMerc's 0.07 and Chirr's
            // 0.05 count as light; Miner's 0.20 does not. The finish fields stay at their defaults
            // until ModStepFeel.
            p.Step = new StepFx { Heavy = stepHeavy, Light = stepLight, Dur = stepDur, IsLight = stepHeavy < 0.08f };
            p.AimAssist = assist;
            // uniform ready ramp (the slot-specific state still overrides its own)
            p[SkillSlot.Primary].Ready = TFx.Gun(2, 4, 5);
            p[SkillSlot.Secondary].Ready = TFx.Gun(2, 4, 4);
            p[SkillSlot.Utility].Ready = TFx.Gun(2, 3, 3);
            p[SkillSlot.Special].Ready = TFx.Gun(2, 4, 4);
            return p;
        }
        // modded survivors
        private static void ModSurvivors()
        {
            // Sniper: hitscan with scoped aim → assist 0
            var s = ModSurv("SniperClassicBody", 1.0f, 0.06f, 0.03f, 0.030f, 0f);
            // Sway is added to the step ModSurv just built. Aim assist 0 is passed above.
            s.Step.Sway = 0.05f; s.Step.SwayHz = 1.6f; // scope weight
            // rifle: a clear report on primary — recoil on the trigger, echo on the body
            foreach (var r in new[] { "SniperClassicSkills.Snipe", "SniperClassicSkills.HeavySnipe" })
            {
                // Ready gives the rifle a trigger cue. Pulse then zeroes amplitude, frequency and
                // duration with start -1, so the entry carries no ready pulse.
                Pulse(Ready(r, TFx.Gun(3, 4, 8)), 0, 0, 0f, -1);
                // The heavy snipe is picked by suffix: "SniperClassicSkills.HeavySnipe" gets a
                // 0.18 s kick and "SniperClassicSkills.Snipe" 0.13 s. Both use kick amplitude 8,
                // frequency 7, and a full-strength Enter and tail.
                ShotA(r, 8, 7, r.EndsWith("HeavySnipe") ? 0.18f : 0.13f, 1f, 1f, 1f);
            }
            // The battle rifle gets the Rifle class with kick 8.
            Rifle("SniperClassicSkills.FireBattleRifle", 8);
            // HoldA assigns AutoSlot, then each reload's Slot is replaced with Primary and it gets
            // a light Vib(0, 2, 12) buzz. Going through HoldA rather than ReloadA means no reload
            // lock is set.
            foreach (var rl in new[] { "SniperClassicSkills.ReloadSnipe", "SniperClassicSkills.ReloadHeavySnipe", "SniperClassicSkills.ReloadBR" })
                HoldA(rl, TFx.Vib(0, 2, 12), 0, 0.04f).Slot = SkillSlot.Primary; // light buzz on the reload trigger
            // The scope's ready entry also has its pulse zeroed.
            Pulse(Ready("SniperClassicSkills.SecondaryScope", TFx.Gun(1, 2, 6)), 0, 0, 0f, -1);
            // The scope holds a Res(0, 1) trigger on AutoSlot, a gun pull on the primary, and gyro
            // aim. This is the same split Tuning gives the base Railgunner scope.
            var sc = HoldA("SniperClassicSkills.SecondaryScope", TFx.Res(0, 1));
            sc.Slot2 = SkillSlot.Primary; sc.Hold2 = TFx.Gun(2, 3, 8); sc.GyroAim = true;
            // Heavy 0.15, light 1 over 0.035 s, matching the base wind-up scopes in Tuning.
            HitA("SniperClassicSkills.SecondaryScope", 0.15f, 1f, 0.035f);
            HitA("SniperClassicSkills.CombatRoll", 0.3f, 0.2f, 0.14f);
            HitA("SniperClassicSkills.Backflip", 0.35f, 0.2f, 0.15f);
            HitA("SniperClassicSkills.SendSpotter", 0.2f, 0.5f, 0.1f);
            HitA("SniperClassicSkills.SendSpotterDisrupt", 0.3f, 0.6f, 0.12f);
            HitA("SniperClassicSkills.ReturnSpotter", 0.1f, 0.3f, 0.06f);
            // AimStates already switched gyro aim on for this name; Thrown adds only the SkillFeel
            // side.
            Thrown("SniperClassicSkills.AimSmokeGrenade", 4);
            Thrown("SniperClassicSkills.FireSmokeGrenade", 4);
            // railgun shots
            ShotA("SniperClassicSkills.Nemesis.FireRailgunSingle", 8, 7, 0.16f, 1f, 1f, 1.2f);
            ShotA("SniperClassicSkills.Nemesis.DischargeRailgunSingle", 8, 7, 0.20f, 1f, 1f, 1.3f);

            // Miner: melee swings and the drill charge
            ModSurv("MinerBody", 1.7f, 0.20f, 0.05f, 0.055f, 0.6f);
            // Traced: Ready is TFx.Gun(1, 3, 7), the pulse is amplitude 6 at 22 for 0.08 s
            // starting at 4 (travelEnd + 1), and MeleeHit is 8.
            Melee("Digger.Gouge", 3, 7, 6, 22, 0.08f, 8);
            Melee("Digger.Crush", 4, 8, 7, 16, 0.12f, 8);
            // HoldA returns the entry, so HoldModHz can be set inline. DrillCharge below gets the
            // same values.
            HoldA("Digger.DrillChargeStart", TFx.HeavyCharge(1, 1.2f), 0.2f, 0.25f, 1.2f).HoldModHz = 6f;
            foreach (var c in new[] { "Digger.DrillCharge" })
                { var h = HoldA(c, TFx.HeavyCharge(1, 1.2f), 0.2f, 0.25f, 1.2f); h.HoldModHz = 6f; }
            var db = HoldA("Digger.DrillBreak", TFx.Vib(0, 8, 30), 0.5f, 0.5f);
            // Quake is set only here and on the Rex burrow states in Tuning.
            db.HoldModHz = 14f; db.Quake = true; // drill hum with quake
            HoldA("Digger.DrillBreakStart", TFx.Vib(0, 6, 30), 0.3f, 0.4f).HoldModHz = 14f;
            // Passing true sets Boom on these heavy hits.
            HitA("Digger.BackBlast", 1f, 0.7f, 0.3f, true);
            HitA("Digger.CaveIn", 1f, 0.6f, 0.4f, true);
            HitA("Digger.ToTheStars", 0.7f, 0.6f, 0.25f);
            HitA("Digger.ToTheStarsClassic", 0.7f, 0.6f, 0.25f);
            HitA("Digger.FallingComet", 1f, 0.8f, 0.45f, true);
            HitA("Digger.VaultState", 0.25f, 0.3f, 0.1f);

            // HAN-D: hammer swings, charged slam, overclock, drones
            ModSurv("HANDOverclockedBody", 2.0f, 0.32f, 0.05f, 0.080f, 0.5f);
            Melee("HAND_Overclocked.Primary.SwingHammer", 4, 8, 7, 15, 0.12f, 8);
            Melee("HAND_Overclocked.Primary.SwingPunch", 3, 7, 6, 20, 0.09f, 8);
            // The normal and scepter slam charges share TFx.HeavyCharge(1, 1.5f), heavy 0.4, light
            // 0.2, ramp 1.5 and HoldModHz 4.
            foreach (var c in new[] { "HAND_Overclocked.Secondary.ChargeSlam", "HAND_Overclocked.Secondary.ChargeSlamScepter" })
                { var h = HoldA(c, TFx.HeavyCharge(1, 1.5f), 0.4f, 0.2f, 1.5f); h.HoldModHz = 4f; }
            HitA("HAND_Overclocked.Secondary.FireSlam", 1.0f, 0.8f, 0.40f, true);
            HitA("HAND_Overclocked.Secondary.FireSlamScepter", 1.0f, 0.9f, 0.45f, true);
            // Tuning has already given this state a hold rumble; HitA adds only Enter.
            HitA("HAND_Overclocked.Utility.BeginOverclock", 0.5f, 0.7f, 0.22f);
            HitA("HAND_Overclocked.Utility.BeginFocus", 0.4f, 0.6f, 0.20f);
            HitA("HAND_Overclocked.Utility.CancelOverclock", 0.3f, 0.2f, 0.15f);
            // Drone launches use Thrown's default kick of 5.
            Thrown("HAND_Overclocked.Special.FireSeekingDrone");
            Thrown("HAND_Overclocked.Special.FireSpeedDrone");

            // RMOR: charged cannon
            ModSurv("RMORBody", 1.5f, 0.30f, 0.05f, 0.080f, 1.0f);
            // A 1 s charge ramp with HoldModHz 6 on AutoSlot.
            HoldA("RMOR.Primary.ChargeCannon", TFx.Charge(1, 1f, 24), 0.2f, 0.3f, 1f).HoldModHz = 6f;
            ShotA("RMOR.Primary.FireCannon", 8, 8, 0.14f, 1f, 0.9f, 1f);

            // Arsonist: flamethrower streams, fireballs, heavy blasts
            ModSurv("ArsonistBody", 1.2f, 0.14f, 0.05f, 0.05f, 0.9f);
            // The streams hold Vib(0, 5, 45) on AutoSlot. Kick with 0 and default zeroes the shot
            // kick and body haptic on the Skills entry, and no Ready is set.
            foreach (var f in new[] { "ArsonistMod.SkillStates.Flamethrower", "ArsonistMod.SkillStates.FlamethrowerScepter" })
            { HoldA(f, TFx.Vib(0, 5, 45), 0.22f, 0.3f, 0.20f); Kick(Sk(f), 0, default); } // streams hold, no kick
            // Fireball class: a TFx.Fireball ready, pulse 4 at 35 for 0.06 s from 7, and the given
            // kick.
            Fireball("ArsonistMod.SkillStates.FireSpray", 6);
            Fireball("ArsonistMod.SkillStates.FireSprayScepter", 7);
            Fireball("ArsonistMod.SkillStates.Flare", 6);
            HitA("ArsonistMod.SkillStates.ZeroPointBlast.ZeroPointBlastStart", 0.6f, 0.5f, 0.20f);
            // Only the End state of the blast is a Boom.
            HitA("ArsonistMod.SkillStates.ZeroPointBlast.ZeroPointBlastEnd", 1.0f, 0.7f, 0.35f, true);
            HitA("ArsonistMod.SkillStates.ZeroPointBlast.ZeroPointBlastWhiff", 0.3f, 0.2f, 0.12f);
            // masochism: held rumble, a heavy report on entry
            foreach (var ch in new[] { "ArsonistMod.SkillStates.Masochism", "ArsonistMod.SkillStates.NeoMasochism", "BetterArsonist.Changes.MasochismFire" })
            { var f = St(ch); f.HoldHeavy = 0.25f; f.HoldLight = 0.30f; f.HoldModHz = 3f; f.Enter = new HFx(0.8f, 0.6f, 0.3f); }
            HitA("ArsonistMod.SkillStates.Spite", 0.7f, 0.5f, 0.25f);
            HitA("ArsonistMod.SkillStates.Cleanse", 0.5f, 0.6f, 0.25f);

            // Executioner: taser pistol, charged gun, execute slam
            ModSurv("Executioner2Body", 1.2f, 0.12f, 0.04f, 0.045f, 1.0f);
            // Pistol class with kick 8.
            Pistol("Executioner2.FireTaser", 8);
            HoldA("Executioner2.ChargeGun", TFx.Charge(1, 1f, 30), 0.1f, 0.25f, 1f).HoldModHz = 6f;
            // A kick and body haptic on the charged shot's Skills entry without a Ready. HitA
            // below adds the StateFx Enter.
            Kick(Sk("Executioner2.FireChargeGun"), 8, new HFx(0.35f, 0.6f, 0.06f));
            HitA("Executioner2.FireChargeGun", 0.6f, 0.6f, 0.15f);
            HoldA("Executioner2.ChargeBloodletting", TFx.Charge(1, 1f, 26), 0.2f, 0.2f, 1f).HoldModHz = 5f;
            HoldA("Executioner2.ChargeConsecration", TFx.Charge(1, 1f, 26), 0.2f, 0.2f, 1f).HoldModHz = 5f;
            HitA("Executioner2.Bloodletting", 0.6f, 0.5f, 0.20f);
            HitA("Executioner2.Consecration", 0.6f, 0.5f, 0.25f);
            HitA("Executioner2.Dash", 0.4f, 0.35f, 0.15f);
            HitA("Executioner2.ExecuteLeap", 0.5f, 0.3f, 0.2f);
            HitA("Executioner2.ExecuteLeapScepter", 0.5f, 0.3f, 0.2f);
            // The execute slams and the impact are Booms.
            HitA("Executioner2.ExecuteSlam", 1.0f, 0.8f, 0.45f, true);
            HitA("Executioner2.ExecuteSlamScepter", 1.0f, 0.9f, 0.5f, true);
            HitA("Executioner2.ExecuteImpact", 1.0f, 0.7f, 0.35f, true);

            // Nemesis Commando: sword, pistol, charged attacks
            ModSurv("NemCommandoBody", 1.6f, 0.12f, 0.04f, 0.045f, 0.7f);
            // Both spellings of the state names are configured identically.
            foreach (var m in new[] { "NemCommando.SwingSword2", "Nemmando.SwingSword" })
                Melee(m, 2, 6, 5, 35, 0.07f, 7);
            foreach (var m in new[] { "NemCommando.ShootGun2", "Nemmando.ShootGun" })
                Pistol(m, 8);
            Shotgun("NemCommando.Submission", 8);
            // Five charge states share TFx.Charge(1, 1f, 28), heavy 0.2, light 0.3, ramp 1 and
            // HoldModHz 6.
            foreach (var m in new[] { "Nemmando.ChargeSwordBeam", "Nemmando.BarrageCharge", "Nemmando.ScepterBarrageCharge", "Nemmando.BossAttackCharge", "Nemmando.ScepterSlashCharge" })
                { var h = HoldA(m, TFx.Charge(1, 1f, 28), 0.2f, 0.3f, 1f); h.HoldModHz = 6f; }
            HitA("Nemmando.FireSwordBeam", 0.6f, 0.7f, 0.2f);
            HitA("NemCommando.SwordBeam", 0.6f, 0.7f, 0.2f);
            // barrage fire: auto-fire vibration
            Auto("Nemmando.BarrageFire", AutoSlot, 13, 0.3f, 0.5f);
            // Auto traced: held rumble is 0.35 × 0.75 = 0.2625 and 0.55 × 0.75 = 0.4125; the body
            // kick is 0.35 × 1.7 = 0.595 and 0.55 × 1.6 = 0.88, each capped at 1.
            Auto("Nemmando.ScepterBarrageFire", AutoSlot, 13, 0.35f, 0.55f);
            HitA("Nemmando.BossAttack", 1.0f, 0.9f, 0.45f, true);
            HitA("Nemmando.ScepterSlashAttack", 1.0f, 0.9f, 0.45f, true);
            HitA("NemCommando.GrenadeLeap", 0.7f, 0.5f, 0.25f, true);
            HitA("Nemmando.Dodge", 0.3f, 0.3f, 0.12f);
            // ReloadAlways false for this reload.
            ReloadA("NemCommando.ReloadGun", always: false);

            // Nemesis Mercenary: shotgun, whirlwinds, knives, dashes
            ModSurv("NemMercBody", 1.6f, 0.07f, 0.04f, 0.030f, 0.6f);
            Shotgun("NemMerc.FireShotgun", 8);
            ReloadA("NemMerc.Reload", always: false);
            // The whirlwinds and Retaliate share Vib(0, 6, 24), rumble 0.3 / 0.4 and HoldModHz 10.
            foreach (var m in new[] { "NemMerc.WhirlwindBase", "NemMerc.WhirlwindAssaulter", "NemMerc.Retaliate" })
                HoldA(m, TFx.Vib(0, 6, 24), 0.3f, 0.4f).HoldModHz = 10f; // you can feel them turn
            // Zero rumble: only the trigger resistance marks this prep state.
            HoldA("NemMerc.PrepRetaliate", TFx.Res(0, 2), 0f, 0f);
            Thrown("NemMerc.ThrowKnife");
            HitA("NemMerc.PullKnife", 0.3f, 0.5f, 0.12f);
            foreach (var m in new[] { "NemMerc.ShadowStep", "NemMerc.HologramShadowStep", "NemMerc.Slide", "NemMerc.TargetDash", "NemMerc.Lunge", "NemMerc.CloneDash" })
                HitA(m, 0.35f, 0.4f, 0.14f);
            HitA("NemMerc.Scan", 0.2f, 0.5f, 0.12f);
            HitA("NemMerc.SpawnClone", 0.5f, 0.5f, 0.20f);

            // Chirr: leaf shots, bombs, claws, wings
            ModSurv("ChirrBody", 1.0f, 0.05f, 0.03f, 0.030f, 1.0f);
            // A chained call: Ready sets TFx.Gun(1, 2, 3), Pulse gives amplitude 3 at 45 for 0.05
            // s from 3, and Kick sets kick 5 with a light body haptic, all on one Skills entry.
            Kick(Pulse(Ready("Chirr.FireTriLeaf", TFx.Gun(1, 2, 3)), 3, 45, 0.05f, 3), 5, new HFx(0.05f, 0.30f, 0.04f));
            Thrown("Chirr.SpitBomb");
            Thrown("Chirr.SpitBombFuse");
            HitA("Chirr.Befriend", 0.4f, 0.7f, 0.25f);
            HitA("Chirr.GrabDash", 0.4f, 0.35f, 0.15f);
            Melee("Chirr.Claws.ClawMelee", 2, 5, 4, 40, 0.06f, 6);
            HoldA("Chirr.Claws.Grabbing", TFx.Res(0, 3), 0.15f, 0.1f);
            // A body-only rumble written directly, with no slot or trigger.
            foreach (var m in new[] { "Chirr.Wings.WingsOn", "Chirr.Wings.BoostUp" })
                { var h = St(Full(m)); h.HoldHeavy = 0.03f; h.HoldLight = 0.08f; h.HoldModHz = 14f; } // wingbeat blur

            // Nemesis Executioner: ricochet ball, fear projectile, reap
            ModSurv("NemExecutionerBody", 1.4f, 0.14f, 0.04f, 0.05f, 1.0f);
            // The same chain as Chirr's leaf shot: pulse 4 at 35 from 4, kick 6.
            Kick(Pulse(Ready("NemExecutioner.FireRicochetBall", TFx.Gun(1, 3, 5)), 4, 35, 0.06f, 4), 6, new HFx(0.15f, 0.35f, 0.05f));
            Thrown("NemExecutioner.FireFearProjectile", 6);
            HoldA("NemExecutioner.ChargeReap", TFx.HeavyCharge(1, 1.2f), 0.3f, 0.2f, 1.2f).HoldModHz = 4f;
            HitA("NemExecutioner.Reap", 1.0f, 0.8f, 0.40f, true);
            HitA("NemExecutioner.SummonGhouls", 0.5f, 0.4f, 0.25f);

            // Enforcer (mod): shotguns, rifles, hammer, shield, grenades, skateboard
            ModSurv("EnforcerBody", 1.4f, 0.32f, 0.06f, 0.080f, 1.0f).Step = new StepFx { Heavy = 0.32f, Light = 0.06f, Dur = 0.080f, Sway = 0.03f, SwayHz = 1.3f };
            // Each shotgun state gets both a Shotgun SkillFeel and a StateFx Enter.
            foreach (var m in new[] { "Enforcer.NeutralSpecial.RiotShotgun", "Enforcer.SuperShotgun", "Enforcer.NeutralSpecial.SuperShotgun2" })
            { Shotgun(m, 8); HitA(m, 0.8f, 0.75f, 0.16f); }
            // Rifle class, so each burst gets the rifle pulse and body haptic.
            Rifle("Enforcer.NeutralSpecial.FireBurstRifle", 8);          // burst: each burst its own jolt
            Auto("Enforcer.NeutralSpecial.FireMachineGun", AutoSlot, 12, 0.3f, 0.5f);
            // Auto at 15: held rumble 0.1125 / 0.2625, body kick 0.255 / 0.56.
            Auto("Enforcer.FireNeedler", AutoSlot, 15, 0.15f, 0.35f); // machine pistol: rattle
            Melee("Enforcer.NeutralSpecial.HammerSwing", 4, 8, 7, 15, 0.12f, 8);
            HitA("Enforcer.ShieldBash", 0.7f, 0.5f, 0.2f);
            HitA("Enforcer.ShoulderBash", 0.6f, 0.4f, 0.2f);
            HitA("Enforcer.ShoulderBashImpact", 1.0f, 0.75f, 0.35f, true);
            // All five grenade states use Thrown's defaults.
            foreach (var m in new[] { "Enforcer.TearGas", "Enforcer.AimTearGas", "Enforcer.AimDamageGas", "Enforcer.StunGrenade", "Enforcer.ShockGrenade" })
                Thrown(m);
            HitA("Enforcer.ProtectAndServe", 0.6f, 0.3f, 0.25f);
            HitA("Enforcer.EnergyShield", 0.5f, 0.5f, 0.22f);
            // skateboard: wheel grit
            var sk = St(Full("Enforcer.Skateboard")); sk.HoldHeavy = 0.12f; sk.HoldLight = 0.08f; sk.HoldModHz = 9f;

            // Nemesis Enforcer: hammer, minigun, heavy jumps
            ModSurv("NemesisEnforcerBody", 2.0f, 0.40f, 0.06f, 0.090f, 0.5f);
            // A slow, heavy swing: pulse 8 at 14 for 0.13 s from 5, hit 8.
            Melee("Nemforcer.NemHammerSwing", 4, 8, 8, 14, 0.13f, 8);
            HoldA("Nemforcer.HammerCharge", TFx.HeavyCharge(1, 1.4f), 0.45f, 0.2f, 1.4f).HoldModHz = 4f;
            foreach (var m in new[] { "Nemforcer.HammerUppercut", "Nemforcer.HammerSlam", "Nemforcer.HammerAirSlam", "Nemforcer.HeatCrash" })
                HitA(m, 1.0f, 0.8f, 0.4f, true);
            Thrown("Nemforcer.ThrowHammer", 7);
            HitA("Nemforcer.MinigunToggle", 0.5f, 0.6f, 0.2f);
            // The spin-up ramps a TFx.RampVib(0, 6, 7, 11, 0.3f) with ramp 0.3 and HoldModHz 12.
            // Firing and spin-down are configured as separate states.
            HoldA("Nemforcer.NemMinigunSpinUp", TFx.RampVib(0, 6, 7, 11, 0.3f), 0.15f, 0.3f, 0.3f).HoldModHz = 12f;
            Auto("Nemforcer.NemMinigunFire", AutoSlot, 13, 0.4f, 0.55f);
            // A faint Vib(0, 3, 8) and light rumble while the minigun spins down.
            HoldA("Nemforcer.NemMinigunSpinDown", TFx.Vib(0, 3, 8), 0.05f, 0.15f, 0f);
            HitA("Nemforcer.SuperDededeJump", 0.8f, 0.6f, 0.30f);
        }

        /// <summary>
        /// Adds the step finish for the mod bodies after ModSurvivors built their Step. StepFeel
        /// skips any body not registered.
        /// </summary>
        private static void ModStepFeel()
        {
            StepFeel("SniperClassicBody", 1.05f);
            StepFeel("MinerBody", 0.85f, clank: true); // digger weight
            StepFeel("HANDOverclockedBody", 0.65f, clank: true); // hammer crunch
            StepFeel("RMORBody", 0.68f, clank: true); // cannon tread
            StepFeel("ArsonistBody", 0.95f, clank: true);
            StepFeel("Executioner2Body", 0.92f);
            StepFeel("NemCommandoBody", 1.00f, soft: true);
            StepFeel("NemMercBody", 1.35f, soft: true);
            StepFeel("ChirrBody", 1.30f, soft: true);            // barefoot claw feet
            // Clank with pitch 0.72, the same finish as the base Enforcer2Body.
            StepFeel("EnforcerBody", 0.72f, clank: true);        // riot shoes ring
            StepFeel("NemesisEnforcerBody", 0.66f, clank: true); // bigger riot plates
            // wet without soft.
            StepFeel("NemExecutionerBody", 0.88f, wet: true);    // reaper's wet soles
        }

        /// <summary>
        /// Get-or-create for Skills. The returned SkillFeel is shared, so the chained Ready, Pulse
        /// and Kick calls all land on one entry.
        /// </summary>
        private static SkillFeel Sk(string state)
        {
            // The same rule as Full, written inline. If one changes without the other, the States
            // and Skills keys for the same mod state will differ.
            var key = state.StartsWith("EntityStates.") || state.Contains(".SkillStates.") || state.StartsWith("BetterArsonist.") ? state : "EntityStates." + state;
            if (!Skills.TryGetValue(key, out var f)) Skills[key] = f = new SkillFeel();
            return f;
        }
        /// <summary>
        /// Sets HasReady along with the trigger. An entry made only through Sk, Pulse or Kick does
        /// not get it from here.
        /// </summary>
        private static SkillFeel Ready(string state, TFx ready) { var f = Sk(state); f.Ready = ready; f.HasReady = true; return f; }
        /// <summary>
        /// start defaults to -1. The class helpers pass 3 to 7, and Melee passes travelEnd + 1.
        /// Returns the entry so calls can chain.
        /// </summary>
        private static SkillFeel Pulse(this SkillFeel f, int amp, int freq, float dur, int start = -1)
        { f.PulseAmp = amp; f.PulseFreq = freq; f.PulseDur = dur; f.PulseStart = start; return f; }
        /// <summary>
        /// body defaults to a default HFx, so Kick(f, 0) zeroes both the kick and the body haptic.
        /// </summary>
        private static SkillFeel Kick(this SkillFeel f, int kick, HFx body = default)
        { f.ShotKick = kick; f.ShotHaptic = body; return f; }
        // a skill that throws/fires: ready pulse on the fire beat + kick
        private static void Thrown(string state, int kick = 5)
            => Kick(Pulse(Ready(state, TFx.Grenade), 4, 40, 0.07f, 6), kick, new HFx(0.12f, 0.30f, 0.05f));
        /// <summary>
        /// Fireball and the helpers below share one shape: a class-specific ready trigger, a pulse
        /// from a fixed start, then a kick and a body haptic.
        /// </summary>
        private static void Fireball(string state, int kick = 6)
            => Kick(Pulse(Ready(state, TFx.Fireball), 4, 35, 0.06f, 7), kick, new HFx(0.2f, 0.35f, 0.06f));
        /// <summary>
        /// Pistol: pulse 5 at 30 for 0.05 s from 3, and a body haptic with light 0.45 over heavy
        /// 0.08.
        /// </summary>
        private static void Pistol(string state, int kick = 8)
            => Kick(Pulse(Ready(state, TFx.Pistol), 5, 30, 0.05f, 3), kick, new HFx(0.08f, 0.45f, 0.05f));
        /// <summary>
        /// Rifle: pulse 6 at 22 for 0.06 s from 5, body 0.30 / 0.55 over 0.07 s.
        /// </summary>
        private static void Rifle(string state, int kick = 8)
            => Kick(Pulse(Ready(state, TFx.Rifle), 6, 22, 0.06f, 5), kick, new HFx(0.30f, 0.55f, 0.07f));
        /// <summary>
        /// Shotgun: a TFx.Gun(2, 4, 8) ready, pulse 7 at 18 for 0.09 s from 4, and the heaviest
        /// body haptic of these helpers, 0.7 / 0.6 over 0.12 s.
        /// </summary>
        private static void Shotgun(string state, int kick = 8)
            => Kick(Pulse(Ready(state, TFx.Gun(2, 4, 8)), 7, 18, 0.09f, 4), kick, new HFx(0.7f, 0.6f, 0.12f));
        /// <summary>
        /// travelEnd is used twice: as the second TFx.Gun argument and, plus one, as the pulse
        /// start. str is the third TFx.Gun argument.
        /// </summary>
        private static void Melee(string state, int travelEnd, int str, int amp, int hz, float dur, int hit)
            => MeleeHitSet(Pulse(Ready(state, TFx.Gun(1, travelEnd, str)), amp, hz, dur, travelEnd + 1), hit);
        private static SkillFeel MeleeHitSet(this SkillFeel f, int hit) { f.MeleeHit = hit; return f; }
        /// <summary>
        /// Continuous fire: a Hold whose trigger is Vib(0, 8, hz) on the given slot, plus a
        /// kick-free body haptic on the Skills entry.
        /// </summary>
        private static void Auto(string state, SkillSlot slot, int hz, float bodyHeavy, float bodyLight)
        {
            // Hold always adds the "EntityStates." prefix instead of going through Full, so Auto
            // takes short names only. Held rumble is 75% of the given body values, with ramp 0.15.
            Hold(state, slot, TFx.Vib(0, 8, hz), bodyHeavy * 0.75f, bodyLight * 0.75f, 0.15f);
            // The body haptic is boosted, then capped at 1. A heavy of 0.4 becomes 0.68; any heavy
            // above about 0.59 or light above 0.625 hits the cap.
            Kick(Sk(state), 0, new HFx(Math.Min(1f, bodyHeavy * 1.7f), Math.Min(1f, bodyLight * 1.6f), 0.06f));
        }

        // Final pass over the base roster: weapon classes, charges, booms and step weights.
        private static void Tuning()
        {
            // railgunner: a quiet secondary, a light scope, every shot a boom
            var rg = Survivors["RailgunnerBody"];
            // Replaces the TFx.Res(1, 3) ready and the pulse amplitude 5 that Railgunner() gave
            // this slot through Slot.
            rg[SkillSlot.Secondary].Ready = TFx.Gun(1, 2, 6);
            rg[SkillSlot.Secondary].PulseAmp = 0;
            foreach (var sc in new[] { "ActiveScopeHeavy", "ActiveScopeLight" })
            {
                var f = St("EntityStates.Railgunner.Scope." + sc);
                // The final scope triggers: Res(0, 1) on the secondary and Gun(2, 3, 8) on the
                // primary. The rumble from Railgunner's Hold stays.
                f.Slot = SkillSlot.Secondary; f.Hold = TFx.Res(0, 1);
                f.Slot2 = SkillSlot.Primary; f.Hold2 = TFx.Gun(2, 3, 8);
            }
            foreach (var w in new[] { "WindUpScopeHeavy", "WindUpScopeLight" })
                Hit("Railgunner.Scope." + w, 0.15f, 1f, 0.035f);
            // A tuple array of state name, tail factor and kick duration for the four shots.
            foreach (var (st, tail, kickDur) in new[] { ("FireSnipeHeavy", 1f, 0.13f), ("FireSnipeLight", 0.7f, 0.1f),
                                                      ("FireSnipeCryo", 1f, 0.15f), ("FireSnipeSuper", 1.3f, 0.2f) })
            {
                var f = St("EntityStates.Railgunner.Weapon." + st);
                // Replaces Sniper's 0.07 s Enter with a 0.05 s one at full strength.
                f.Enter = new HFx(1f, 1f, 0.05f);
                // Unlike Sniper, the tail factor is used directly as the heavy value, so
                // FireSnipeSuper's tail heavy is 1.3.
                f.Tail = new HFx(tail, 0.25f, 0.42f);
                // Kick frequency drops from Sniper's 12 to 7; the amplitude stays 8.
                f.KickSlot = SkillSlot.Primary; f.KickAmp = 8; f.KickFreq = 7; f.KickDur = kickDur;
                f.Boom = true;
            }

            // guns by class
            Rifle("Railgunner.Weapon.FirePistol", 7);
            // The weapon-class helpers write only Skills entries; the Enter values from the
            // survivor sections are untouched.
            Pistol("Commando.CommandoWeapon.FirePistol2", 7);
            Pistol("DroneTech.Weapon.FireNanoPistol", 8);
            Pistol("Captain.Weapon.FireTazer", 6);
            Rifle("Bandit2.Weapon.Bandit2FireRifle", 8);
            Shotgun("Bandit2.Weapon.FireShotgun2", 8);
            Shotgun("Captain.Weapon.ChargeCaptainShotgun", 8);
            Rifle("Treebot.Weapon.FireSyringe", 7);
            // Rex's primary slot in the profile also gets kick 7 and a body haptic, alongside the
            // syringe's Skills entry.
            Survivors["TreebotBody"][SkillSlot.Primary].ShotKick = 7;
            Survivors["TreebotBody"][SkillSlot.Primary].ShotHaptic = new HFx(0.15f, 0.45f, 0.05f);

            // thrown and launched
            Thrown("Commando.CommandoWeapon.ThrowGrenade", 6);
            Thrown("Engi.EngiWeapon.FireMines", 4);
            Thrown("Engi.EngiWeapon.FireSpiderMine", 4);
            Thrown("Huntress.HuntressWeapon.ThrowGlaive", 5);
            Thrown("Toolbot.AimStunDrone", 6);
            Thrown("Railgunner.Weapon.FireMineConcussive", 4);
            Thrown("Railgunner.Weapon.FireMineBlinding", 4);
            Thrown("Merc.Weapon.ThrowEvisProjectile", 5);
            Thrown("Acolyte.ThrowJavelin", 5);
            Thrown("Chef.Dice", 5);
            Thrown("DroneTech.Weapon.NanoBomb", 5);
            Thrown("DroneTech.Weapon.ThrowDroneBall", 4);
            Thrown("Toolbot.FireGrenadeLauncher", 6);
            // Replaces the Res(2, 4) hold set in MulT with TFx.Grenade. The Thrown call above
            // configured only the Skills side.
            Hold("Toolbot.AimStunDrone", SkillSlot.Secondary, TFx.Grenade);

            // engineer grenades
            Kick(Pulse(Ready("Engi.EngiWeapon.ChargeGrenades", TFx.Gun(2, 4, 7)), 5, 30, 0.06f, 5), 6, new HFx(0.2f, 0.35f, 0.06f));
            // Replaces Engineer's RampRes hold with TFx.Charge(3, 1.5f, 24) and rumble 0.05 /
            // 0.25, and adds HoldModHz 6.
            Hold("Engi.EngiWeapon.ChargeGrenades", SkillSlot.Primary, TFx.Charge(3, 1.5f, 24), 0.05f, 0.25f, 1.5f).HoldModHz = 6f;
            // The firing state also drives the primary, with TFx.Gun(2, 3, 1) and no rumble.
            Hold("Engi.EngiWeapon.FireGrenades", SkillSlot.Primary, TFx.Gun(2, 3, 1));
            Kick(Sk("Engi.EngiWeapon.FireGrenades"), 6, new HFx(0.2f, 0.4f, 0.06f));

            // MULT
            Hold("Toolbot.FireNailgun", SkillSlot.Primary, TFx.RampVib(0, 8, 9, 13, 0.2f), 0.55f, 0.75f, 0.2f);
            // Kick amplitude 0 but a strong 0.65 / 0.9 body haptic on the nailgun's Skills entry.
            Kick(Sk("Toolbot.FireNailgun"), 0, new HFx(0.65f, 0.9f, 0.055f));
            Hold("Toolbot.FireBuzzsaw", SkillSlot.Primary, TFx.Vib(0, 8, 24), 0.55f, 0.75f).HoldModHz = 11f;
            Hold("Toolbot.ChargeSpear", SkillSlot.Primary, TFx.HeavyCharge(1, 1f), 0.1f, 0.25f, 1f).HoldModHz = 5f;
            // Boom on the spear shot, plus a Rifle-class Skills entry below.
            St("EntityStates.Toolbot.FireSpear").Boom = true;
            Rifle("Toolbot.FireSpear", 8);

            // melee swings
            Melee("Merc.Weapon.GroundLight2", 2, 5, 4, 40, 0.06f, 7);
            // The Melee class for the base melee primaries. For example, Loader's combo fist gets
            // TFx.Gun(1, 3, 7), pulse 6 at 25 from 4, and hit 8.
            Melee("Loader.SwingComboFist", 3, 7, 6, 25, 0.08f, 8);
            Melee("FalseSon.ClubSwing", 4, 8, 7, 16, 0.12f, 8);
            Melee("Drifter.BluntForceHit1", 4, 8, 6, 18, 0.11f, 8);
            Melee("Seeker.SpiritPunch", 2, 5, 4, 45, 0.06f, 6);
            Melee("Acolyte.BladeSling", 2, 6, 5, 35, 0.07f, 6);
            Melee("Croco.Bite", 3, 7, 6, 22, 0.09f, 8);
            // The same chain Melee builds, written out because the ready trigger is a zone table
            // rather than TFx.Gun. The pulse starts at 5 and the hit is 7.
            MeleeHitSet(Pulse(Ready("Croco.Slash", TFx.Zones(new[] { 0, 0, 0, 0, 8, 0, 0, 5, 7, 8 })), 4, 45, 0.07f, 5), 7);

            // heavy charges
            Hold("Captain.Weapon.ChargeCaptainShotgun", SkillSlot.Primary, TFx.HeavyCharge(2, 1.2f), 0.05f, 0.2f, 1.2f).HoldModHz = 5f;
            Hold("Merc.FocusedAssaultPrep", SkillSlot.Utility, TFx.HeavyCharge(1, 1f), 0.1f, 0.25f, 1f).HoldModHz = 6f;
            // The last write to Loader's fist charge, replacing the one in Loader().
            Hold("Loader.ChargeFist", SkillSlot.Utility, TFx.HeavyCharge(0, 2f), 0.45f, 0.15f, 2f).HoldModHz = 4f;

            // false son: the club charge is on ClubSwing3; the charged swing is the release
            var club = Hold("FalseSon.ClubSwing3", SkillSlot.Primary, TFx.HeavyCharge(1, 1f), 0.6f, 0.35f, 1f);
            // The charge sits on ClubSwing3 and presses both triggers with the same heavy charge,
            // with HoldModHz 4.
            club.Slot2 = SkillSlot.Secondary; club.Hold2 = TFx.HeavyCharge(1, 1f); club.HoldModHz = 4f;
            var swing = St("EntityStates.FalseSon.ChargedClubSwing");
            // Clears the hold FalseSon() put on the charged swing: no slot, TFx.None and zero
            // rumble. HoldRamp 1.2 and SuppressSlotPulse from that earlier Hold are left as they
            // were.
            swing.Slot = SkillSlot.None; swing.Hold = TFx.None; swing.HoldHeavy = 0f; swing.HoldLight = 0f;
            // The release gets a full Enter, a Boom, and a primary kick on the next line.
            swing.Enter = new HFx(1f, 0.75f, 0.32f); swing.Boom = true;
            swing.KickSlot = SkillSlot.Primary; swing.KickAmp = 8; swing.KickFreq = 12; swing.KickDur = 0.2f;
            // Replaces FalseSon()'s OverheadClubSwing Enter of 0.6 / 0.4 / 0.15 with a lighter
            // one.
            St("EntityStates.FalseSon.OverheadClubSwing").Enter = new HFx(0.35f, 0.3f, 0.12f);
            Hold("FalseSon.PreClubGroundSlam", SkillSlot.Primary, TFx.HeavyCharge(1, 0.6f), 0.35f, 0.2f, 0.6f).HoldModHz = 5f;
            // Three lunar spike states share one gun-class chain with kick 7.
            foreach (var sp in new[] { "FalseSon.LunarSpikes", "FalseSon.LunarStake", "FalseSon.LunarSpikesShotgun" })
                Kick(Pulse(Ready(sp, TFx.Gun(2, 5, 6)), 6, 28, 0.08f, 5), 7, new HFx(0.35f, 0.5f, 0.09f));
            Hit("FalseSon.LunarSpikes", 0.3f, 0.45f, 0.1f);
            Hit("FalseSon.LunarSpikesShotgun", 0.5f, 0.55f, 0.14f);
            Hold("FalseSon.LaserFatherCharged", SkillSlot.Special, TFx.Charge(0, 1f, 28), 0.5f, 0.45f, 1f).HoldModHz = 7f;
            // Replaces Drifter()'s RampRes charge; rumble 0.3 / 0.2 and HoldModHz 4.
            Hold("Drifter.ChargeTornadoSlam", SkillSlot.Utility, TFx.HeavyCharge(1, 1.2f), 0.3f, 0.2f, 1.2f).HoldModHz = 4f;

            // charge states pulse the body
            foreach (var ch in new[] { "Mage.Weapon.ChargeNovabomb", "Mage.Weapon.ChargeIcebomb", "VoidSurvivor.Weapon.ChargeMegaBlaster",
                                       "Railgunner.Weapon.ChargeSnipeSuper", "Railgunner.Weapon.ChargeSnipeCryo", "Seeker.BaseChargePalmBlast",
                                       "GlobalSkills.LunarNeedle.ChargeLunarSecondary", "Treebot.Weapon.ChargeSonicBoom", "Loader.ChargeZapFist" })
                St("EntityStates." + ch).HoldModHz = 6f;
            // The third and last write to the bow aim hold: rumble and ramp become 0.05 / 0.18 / 1
            // and HoldModHz 5 is added. Slot2 stays None from Bow.
            Hold("Huntress.AimArrowSnipe", SkillSlot.Primary, TFx.BowFx(2, 7, 8, 8), 0.05f, 0.18f, 1f).HoldModHz = 5f;
            St("EntityStates.Loader.SwingChargedFist").Boom = true;
            St("EntityStates.Loader.GroundSlam").Boom = true;
            St("EntityStates.FalseSon.ClubGroundSlam").Boom = true;

            // rex underground: a quaking hum, a boom on the way out
            foreach (var bs in new[] { "Treebot.ProliferationTeleport", "Treebot.BurrowIn", "Treebot.Burrowed", "Treebot.BurrowDash" })
            {
                var b = St("EntityStates." + bs);
                // Every burrow state gets the same quaking hold with ramp 0.25 and HoldModHz 13.
                // This replaces the Burrowed rumble from Rex().
                b.HoldHeavy = 0.3f; b.HoldLight = 0.22f; b.HoldModHz = 13f; b.HoldRamp = 0.25f; b.Quake = true;
                // Each of these states also gets an Exit haptic and ExitBoom.
                b.Exit = new HFx(1f, 0.6f, 0.3f); b.ExitBoom = true;
            }
            // ProliferationTeleport gets both the burrow hold above and this Enter, plus Boom.
            Hit("Treebot.ProliferationTeleport", 0.9f, 0.35f, 0.22f);
            St("EntityStates.Treebot.ProliferationTeleport").Boom = true;
            var tp = St("EntityStates.Treebot.EnterProliferationTeleport");
            // A body-only rising rumble while entering the teleport.
            tp.HoldHeavy = 0.15f; tp.HoldLight = 0.25f; tp.HoldRamp = 0.5f; tp.HoldModHz = 9f;
            Hit("Treebot.Proliferation", 0.35f, 0.4f, 0.12f);
            Hit("Treebot.BurrowIn", 0.6f, 0.2f, 0.25f);
            // Replaces Rex()'s BurrowOut Enter of 0.7 / 0.4 / 0.25.
            Hit("Treebot.BurrowOut", 0.9f, 0.5f, 0.3f);

            // acolyte catches
            foreach (var ct in new[] { "EntityStates.Acolyte.BladeCatch", "EntityStates.Acolyte.JavelinCatch",
                                       "EntityStates.Acolyte.BackpackWeapon.BackBladeCatch", "EntityStates.Acolyte.BackpackWeapon.BackJavelinCatch" })
            {
                var c = St(ct);
                // Catches are light on the body, 0.2 / 0.6 over 0.06 s, with an AutoSlot kick.
                c.Enter = new HFx(0.2f, 0.6f, 0.06f);
                c.KickSlot = AutoSlot; c.KickAmp = 6; c.KickFreq = 18; c.KickDur = 0.07f;
            }
            // Hold rumble for these mod states is created here, before ModSurvivors gives them an
            // Enter; both sets of fields remain.
            foreach (var oc in new[] { "EntityStates.HAND_Overclocked.Utility.BeginOverclock", "EntityStates.HAND_Overclocked.Utility.BeginFocus" })
            {
                var o = St(oc);
                o.HoldHeavy = 0.05f; o.HoldLight = 0.14f; o.HoldModHz = 9f; o.HoldRamp = 0.3f;
            }
            Hold("DroneTech.Weapon.Paint.Paint", SkillSlot.Primary, TFx.Vib(1, 4, 30), 0.06f, 0.14f).HoldModHz = 8f;
            var cmd = St("EntityStates.DroneTech.Command");
            // A body-only hold on the command state, with no trigger.
            cmd.HoldHeavy = 0.05f; cmd.HoldLight = 0.12f; cmd.HoldModHz = 8f;

            // drifter
            Hold("Drifter.BluntForceTornado", SkillSlot.Primary, TFx.Vib(0, 7, 20), 0.35f, 0.3f).HoldModHz = 9f;
            // A held vibration on the utility during the slam, in addition to the Enter from
            // Drifter().
            Hold("Drifter.TornadoSlam", SkillSlot.Utility, TFx.Vib(0, 7, 18), 0.45f, 0.3f).HoldModHz = 7f;
            Hit("Drifter.CubeSlam", 1f, 0.7f, 0.32f);
            // Boom on the cube slam, whose Enter the line above replaced.
            St("EntityStates.Drifter.CubeSlam").Boom = true;
            Hit("Drifter.JunkCube", 0.6f, 0.5f, 0.2f);
            // Replaces the TFx.Res(3, 4) primary Ready that WeaponFeel gave Drifter.
            Survivors["DrifterBody"][SkillSlot.Primary].Ready = TFx.Gun(2, 5, 8);

            // chef: rolling steps, the sear builds then sizzles, the ice box lands late
            Steps("ChefBody", 0, 0, 0, 0.12f, 0f, 0f, true);
            // Thrown above already wrote a TFx.Grenade Ready, pulse and kick to this entry; this
            // chain replaces all three.
            Kick(Pulse(Ready("Chef.Dice", TFx.Gun(1, 3, 4)), 5, 30, 0.09f, 3), 5, new HFx(0.18f, 0.45f, 0.07f));
            // The Sear hold becomes a heavy charge with rumble 0.12 / 0.22 and ramp 1.
            var sear = Hold("Chef.Sear", SkillSlot.Secondary, TFx.HeavyCharge(1, 1f), 0.12f, 0.22f, 1f);
            sear.HoldModHz = 6f;
            // Late adds a second trigger and rumble set, Vib(1, 7, 38) with 0.32 / 0.4, alongside
            // the hold.
            sear.Late = TFx.Vib(1, 7, 38); sear.LateHeavy = 0.32f; sear.LateLight = 0.4f;
            sear.LateEnter = new HFx(0.55f, 0.5f, 0.14f);
            // Creates the Sear Skills entry if needed and zeroes its pulse; Ready is not set.
            Pulse(Sk("Chef.Sear"), 0, 0, 0f);
            var ice = Hold("Chef.IceBox", SkillSlot.Secondary, TFx.Vib(1, 3, 22), 0.1f, 0.25f, 0.4f);
            ice.HoldModHz = 7f;
            // The IceBox's Late set names the field "duration" with an offset of -0.1. Sear and
            // IceBox are the only states that carry Late values.
            ice.LateField = "duration"; ice.LateOffset = -0.1f;
            ice.Late = TFx.Res(1, 3);
            ice.LateEnter = new HFx(0.45f, 0.5f, 0.12f);
            ice.Enter = new HFx(0.15f, 0.3f, 0.08f);
            // Kick 6 and a body haptic on a Skills entry with no pulse.
            Kick(Pulse(Sk("Chef.IceBox"), 0, 0, 0f), 6, new HFx(0.4f, 0.45f, 0.08f));
            St("EntityStates.Chef.YesChef").Boom = true;
            // Replaces Captain()'s airstrike-alt Enter.
            Hit("Captain.Weapon.CallAirstrikeAlt", 1f, 0.9f, 0.5f);

            // enforcer
            Survivors["Enforcer2Body"][SkillSlot.Primary].Ready = TFx.Gun(2, 4, 8);
            // Both riot shotgun states get the Shotgun class on top of the Enter from Enforcer().
            foreach (var sg in new[] { "Enforcer.FireRiotShotgun", "Enforcer.FireRiotShotgunShielded" })
                Shotgun(sg, 8);
            // Three grenade states get Thrown with kick 6.
            foreach (var gr in new[] { "Enforcer.FireClusterGrenade", "Enforcer.FireClusterGrenadeShield", "Enforcer.FireTearGasGrenade" })
                Thrown(gr, 6);
            // Replaces the RampRes dash charge from Enforcer() and adds HoldModHz 5.
            Hold("Enforcer.BaseShieldDashPrepCharge", SkillSlot.Secondary, TFx.HeavyCharge(1, 1.2f), 0.15f, 0.15f, 1.2f).HoldModHz = 5f;
            // This slam and the two states below become Booms; their Enter values come from
            // Enforcer().
            St("EntityStates.Enforcer.ShieldSlamImpact").Boom = true;
            St("EntityStates.Enforcer.CrowdControlSlamGround").Boom = true;
            St("EntityStates.Enforcer.KineticChargeExplode").Boom = true;

            // lighter steps for the light bodies
            foreach (var body in new[] { "HuntressBody", "RailgunnerBody", "MageBody", "MercBody", "SeekerBody",
                                         "AcolyteBody", "DroneTechBody", "CommandoBody", "Bandit2Body", "VoidSurvivorBody" })
                if (Survivors.TryGetValue(body, out var lp))
                { lp.Step.Heavy *= 0.45f; lp.Step.Light *= 0.6f; lp.Step.Dur *= 0.7f; lp.Step.IsLight = true; }
            // rex: clicking steps
            if (Survivors.TryGetValue("TreebotBody", out var rex))
            { rex.Step.Clicks = true; rex.Step.Heavy = 0.08f; rex.Step.Light = 0.12f; rex.Step.Dur = 0.025f; }
        }
    }
}
