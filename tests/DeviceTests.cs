/*
 * Drives the loaded plug-in with Host commands and frames, then checks the raw reports Pad keeps.
 * The first test checks the first byte and length over USB and over Bluetooth, that each frame
 * adds one report, and that the pad is found again after being unplugged and replugged. The second
 * checks that plugging a headset flips audio bits in the block Pad.Common points to.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Advances exactly one frame and returns the last report, so each call should raise Pad's
        /// report count by one, as the first test checks.
        /// </summary>
        static byte[] Frame()
        {
            Host.Frames(1);
            return Pad.Last();
        }

        [Fact]
        public void WritesWellFormedReportsOverUsbAndBluetoothAndFindsThePadAgain()
        {
            // Clears Pad's counters before loading, so the report count, feature reads and CRC
            // errors count this test alone.
            Pad.stub_reset();
            Host.Load();
            Host.Exec("pad usb");
            var usb = Frame();
            Assert.Equal(0x02, usb[0]);
            Assert.Equal(48, usb.Length);
            int before = Pad.stub_report_count();
            Frame();
            Assert.Equal(before + 1, Pad.stub_report_count());

            // Unplugged, then back over Bluetooth: found again within the poll interval.
            Host.Exec("pad none");
            Host.Frames(3);
            Host.Exec("pad bt");
            // A hundred frames give the plug-in time to find the pad again, with at least one read
            // of feature 0x05 and no CRC error along the way.
            Host.Frames(100);
            var bt = Pad.Last();
            Assert.Equal(0x31, bt[0]);
            Assert.Equal(78, bt.Length);
            Assert.Equal(0x10, bt[2]);
            Assert.True(Pad.stub_feature_reads(0x05) > 0);
            Assert.Equal(0, Pad.stub_crc_errors());
            Host.Unload();
        }

        [Fact]
        public void RoutesAudioToTheJackWhileAHeadsetIsPlugged()
        {
            Pad.stub_reset();
            Host.Load();
            Host.Exec("pad usb");
            Host.Frames(2);
            Host.Exec("headset on");
            Host.Frames(1);
            var r = Pad.Last();
            // c is an offset into the report; bit 7 of r[c] and the high nibble of r[c + 7] are
            // read below.
            int c = Pad.Common(r);
            Assert.Equal(0x80, r[c] & 0x80);
            Assert.Equal(0, r[c + 7] >> 4);
            Host.Exec("headset off");
            Host.Frames(1);
            r = Pad.Last();
            // With the headset off, the two bits just above the low nibble read 3, where with it
            // on the whole high nibble was 0.
            Assert.Equal(3, (r[c + 7] >> 4) & 3);
            Host.Unload();
        }
    }
}
