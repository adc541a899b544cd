/*
 * Loads the plug-in through Host and checks its type, its config sections, and that the game's
 * vibration call is skipped while loaded but runs again after unload. A second test loads twice
 * with the same body and counts the delegates on two of its events, so each is left with one
 * subscriber. Parallel test runs are turned off for the whole assembly because every test shares
 * the static Host.
 */
using System;
using System.Linq;
using System.Reflection;
using Example;
using RoR2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LoaderTests
    {
        [Fact]
        public void LoaderStartsPluginBindsConfigAndPatchesReachIt()
        {
            var plugin = Host.Load();
            Assert.Equal("DualSenseRain.Plugin", plugin.GetType().FullName);
            var sections = plugin.Config.Entries.Select(e => e.Section).ToHashSet();
            Assert.Superset(new[] { "Gyro", "Touchpad", "Haptics", "Lightbar" }.ToHashSet(), sections);

            // The game's vibration is skipped through the patch while the plug-in replaces it.
            RoR2.GamepadVibration.GamepadVibrationController.applied = 0;
            new RoR2.GamepadVibration.GamepadVibrationController().ApplyVibration();
            Assert.Equal(0, RoR2.GamepadVibration.GamepadVibrationController.applied);
            Host.Unload();
            new RoR2.GamepadVibration.GamepadVibrationController().ApplyVibration();
            Assert.Equal(1, RoR2.GamepadVibration.GamepadVibrationController.applied);
        }

        /// <summary>
        /// Reads the event's private backing field by reflection and counts its subscribers, giving
        /// 0 when the field holds no delegate.
        /// </summary>
        static int Hooks(object o, string e)
            => (o.GetType().GetField(e, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o) as Delegate)?.GetInvocationList().Length ?? 0;

        [Fact]
        public void APluginStartedAgainLeavesNoHookOfTheOldOneOnTheBody()
        {
            Host.Load();
            Host.Exec("survivor CommandoBody");
            Host.Frames(1);
            // The second Load replaces the first plug-in while the body stays, so a count of 2
            // would mean the old hooks were left.
            Host.Load();
            Host.Frames(1);
            Assert.Equal(1, Hooks(Host.Body.inventory, "onItemAddedClient"));
            Assert.Equal(1, Hooks(Host.Body.characterMotor, "onHitGroundAuthority"));
            Host.Unload();
        }
    }
}
