// The host's side of the simulated pad in stubs/win32: plug it in, queue input reports, read what
// the plug-in wrote to it.
using System;
using System.Runtime.InteropServices;

namespace Example
{
    public static class Pad
    {
        [DllImport("kernel32.dll")] public static extern void stub_connect(int mode);
        [DllImport("kernel32.dll")] public static extern void stub_queue_input(byte[] report, int len);
        // Waits until the plug-in's reader has taken every queued report.
        [DllImport("kernel32.dll")] public static extern int stub_wait_input(int ms);
        [DllImport("kernel32.dll")] public static extern int stub_report_count();
        [DllImport("kernel32.dll")] public static extern int stub_report(int back, byte[] buf, int cap);
        [DllImport("kernel32.dll")] public static extern int stub_crc_errors();
        [DllImport("kernel32.dll")] public static extern int stub_feature_reads(int id);
        [DllImport("kernel32.dll")] public static extern int stub_wave_levels(int dev, float[] peak, float[] rms, int cap);
        [DllImport("kernel32.dll")] public static extern void stub_reset();

        public static bool Bluetooth;
        // What the pad's sensors and buttons report; each Queue sends one input report.
        public static float GyroX, GyroY, GyroZ;          // °/s: pitch, yaw, roll
        public static (float x, float y, float z) Gravity = (0f, 1f, 0f);   // g along the pad's axes
        public static byte L2;
        public static bool Click, Headset;
        public static (bool down, float x, float y) Touch1, Touch2;
        static uint stamp;

        public static void Connect(string mode)
        {
            Bluetooth = mode == "bt";
            stub_connect(mode == "usb" ? 1 : mode == "bt" ? 2 : 0);
        }

        // One input report in the layout Gyro parses, 4 ms after the previous one.
        public static void Queue()
        {
            int off = Bluetooth ? 2 : 1;
            var r = new byte[Bluetooth ? 78 : 64];
            r[0] = (byte)(Bluetooth ? 0x31 : 0x01);
            r[off + 4] = L2;
            if (Click) r[off + 9] |= 0x02;
            Short(r, off + 15, GyroX / 0.061035156f);
            Short(r, off + 17, GyroY / 0.061035156f);
            Short(r, off + 19, GyroZ / 0.061035156f);
            Short(r, off + 21, Gravity.x * 8192f);         // accelerometer: 8192 = 1 g
            Short(r, off + 23, Gravity.y * 8192f);
            Short(r, off + 25, Gravity.z * 8192f);
            stamp += 12000;                                // 4 ms in 1/3 µs
            BitConverter.GetBytes(stamp).CopyTo(r, off + 27);
            Finger(r, off + 32, Touch1);
            Finger(r, off + 36, Touch2);
            if (Headset) r[off + 53] |= 0x01;
            stub_queue_input(r, r.Length);
        }

        static void Short(byte[] r, int at, float v)
        {
            short s = (short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue);
            r[at] = (byte)s; r[at + 1] = (byte)(s >> 8);
        }

        static void Finger(byte[] r, int at, (bool down, float x, float y) f)
        {
            int x = (int)Math.Round(f.x * 1919), y = (int)Math.Round(f.y * 1079);
            r[at] = (byte)(f.down ? 0x01 : 0x80);
            r[at + 1] = (byte)x;
            r[at + 2] = (byte)(((x >> 8) & 0x0F) | ((y & 0x0F) << 4));
            r[at + 3] = (byte)(y >> 4);
        }

        // The last output report the plug-in wrote, or null.
        public static byte[] Last()
        {
            var b = new byte[128];
            int n = stub_report(0, b, b.Length);
            return n > 0 ? b.AsSpan(0, n).ToArray() : null;
        }

        // The common block of an output report: offset 1 on USB, 3 on Bluetooth.
        public static int Common(byte[] report) => report[0] == 0x31 ? 3 : 1;
    }
}
