/*
 * Tracks the open scoreboard and defines the per-survivor profile: four slot settings for
 * triggers, kicks and haptics, step feel, hit scale and aim-assist strength, read by the plugin
 * whenever the body changes.
 */
using HarmonyLib;
using Rewired;
using RoR2;
using RoR2.UI;

namespace DualSenseRain
{
    [HarmonyPatch]
    internal static class TouchPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ScoreboardController), "OnEnable")]
        private static void SbOn(ScoreboardController __instance) { Plugin.openScoreboard = __instance; }
        /// <summary>
        /// Clears only when the closing scoreboard is the recorded one, so a newer scoreboard stays
        /// recorded.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ScoreboardController), "OnDisable")]
        private static void SbOff(ScoreboardController __instance) { if (Plugin.openScoreboard == __instance) Plugin.openScoreboard = null; }
    }

    internal sealed class SlotFx
    {
        public int ShotKick;
        public HFx ShotHaptic;
        public HFx Fire = new HFx(0.1f, 0.3f, 0.06f);
        public int PulseAmp = 5;
        public int PulseFreq = 40;
        /// <summary>
        /// Negative means start at 0; Kick clamps it.
        /// </summary>
        public int PulseStart = -1;
        public float PulseDur = 0.06f;
        public TFx Ready = TFx.Res(2, 2);
        /// <summary>
        /// Resistance used while the skill has no stock, applied without the strength scale.
        /// </summary>
        public int Cooldown = 6;
    }

    internal sealed class StepFx
    {
        public float Rolling;
        public float Sway;
        public bool NoSteps;
        public bool Clicks;
        public bool IsLight;
        public bool Clank;
        public bool Soft;
        public bool Wet;
        public float RunHum;
        public int RollKind;
        public float Heavy = 0.12f;
        public float Light = 0.03f;
        public float Dur = 0.045f;
        public float SwayHz = 1.8f;
        public float Pitch = 1f;
    }

    internal sealed class SurvivorProfile
    {
        public string Name;
        public int MeleeSwing;
        public int MeleeHit;
        /// <summary>
        /// Indexes by the slot's integer value, so only values 0 to 3 are valid; any other throws
        /// IndexOutOfRangeException.
        /// </summary>
        public SlotFx this[SkillSlot s] { get { return Slots[(int)s]; } }
        public readonly SlotFx[] Slots =
        {
            new SlotFx(), new SlotFx(), new SlotFx(), new SlotFx(),
        };
        public StepFx Step = new StepFx();
        public float HitScale = 1f;
        public float AimAssist = 1f;
    }
}
