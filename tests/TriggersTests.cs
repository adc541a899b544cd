/*
 * Checks the 11-byte adaptive-trigger blocks the plugin writes into pad reports, read as hex at
 * offsets 10 and 21 past the point Pad.Common gives. Scenario tests load Commando with set skills
 * and stocks through Host commands. They then switch states, fire, strike or pause, step frames
 * and compare blocks. The scenarios pin down which effect wins when several apply: a kick over a
 * reload lock, the lock over a held state, the hold over the ready block. Pause and spawn states
 * turn both triggers off. One test calls the public TriggerEffects encoders directly by
 * reflection.
 */
using System;
using Example;
using Xunit;

namespace Tests
{
    public class TriggersTests
    {
        /// <summary>
        /// Expected blocks use the same form Block and Hex produce: uppercase hex pairs without
        /// dashes, 22 characters for 11 bytes.
        /// </summary>
        const string Lock = "21FF03FFFFFF3F00000000";      // Resistance(0, 8)
        const string Pistol = "250C000400000000000000";    // Commando's FirePistol2 ready: Gun(2, 3, 5)
        const string Off = "0500000000000000000000";

        static void Run(params string[] lines) { foreach (var l in lines) Host.Exec(l); }

        /// <summary>
        /// Reads the latest report and takes 11 bytes from the offset Pad.Common computes for it
        /// plus at, so the tests follow that offset rather than fixing one.
        /// </summary>
        static string Block(int at)
        {
            var r = Pad.Last();
            return BitConverter.ToString(r, Pad.Common(r) + at, 11).Replace("-", "");
        }
        static string R2() => Block(10);
        static string L2() => Block(21);

        /// <summary>
        /// There is no Dispose in this class, so every test that loads a host must end with
        /// Host.Unload itself.
        /// </summary>
        static void Commando()
        {
            Host.Load();
            Run("pad usb", "survivor CommandoBody",
                "skill primary EntityStates.Commando.CommandoWeapon.FirePistol2 stock 4",
                "skill secondary EntityStates.Commando.CommandoWeapon.FireFMJ stock 1", "frames 2");
        }

        [Fact]
        public void TriggersShowReadyCooldownChargeAndShotAndGoOffInMenusAndSpawn()
        {
            Commando();
            Assert.Equal(Pistol, R2());
            Assert.Equal("2548000500000000000000", L2());                 // secondary ready: Gun(3, 6, 6)
            Run("skill secondary EntityStates.Commando.CommandoWeapon.FireFMJ stock 0", "frames 1");
            // Emptying the secondary's stock alone turns its ready block into the cooldown block
            // within one frame.
            Assert.Equal("21FF03B66DDB3600000000", L2());                 // cooling down: Resistance(0, 7)

            // The kick appears one frame after the shot and is gone four frames later, when R2
            // matches Pistol again.
            Run("execute primary", "frames 4", "shot", "frames 1");
            Assert.Equal("26FF03B66DDB3600003C00", R2());                 // FirePistol2's kick 7 at the slot's 60 Hz
            Run("frames 4");
            Assert.Equal(Pistol, R2());

            // Mage's bomb charge (secondary, 2 s): the buzz grows with the state's age, then the full buzz.
            Run("state Weapon EntityStates.Mage.Weapon.ChargeNovabomb 2", "frames 1");
            Assert.Equal("26FC034092240900002000", L2());
            // After 130 more frames the charge has passed its 2 s and the block switches from the
            // growing buzz to the full one.
            Run("frames 130");
            Assert.Equal("26FF03FFFFFF3F00000E00", L2());
            // Returning to Idle lets the pause checks below start from the plain Pistol block.
            Run("state Weapon EntityStates.Idle");

            // Pausing turns both triggers off, unpausing restores the primary's ready block within
            // a frame, and the teleporter spawn state turns them off again.
            Run("pause on", "frames 1");
            Assert.Equal((Off, Off), (R2(), L2()));
            Run("pause off", "frames 1");
            Assert.Equal(Pistol, R2());
            Run("state Body EntityStates.SpawnTeleporterState", "frames 1");
            Assert.Equal((Off, Off), (R2(), L2()));
            Host.Unload();
        }

        /// <summary>
        /// A missing type or method makes GetType or GetMethod return null and the call throw.
        /// Zones's int array is not an object array, so params wraps it as one argument.
        /// </summary>
        static byte[] Fx(string method, params object[] args)
            => (byte[])Type.GetType("DualSenseRain.TriggerEffects, DualSenseRain").GetMethod(method).Invoke(null, args);
        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");

        [Fact]
        public void TriggerEffectsEncodeThePublicBlocks()
        {
            // Resistance and Vibration both encode to Off at zero strength, the same block the
            // scenarios expect when triggers go off.
            Assert.Equal(Off, Hex(Fx("Resistance", 0, 0)));
            // Per-zone strengths in the same mode: zone 1 at 4, zone 7 at 3.
            Assert.Equal("2182001800400000000000", Hex(Fx("Zones", new[] { 0, 4, 0, 0, 0, 0, 0, 3, 0, 0 })));
            // Weapon 0x25: start 1 is lifted to 2.
            Assert.Equal("250C000500000000000000", Hex(Fx("Weapon", 1, 2, 6)));
            // Bow 0x22: start and end bits, then (strength-1) | (snap-1) << 3.
            Assert.Equal("2242001C00000000000000", Hex(Fx("Bow", 1, 6, 5, 4)));
            Assert.Equal(Off, Hex(Fx("Vibration", 0, 0, 30)));
        }

        [Fact]
        public void ReloadLocksAlwaysOrOnlyWhileTheSkillHasNoStock()
        {
            Commando();
            Run("state Weapon EntityStates.Commando.CommandoWeapon.ReloadPistols 1.5", "frames 1");
            Assert.Equal(Lock, R2());                                     // always, though stock is 4
            Run("state Weapon EntityStates.Idle", "frames 1");
            Assert.Equal(Pistol, R2());

            // Bandit's shotgun reload shows a ready block while one shell is in stock and locks
            // only once stock reaches 0. Commando's pistol reload locks regardless of stock.
            Run("survivor Bandit2Body", "skill primary EntityStates.Bandit2.Weapon.FireShotgun2 stock 1",
                "state Weapon EntityStates.Bandit2.Weapon.Reload 0.5", "frames 1");
            Assert.Equal("2514000700000000000000", R2());                 // a shell loaded: ready, Gun(2, 4, 8)
            Run("skill primary EntityStates.Bandit2.Weapon.FireShotgun2 stock 0", "frames 1");
            Assert.Equal(Lock, R2());
            Host.Unload();
        }

        [Fact]
        public void KickComesBeforeReloadReloadBeforeHoldAndHoldBeforeReady()
        {
            Commando();
            // Bandit's drawn revolver holds Gun(3, 7, 8) on the primary as its second trigger.
            Run("state Body EntityStates.Bandit2.Weapon.PrepSidearmResetRevolver", "frames 1");
            Assert.Equal("2588000700000000000000", R2());
            // The reload lock overrides the drawn revolver's hold, and the hold returns once the
            // weapon is Idle. Leaving the Body state restores Pistol.
            Run("state Weapon EntityStates.Commando.CommandoWeapon.ReloadPistols 1.5", "frames 1");
            Assert.Equal(Lock, R2());
            Run("state Weapon EntityStates.Idle", "frames 1");
            Assert.Equal("2588000700000000000000", R2());
            Run("state Body EntityStates.GenericCharacterMain", "frames 1");
            Assert.Equal(Pistol, R2());

            // The Railgunner's boost kicks through its reload's lock, which comes back after it; a failed one does not.
            Run("survivor RailgunnerBody", "frames 1", "boost good", "frames 1");
            // Only the first byte is compared here, not the whole block.
            Assert.StartsWith("26", R2());
            Run("frames 10");
            Assert.Equal(Lock, R2());
            // A failed boost leaves the returned lock untouched.
            Run("boost bad", "frames 1");
            Assert.Equal(Lock, R2());
            Host.Unload();
        }

        [Fact]
        public void AMeleeHitKicksTheSwingsTriggerOnlyWhileTheSwingRunsAndTheBodyHasAHitStrength()
        {
            Host.Load();
            // Ten frames into the swing, the ready block is sampled as the baseline for the later
            // strikes.
            Run("pad usb", "survivor MercBody", "frames 1", "swing EntityStates.Merc.Weapon.GroundLight2", "frames 10");
            var ready = R2();
            Run("strike", "frames 1");
            Assert.Equal("26FF03B66DDB3600001E00", R2());                 // GroundLight2's hit strength 7
            Run("frames 10", "state Weapon EntityStates.Idle", "strike", "frames 1");
            Assert.Equal(ready, R2());                                    // the swing is over
            Run("survivor CommandoBody", "frames 1", "swing EntityStates.Commando.Slash", "frames 10");
            ready = R2();
            Run("strike", "frames 1");
            Assert.Equal(ready, R2());                                    // Commando's melee hit strength is 0
            Host.Unload();
        }
    }
}
