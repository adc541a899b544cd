using System.IO;
using System.Linq;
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
            Assert.Contains("[Gyro]", File.ReadAllText(plugin.Config.ConfigFilePath));

            // The game's vibration is skipped through the patch while the plug-in replaces it.
            RoR2.GamepadVibration.GamepadVibrationController.applied = 0;
            new RoR2.GamepadVibration.GamepadVibrationController().ApplyVibration();
            Assert.Equal(0, RoR2.GamepadVibration.GamepadVibrationController.applied);
            Host.Unload();
            new RoR2.GamepadVibration.GamepadVibrationController().ApplyVibration();
            Assert.Equal(1, RoR2.GamepadVibration.GamepadVibrationController.applied);
        }
    }
}
