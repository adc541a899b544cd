/*
 * Reads the lightbar colour and the player-LED pattern back out of the last report through
 * Host.Describe. The tests check how both follow the game: the colour before a run and at stage
 * start, health bands, shield and barrier, flashes for drops, pickups, death, revive and loss, and
 * sequences that take over the health bar. The Off modes are also checked to leave their fields
 * out of the description.
 */
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace Tests
{
    public class LightsTests
    {
        static void Run(params string[] lines) { foreach (var l in lines) Host.Exec(l); }

        /// <summary>
        /// The word after " light " in the description; the tests compare it with six hex digits.
        /// </summary>
        static string Light() => Regex.Match(Host.Describe(Pad.Last()), @" light (\w+)").Groups[1].Value;
        /// <summary>
        /// The LED pattern as printed, one digit per LED, such as 00111 for three lit.
        /// </summary>
        static string Leds() => Regex.Match(Host.Describe(Pad.Last()), @" leds (\d+)").Groups[1].Value;
        static (int r, int g, int b) Rgb()
        {
            // Parses the light as hex: FF6100 gives r 255, g 97, b 0.
            int v = System.Convert.ToInt32(Light(), 16);
            return (v >> 16, (v >> 8) & 0xFF, v & 0xFF);
        }

        /// <summary>
        /// Loads, connects over Bluetooth and spawns the survivor with frames in between, giving
        /// the later tests a running body to start from.
        /// </summary>
        static void Commando() { Host.Load(); Run("pad bt", "frames 3", "survivor CommandoBody", "frames 2"); }

        [Fact]
        public void LightbarFollowsTheStageTheBodyAndTheRun()
        {
            Host.Load();
            // nobody removes the body, so the first reading is the colour before a run.
            Run("nobody", "pad bt", "frames 3");
            Assert.Equal(("002699", "00000"), (Light(), Leds()));          // before a run
            Run("stage golemplains 1", "survivor CommandoBody", "state Body EntityStates.SurvivorPod.Descent", "frames 5");
            Assert.Equal("73FF99", Light());                               // the scene's colour at stage start
            // Once the pod's descent state is left, 250 frames later the light has changed from
            // the scene colour to the health colour.
            Run("state Body EntityStates.GenericCharacterMain", "frames 250");
            Assert.Equal(("00FF26", "11111"), (Light(), Leds()));         // then health

            Run("drop Tier3", "frames 5");
            Assert.Equal("E8543B", Light());                               // a drop flashes its tier colour
            // Each 60-frame gap lets the previous flash end, so every assert sees only the newest
            // event.
            Run("frames 60", "pickup 12", "frames 2");
            Assert.Equal("0D0014", Light());                               // a cursed pickup: the dark flash over its blink
            Run("frames 60", "die", "frames 2");
            Assert.Equal("11111", Leds());                                 // death: red flash, then the bar runs out
            Assert.Equal(255, Rgb().r);
            Run("frames 100");
            Assert.Equal("00000", Leds());
            Run("revive", "frames 2");
            Assert.Equal(("FFFFFF", "11111"), (Light(), Leds()));         // revive: white, then the bar fills
            Run("frames 12");
            Assert.Equal("00001", Leds());
            Run("frames 100", "lose", "frames 1");
            Assert.Equal(("E50005", "11111"), (Light(), Leds()));
        }

        [Fact]
        public void HealthColourBandsAndTheLedBar()
        {
            Commando();
            Run("health 45", "frames 30");
            Assert.Equal(("FF6100", "00111"), (Light(), Leds()));         // orange, three LEDs
            Run("health 25", "frames 30");
            var red = Rgb();
            // r above eight times g, with no blue, accepts a deep red without fixing one exact
            // shade.
            Assert.True(red.r > 8 * red.g && red.b == 0, Light());         // red
            Assert.Equal("00011", Leds());
            // Two frames are enough here, where the health colours were given 30.
            Run("health 100", "shield 50", "frames 2");
            var blue = Rgb();
            Assert.True(blue.b > blue.g && blue.g > blue.r, Light());      // shield blue
            Run("barrier 30", "frames 2");
            var yellow = Rgb();
            Assert.True(yellow.r > 200 && yellow.g > 150 && yellow.b < 20, Light());   // barrier yellow
        }

        [Fact]
        public void SequencesOverrideTheHealthBar()
        {
            Commando();
            // The win starts while the orange band is showing, so the assert shows the sequence
            // takes over from it.
            Run("health 45", "frames 30", "win", "frames 1");
            Assert.Equal(("FFCC1A", "11111"), (Light(), Leds()));         // not orange, not three LEDs
        }

        [Fact]
        public void OffModesLeaveTheReportsFlagsClear()
        {
            Commando();
            // The finally puts both modes back to Health even if an assert fails.
            try
            {
                Run("lightbar Off", "frames 1");
                Assert.DoesNotContain(" light ", Host.Describe(Pad.Last()));
                // With the lightbar off, the LEDs still show full health.
                Assert.Equal("11111", Leds());
                Run("leds Off", "frames 1");
                Assert.DoesNotContain(" leds ", Host.Describe(Pad.Last()));
            }
            finally { Run("lightbar Health", "leds Health"); }
        }
    }
}
