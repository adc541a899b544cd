/*
 * Each test starts from a fresh load with a Bluetooth pad, a survivor and a second of stillness.
 * It then turns the pad with turn commands and reads the summed look, checking sensitivity,
 * activation modes, inversion, axis choice and aim assist toward an enemy. Dispose resets every
 * Gyro config entry and the inputs the tests set before unloading, so no setting carries into the
 * next test. The shared static Host needs tests to run one at a time, which the assembly attribute
 * in the loader tests ensures.
 */
using System;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class GyroTests : IDisposable
    {
        static void Run(params string[] lines) { foreach (var l in lines) Host.Exec(l); }
        /// <summary>
        /// Runs the move, then returns Host.LookSum, which the asserts read as the camera's turn in
        /// degrees: 30°/s for 1 s at sensitivity 2 gives -60.
        /// </summary>
        static Vector2 Look(string move) { Host.Exec(move); return Host.LookSum; }
        /// <summary>
        /// A short yaw-only turn whose result callers compare only with 0 or -10, so it tells
        /// whether the gyro is on, not by how much.
        /// </summary>
        static float Yaw() => Look("turn 0 30 0 0.2").x;

        // A calibrated pad (held still for a second) and a survivor outside any aiming state.
        public GyroTests()
        {
            // Clearing first means the calibration message found in the log comes from this test's
            // own load.
            Host.Log.Clear();
            Host.Load();
            // Holding the pad still for a second is what precedes the calibration message the
            // first test looks for.
            Run("pad bt", "frames 2", "survivor CommandoBody", "still 1");
        }

        public void Dispose()
        {
            // Each Gyro entry goes back to its default, so a mode or inversion set by one test
            // does not leak into the next.
            foreach (var e in Host.Plugin.Config.Entries.Where(e => e.Section == "Gyro")) e.BoxedValue = e.DefaultValue;
            Run("l2 0", "touch off", "tilt 0 1 0", "enemy none", "inputsource gamepad");
            Host.Unload();
        }

        [Fact]
        public void TurningThePadTurnsTheCameraByTheSensitivity()
        {
            Assert.Contains("Гироскоп откалиброван.", Host.Log);
            Run("gyro Mode Always", "gyro Sensitivity 2", "gyro Deadzone 0", "gyro Smoothing 0");
            var look = Look("turn 10 30 0 1");
            Assert.Equal(-60f, look.x, 0.2f);       // 30°/s of yaw (to the left) for 1 s, × 2
            Assert.Equal(20f, look.y, 0.2f);        // 10°/s of pitch (up)
        }

        [Fact]
        public void ActivationModesGateTheRotation()
        {
            Assert.Equal(0f, Yaw());                                    // Auto, not aiming
            // Entering the heavy scope state is what Auto counts as aiming.
            Run("state Weapon EntityStates.Railgunner.Scope.ActiveScopeHeavy");
            Assert.True(Yaw() < -10f);                                  // Auto while aiming
            Run("gyro Mode Off");
            Assert.Equal(0f, Yaw());
            Run("gyro Mode WhileL2");
            Assert.Equal(0f, Yaw());
            // An L2 value of 200 is enough to open WhileL2.
            Run("l2 200");
            Assert.True(Yaw() < -10f);
            Run("gyro Mode WhileTouchingTouchpad");
            Assert.Equal(0f, Yaw());
            Run("touch 0.5 0.5");
            Assert.True(Yaw() < -10f);
            // In toggle mode one press and release turns the gyro on and the next turns it off, as
            // the two asserts that follow show.
            Run("touch off", "gyro Mode ToggleTouchpadClick", "padclick on", "padclick off");
            Assert.True(Yaw() < -10f);
            Run("padclick on", "padclick off");
            Assert.Equal(0f, Yaw());

            // Always, but not while the game is on mouse and keyboard, nor while sprinting if so set.
            Run("gyro Mode Always", "inputsource keyboard");
            Assert.Equal(0f, Yaw());
            // Sprinting blocks the gyro only with DisableWhileSprinting true, which is set before
            // sprint starts.
            Run("inputsource gamepad", "gyro DisableWhileSprinting true", "sprint on");
            Assert.Equal(0f, Yaw());
            Run("sprint off");
            Assert.True(Yaw() < -10f);
        }

        [Fact]
        public void InversionAndTheAxisChooseWhatTurnsTheCamera()
        {
            Run("gyro Mode Always", "gyro InvertX true", "gyro InvertY true");
            var look = Look("turn 10 30 0 0.2");
            // Inverted, the same turn gives positive x and negative y, the opposite signs to the
            // first test.
            Assert.True(look.x > 10f && look.y < -2f);
            Run("gyro InvertX false", "gyro InvertY false");
            Assert.Equal(0f, Look("turn 0 0 30 0.2").x, 0.05f);        // Yaw: rolling the pad does nothing
            Run("gyro Axis Roll");
            Assert.True(Look("turn 0 0 30 0.2").x < -10f);
            Run("gyro Axis PlayerSpace");
            Assert.Equal(0f, Look("turn 0 0 30 0.2").x, 0.05f);        // lying flat, rolling is no turn
            // The pad is tilted upright and held still for two seconds before PlayerSpace is
            // checked again.
            Run("tilt 0 0 1", "still 2");
            Assert.True(Look("turn 0 0 30 0.2").x < -10f);              // held upright, it is
            Assert.Equal(0f, Look("turn 0 30 0 0.2").x, 0.05f);
        }

        [Fact]
        public void AimAssistPullsTowardAnEnemyByTheSurvivorsScale()
        {
            // Each call spawns the survivor with the enemy at the same point and returns one
            // frame's horizontal look input, so survivors are compared on equal terms.
            float Pull(string survivor)
            {
                Run("survivor " + survivor, "enemy 1 0.5 10", "frames 1");
                return Host.LookInput().x;
            }
            float commando = Pull("CommandoBody");
            Assert.True(commando > 0.1f);
            Assert.Equal(0f, Pull("RailgunnerBody"));                   // assist 0

            // Held on, the camera ends on the target: 1 right, 0.5 up, 10 ahead.
            Run("survivor CommandoBody", "enemy 1 0.5 10");
            var look = Look("still 1");
            // The expected angles are atan2(1, 10) ≈ 5.71° across and atan2(0.5, √101) ≈ 2.85° up,
            // where √101 is the flat distance to the point (1, 10).
            Assert.Equal(Math.Atan2(1, 10) * 180 / Math.PI, look.x, 0.1);
            Assert.Equal(Math.Atan2(0.5, Math.Sqrt(101)) * 180 / Math.PI, look.y, 0.1);
        }
    }
}
