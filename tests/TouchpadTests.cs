/*
 * Drives the plugin through Host's text commands and checks what the game's input player and event
 * system see after touchpad gestures. The constructor loads a fresh host, selects the bt pad and
 * the Commando survivor and steps frames before any test touches the pad. Dispose undoes
 * everything a test may have changed: Touchpad settings, finger, pad click, menu, pause, held
 * buttons and output. This keeps one test's gestures and rebindings from leaking into the next.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using RoR2;
using Xunit;

namespace Tests
{
    public class TouchpadTests : IDisposable
    {
        /// <summary>
        /// Commands run strictly in order, and the order carries meaning: successive touch commands
        /// form one finger movement, and padclick on then off forms a press and a release.
        /// </summary>
        static void Run(params string[] lines) { foreach (var l in lines) Host.Exec(l); }
        static Rewired.Player Game => Host.User.inputPlayer;

        public TouchpadTests()
        {
            Host.Load();
            Run("pad bt", "frames 2", "survivor CommandoBody", "frames 1");
        }

        public void Dispose()
        {
            // Resets each entry from its own DefaultValue, so tests that rebind LeftZoneWidth,
            // ClickRight or SwipeRight leave the defaults for the tests that follow.
            foreach (var e in Host.Plugin.Config.Entries.Where(e => e.Section == "Touchpad")) e.BoxedValue = e.DefaultValue;
            Run("padclick off", "touch off", "menu off");
            PauseManager.isPaused = false;
            // held holds buttons the game itself reports as pressed; tests may add to it directly,
            // as the info-button test does with 19.
            Game.held.Clear();
            Host.Out = Console.Out;
            Host.Unload();
        }

        [Fact]
        public void GesturesPressTheGamesButtonsAndDriveTheMenu()
        {
            Run("touch 0.25 0.5", "padclick on");
            Assert.True(Game.GetButton(28));                     // a left-half click pings while held
            Run("padclick off");
            Assert.False(Game.GetButton(28));

            Run("swipe left");
            Assert.True(Game.GetButton("info"));                 // the scoreboard is held open
            Run("tap");
            Assert.False(Game.GetButton("info"));

            Run("swipe right");
            Assert.True(PauseManager.isPaused);
            var output = new StringWriter();
            Host.Out = output;
            // The menu test expects the downward swipe to leave Item3 selected, and the centre
            // click reports itself on Host.Out, which is why output is redirected first.
            Run("menu 3", "swipe down", "touch 0.5 0.5", "padclick on");
            Assert.Equal("Item3", Host.User.eventSystem.currentSelectedGameObject.name);
            Assert.Contains("click Item3", output.ToString());
        }

        [Fact]
        public void ClickZonesSplitAtTheLeftZoneWidth()
        {
            // With LeftZoneWidth raised to 0.35, a touch at x 0.4 lands in the right zone, so the
            // right click's rebinding fires and the left-half ping does not.
            Run("touchpad LeftZoneWidth 0.35", "touchpad ClickRight Jump", "touch 0.4 0.5", "padclick on");
            Assert.True(Game.GetButton(4) && !Game.GetButton(28));
        }

        [Fact]
        public void SwipesNeedTheSwipeDistanceAndVerticalOnesSixtyPercentOfIt()
        {
            // Distance is measured from the first touch: 0.3 to 0.45 moves 0.15 of the width and
            // fires nothing, while 0.3 to 0.55 moves 0.25 and fires the swipe.
            Run("touchpad SwipeRight Jump", "touch 0.3 0.5", "touch 0.45 0.5");
            Assert.False(Game.GetButton(4));
            Run("touch 0.55 0.5");
            Assert.True(Game.GetButton(4));
            Run("touch off", "touch 0.5 0.3", "touch 0.5 0.5");     // 0.2 of the height ≈ 0.11 of the width
            Assert.False(Game.GetButton(5));
            // After lifting the finger the vertical swipe starts fresh at 0.3; 0.25 of the height
            // succeeds where 0.2 did not.
            Run("touch 0.5 0.55");
            Assert.True(Game.GetButton(5));
        }

        [Fact]
        public void APressReadsDownInOneFrameOnly()
        {
            Run("touch 0.5 0.5", "touch 0.5 0.2");
            // Reading GetButtonDown twice in the same frame is true both times, so the down edge
            // belongs to the frame, not to the first read.
            Assert.True(Game.GetButtonDown(6) && Game.GetButtonDown(6));
            Run("frames 1");
            Assert.False(Game.GetButtonDown(6));
            Assert.True(Game.GetButton(6));                      // held for the swipe's short pulse
            // Eight more frames outlast the pulse, so the button releases without the finger being
            // lifted.
            Run("frames 8");
            Assert.False(Game.GetButton(6));
        }

        [Fact]
        public void APingClickHidesTheGamesOwnInfoButton()
        {
            Game.held.Add(19);                                    // the game reads the pad's click as info
            Run("touch 0.25 0.5", "padclick on");
            // All three reads are hidden: the raw button 19, the held info action and its down
            // edge.
            Assert.False(Game.GetButton(19) || Game.GetButton("info") || Game.GetButtonDown("info"));
            Run("padclick off");
            // Releasing the click gives the game's own 19 back, because it was never removed from
            // held.
            Assert.True(Game.GetButton(19));
        }
    }
}
