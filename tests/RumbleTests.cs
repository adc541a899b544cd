using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace Tests
{
    public class RumbleTests
    {
        static void Run(params string[] lines) { foreach (var l in lines) Host.Exec(l); }

        // The motor bytes of the last report (Bluetooth: HD haptics do not run, the motors carry the rumble).
        static (int L, int R) Motors()
        {
            var m = Regex.Match(Host.Describe(Pad.Last()), @"motors L\s*(\d+) R\s*(\d+)");
            Assert.True(m.Success, Host.Describe(Pad.Last()));
            return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }

        static void Commando() { Host.Load(); Run("pad bt", "frames 3", "survivor CommandoBody", "frames 2"); }

        [Fact]
        public void GameEventsDriveTheMotorsAndTheGamesOwnVibrationStepsAside()
        {
            Commando();
            Run("hit left 10", "frames 1");
            var hit = Motors();
            Assert.True(hit.L > 100 && hit.R == 0, hit.ToString());     // a hit from the left: the left motor

            Run("frames 30", "kill", "frames 1");
            var kill = Motors();
            Assert.True(kill.L > 40 && kill.R > 40, kill.ToString());  // a kill pulses both
            Run("frames 10");
            Assert.Equal((0, 0), Motors());

            Run("health 10", "frames 1");
            Assert.True(Motors().L > 100);                              // low health beats
            Run("health 100", "frames 60");

            Run("gamerumble");
            var applied = RoR2.GamepadVibration.GamepadVibrationController.applied;
            Run("haptics off", "gamerumble", "hit right 10", "frames 1");
            Assert.Equal(applied + 1, RoR2.GamepadVibration.GamepadVibrationController.applied);
            Assert.Equal((0, 0), Motors());
            Run("haptics on");

            Run("nobody", "frames 1", "select", "frames 1");
            Assert.True(Motors().R > 0);                                // a menu move ticks
        }

        [Fact]
        public void DirectionalDamageTakesTheSideOfTheHitOnlyWhileOn()
        {
            Commando();
            try
            {
                Host.Option("Haptics", "DirectionalDamage", "false");
                Run("hit right 10", "frames 1");
                var off = Motors();
                Assert.True(off.L > off.R && off.R > 0, off.ToString());   // centred: heavy on the left, light on the right
            }
            finally { Host.Option("Haptics", "DirectionalDamage", "true"); }
        }

        [Fact]
        public void WithABodyEverythingPlaysInMenusOnlyTheInterface()
        {
            Commando();
            Run("click", "frames 1");
            var inRun = Motors();
            Assert.True(inRun.L > 0 && inRun.R > 0, inRun.ToString());   // a click presses
            Run("frames 10", "hit left 10", "nobody", "frames 1");
            Assert.Equal((0, 0), Motors());                 // the hit is not felt in the menu
            Run("frames 10", "click", "frames 1");
            Assert.Equal(inRun, Motors());                  // the same click with a body and without
        }

        // The first step after loading, on that ground.
        static (int, int) Step(params string[] ground)
        {
            Commando();
            Run("ground " + string.Join(" ", ground), "step", "frames 1");
            return Motors();
        }

        [Fact]
        public void FootstepsFeelTheGroundAsTheMaterialRefinesIt()
        {
            var stone = Step("sdStone");
            var snow = Step("sdStone", "snowrock");     // the game says stone, the material shows snow
            Assert.NotEqual(stone, snow);
            Assert.NotEqual((0, 0), stone);
            Assert.Equal(Step("sdWater"), Step("sdWater", "snowrock"));   // the game's water stays water
        }
    }
}
