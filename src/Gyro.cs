/*
 * Reads raw DualSense input reports on a background thread and turns the gyroscope into camera
 * rotation. Start opens the device path and launches ReadLoop. Each report updates the L2,
 * touchpad and headset state and the gravity estimate, then feeds the bias calibration. The
 * bias-corrected angular rate becomes yaw and pitch, passes through the deadzone and smoothing,
 * and is added as rate times dt to accumulators guarded by sync. The game side drains those
 * accumulators with Consume, asks IsActiveByInput whether to apply them, and reads touchpad state
 * through the snapshot methods under touchSync. Stop ends the thread and drops pending rotation,
 * and Start calls it first, so restarting is allowed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Configuration;
using Microsoft.Win32.SafeHandles;

namespace DualSenseRain
{
    /// <summary>
    /// The reader thread writes l2Pressed, touching, toggledOn and Headset, and other threads read
    /// them without locks. The rotation accumulators and the touch fields are shared only under
    /// their own locks.
    /// </summary>
    internal sealed class Gyro
    {
        private SafeFileHandle handle;
        private Thread thread;
        /// <summary>
        /// Cleared by Stop; ReadLoop checks it after every read attempt and leaves the loop.
        /// </summary>
        private volatile bool running;
        private bool bluetooth;
        private int inputLength;

        /// <summary>Подключены наушники (3.5 мм).</summary>
        public volatile bool Headset;

        // накопленный поворот между кадрами игры
        private float accYaw, accPitch;
        /// <summary>
        /// Guards accYaw and accPitch between ReadLoop, Consume and Stop.
        /// </summary>
        private readonly object sync = new object();

        private volatile bool l2Pressed;
        private volatile bool touching;
        private volatile bool toggledOn;

        // снимок тачпада из последнего отчёта
        private readonly object touchSync = new object();
        private bool TouchDown;       // палец лежит на тачпаде
        private bool TouchClick;      // кнопка тачпада нажата
        private bool Touch2Down;      // второй палец
        private float Touch2X, Touch2Y;
        private float TouchX, TouchY; // 0..1, TouchX вырос вправо
        /// <summary>
        /// Incremented once per parsed report, so a caller can compare two snapshots to tell
        /// whether a new report arrived.
        /// </summary>
        private int TouchSeq;         // счётчик отчётов

        public void TouchSnapshot(out bool down, out bool click, out float x, out float y, out int seq)
        { lock (touchSync) { down = TouchDown; click = TouchClick; x = TouchX; y = TouchY; seq = TouchSeq; } }

        public void Touch2Snapshot(out bool down, out float x, out float y)
        { lock (touchSync) { down = Touch2Down; x = Touch2X; y = Touch2Y; } }

        public volatile bool AimingNow;            // прицеливаешься
        /// <summary>
        /// Previous click state, used to detect the press edge for toggling; only the reader thread
        /// uses it.
        /// </summary>
        private bool lastClick;

        /// <summary>
        /// Always has no case and falls through to the pause check. WhileTouchingTouchpad returns
        /// touching directly, so PauseOnTouch cannot cancel it. Example: in WhileL2 with L2 held
        /// and PauseOnTouch on, the result is false while a finger rests on the touchpad.
        /// </summary>
        public bool IsActiveByInput()
        {
            switch (Activation.Value)
            {
                case GyroActivation.Off: return false;
                case GyroActivation.Auto: if (!AimingNow) return false; break;
                case GyroActivation.WhileL2: if (!l2Pressed) return false; break;
                case GyroActivation.WhileTouchingTouchpad: return touching;
                case GyroActivation.ToggleTouchpadClick: if (!toggledOn) return false; break;
            }
            return !(TouchToPause.Value && touching);
        }

        // калибровка
        private float biasX, biasY, biasZ;
        /// <summary>
        /// False after every Start; until Calibrate sets it, ReadLoop produces no rotation at all.
        /// </summary>
        private bool biasReady;
        /// <summary>
        /// Duration and sums of the current still window; reset whenever motion exceeds the
        /// threshold or a window completes.
        /// </summary>
        private float stillTime;
        private float sumX, sumY, sumZ;
        private int sumN;

        // гравитация геймпада в координатах геймпада (EMA) → ось рыскания в пространстве ИГРОКА
        private float gX, gY = 1f, gZ;

        /// <summary>
        /// Running averages of yaw and pitch, moved 25% toward each sample only while smoothing is
        /// enabled; Start does not reset them.
        /// </summary>
        private float smYaw, smPitch;

        public bool Running => running;
        public bool Calibrated => biasReady;

        /// <summary>
        /// Entries are read through Value on every report, so edits take effect without restarting
        /// the reader.
        /// </summary>
        public readonly ConfigEntry<GyroActivation> Activation;
        public readonly ConfigEntry<GyroAxis> Axis;
        public readonly ConfigEntry<float> Sensitivity, SensitivityX, SensitivityY;
        public readonly ConfigEntry<bool> InvertX, InvertY, TouchToPause, DisableWhileSprinting, OnlyWithGamepad;
        public readonly ConfigEntry<float> Deadzone, Smoothing;
        public readonly ConfigEntry<bool> AutoCalibrate;

        public Gyro(ConfigFile c)
        {
            Activation = c.Bind("Gyro", "Mode", GyroActivation.Auto,
                "Когда гироприцел работает: Auto — только при прицеливании (прицел Рейлганнера, щит Энфорсера, баллиста Охотницы, наведение Капитана и т.д.);\n" +
                "Off; Always — всегда; WhileL2 — пока зажат L2;\n" +
                "WhileTouchingTouchpad — пока палец лежит на тачпаде; ToggleTouchpadClick — нажатие на тачпад включает/выключает.");
            Axis = c.Bind("Gyro", "Axis", GyroAxis.Yaw,
                "Как поворот контроллера превращается в поворот камеры по горизонтали:\n" +
                "Yaw — поворот геймпада влево-вправо (как руль, лёжа плашмя); Roll — наклон вбок; PlayerSpace — смешанный, не зависит от того, как держишь геймпад.");
            Sensitivity = c.Bind("Gyro", "Sensitivity", 2.5f, new ConfigDescription(
                "Чувствительность: во сколько раз камера поворачивается сильнее геймпада (1 = один к одному).",
                new AcceptableValueRange<float>(0.2f, 10f)));
            SensitivityX = c.Bind("Gyro", "SensitivityX", 1f, new ConfigDescription(
                "Доп. множитель по горизонтали.", new AcceptableValueRange<float>(0.1f, 3f)));
            SensitivityY = c.Bind("Gyro", "SensitivityY", 1f, new ConfigDescription(
                "Доп. множитель по вертикали.", new AcceptableValueRange<float>(0.1f, 3f)));
            InvertX = c.Bind("Gyro", "InvertX", false, "Инвертировать горизонталь (если камера крутится не в ту сторону).");
            InvertY = c.Bind("Gyro", "InvertY", false, "Инвертировать вертикаль.");
            TouchToPause = c.Bind("Gyro", "PauseOnTouch", false,
                "Палец на тачпаде временно отключает гироскоп — можно «переставить» геймпад, не двигая камеру (не действует в режиме WhileTouchingTouchpad).");
            DisableWhileSprinting = c.Bind("Gyro", "DisableWhileSprinting", false, "Отключать гироприцел во время бега.");
            OnlyWithGamepad = c.Bind("Gyro", "OnlyWithGamepad", true,
                "Работать только когда игра в режиме геймпада (не мешает играть мышью).");
            Deadzone = c.Bind("Gyro", "Deadzone", 0.6f, new ConfigDescription(
                "Мёртвая зона в °/с — гасит дрожание рук.", new AcceptableValueRange<float>(0f, 5f)));
            Smoothing = c.Bind("Gyro", "Smoothing", 4f, new ConfigDescription(
                "Порог сглаживания в °/с: медленные движения сглаживаются, быстрые проходят без задержки (0 — выкл).",
                new AcceptableValueRange<float>(0f, 20f)));
            AutoCalibrate = c.Bind("Gyro", "AutoCalibrate", true,
                "Автокалибровка нуля, когда геймпад лежит неподвижно (убирает дрейф камеры). " +
                "Первая калибровка — в первую секунду после подключения: положи геймпад или держи ровно.");
        }

        /// <summary>
        /// Stop runs first so any previous thread and handle are released. If the open fails, the
        /// method logs and returns with running still false. Calibration sums are reset so every
        /// connection calibrates again from scratch.
        /// </summary>
        public void Start(string path, bool bt, int inputLen)
        {
            Stop();
            handle = Native.CreateFileW(path, Native.GENERIC_READ,
                Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero,
                Native.OPEN_EXISTING, Native.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (handle.IsInvalid) { DualSenseHid.Log("Гироскоп: не удалось открыть геймпад для чтения."); handle = null; return; }
            bluetooth = bt;
            inputLength = inputLen;
            biasReady = false; sumX = sumY = sumZ = 0; sumN = 0; stillTime = 0f;
            running = true;
            thread = new Thread(ReadLoop) { IsBackground = true, Name = "DualSenseRain Gyro" };
            thread.Start();
        }

        /// <summary>
        /// Waits at most 500 ms for the thread and then disposes the handle either way; rotation
        /// not yet consumed is discarded.
        /// </summary>
        public void Stop()
        {
            running = false;
            try { thread?.Join(500); } catch { }
            try { handle?.Dispose(); } catch { }
            handle = null; thread = null;
            lock (sync) accYaw = accPitch = 0f;
        }

        /// <summary>
        /// Returns the degrees accumulated since the previous call and zeroes them, so each
        /// sample's rotation is handed out once; calling it once per frame yields per-frame deltas.
        /// </summary>
        public void Consume(out float yawDeg, out float pitchDeg)
        {
            lock (sync) { yawDeg = accYaw; pitchDeg = accPitch; accYaw = accPitch = 0f; }
        }

        private void ReadLoop()
        {
            // буфер с запасом под Bluetooth-отчёт
            byte[] buf = new byte[Math.Max(inputLength, 80)];
            // The buffer is at least 80 bytes, so every index used below (at most off + 53 = 55)
            // stays in range.
            using (var io = new OverlappedIo())
            {
                var sw = Stopwatch.StartNew();
                double prevTime = sw.Elapsed.TotalSeconds;
                // Holds the previous report timestamp; haveSeq stays false until the first report
                // arrives.
                uint prevSeq = 0;
                bool haveSeq = false;
                while (running)
                {
                    int rd;
                    // An exception from the read is treated like a failed read (-1).
                    try { rd = io.Read(handle, buf, inputLength, 200); } catch { rd = -1; }
                    if (!running) break;
                    if (rd == 0) continue; // таймаут
                    bool ok = rd > 0;
                    // Reads of 1 to 39 bytes are dropped. After a failure the loop waits 50 ms,
                    // then ends if the handle is gone or closed, and retries otherwise.
                    if (!ok || rd < 40) { if (ok) continue; Thread.Sleep(50); if (handle == null || handle.IsInvalid) break; if (handle.IsClosed) { return; } continue; }

                    int off;
                    // The first byte selects the layout: 0x01 with at least 64 bytes, not over
                    // Bluetooth, uses offset 1; 0x31 with at least 78 bytes uses offset 2;
                    // anything else is ignored.
                    if (buf[0] == 0x01 && !bluetooth && rd >= 64) off = 1;
                    else if (buf[0] == 0x31 && rd >= 78) off = 2;
                    else continue;

                    byte l2 = buf[off + 4];
                    // L2 counts as pressed above 40 on the byte's 0–255 range.
                    l2Pressed = l2 > 40;
                    bool click = (buf[off + 9] & 0x02) != 0;
                    // Flips only on the press edge and only in toggle mode, so holding the click
                    // does not flicker.
                    if (click && !lastClick && Activation.Value == GyroActivation.ToggleTouchpadClick) toggledOn = !toggledOn;
                    lastClick = click;
                    touching = (buf[off + 32] & 0x80) == 0;
                    // Touch coordinates are 12-bit values split across three bytes. Example: bytes
                    // 0x7F and 0x03 give tx = 0x37F = 895, which is stored as 895 / 1919 ≈ 0.466.
                    int tx = buf[off + 33] | ((buf[off + 34] & 0x0F) << 8);
                    int ty = (buf[off + 34] >> 4) | (buf[off + 35] << 4);
                    bool d2down = (buf[off + 36] & 0x80) == 0;
                    int t2x = buf[off + 37] | ((buf[off + 38] & 0x0F) << 8);
                    int t2y = (buf[off + 38] >> 4) | (buf[off + 39] << 4);
                    // Coordinates keep their last value when a finger lifts; only the down flags
                    // change.
                    lock (touchSync) { TouchDown = touching; if (touching) { TouchX = tx / 1919f; TouchY = ty / 1079f; } Touch2Down = d2down; if (d2down) { Touch2X = t2x / 1919f; Touch2Y = t2y / 1079f; } TouchClick = click; TouchSeq++; }

                    Headset = (buf[off + 53] & 0x01) != 0;

                    // Six little-endian 16-bit values, three rate axes and then three
                    // accelerometer axes; the cast to short restores the sign, so bytes 0xFF, 0xFF
                    // give -1.
                    var gx = (short)(buf[off + 15] | (buf[off + 16] << 8));
                    var gy = (short)(buf[off + 17] | (buf[off + 18] << 8));
                    var gz = (short)(buf[off + 19] | (buf[off + 20] << 8));
                    var ax = (short)(buf[off + 21] | (buf[off + 22] << 8));
                    var ay = (short)(buf[off + 23] | (buf[off + 24] << 8));
                    var az = (short)(buf[off + 25] | (buf[off + 26] << 8));
                    uint ts = (uint)(buf[off + 27] | (buf[off + 28] << 8) | (buf[off + 29] << 16) | (buf[off + 30] << 24));

                    double now = sw.Elapsed.TotalSeconds;
                    float dt;
                    if (haveSeq)
                    {
                        // Unchecked subtraction keeps the difference right across timestamp
                        // wraparound. Example: 3000 ticks give 3000 × (1/3) × 1e-6 = 0.001 s.
                        // Values that are zero, negative or above 0.05 s fall back to the
                        // stopwatch.
                        dt = unchecked(ts - prevSeq) * (1f / 3f) * 1e-6f;
                        if (dt <= 0 || dt > 0.05f) dt = (float)(now - prevTime);
                    }
                    else dt = (float)(now - prevTime);
                    prevSeq = ts; haveSeq = true; prevTime = now;
                    // A skipped report also skips gravity and calibration, but prevSeq and
                    // prevTime have already advanced, so the next report measures from this one.
                    if (dt <= 0 || dt > 0.1f) continue;

                    // Converts raw counts into the °/s units that the Deadzone and Smoothing
                    // settings are described in.
                    float wx = gx * 0.061035156f;
                    float wy = gy * 0.061035156f;
                    float wz = gz * 0.061035156f;
                    // gx — тангаж, gy — рыскание, gz — крен.
                    {
                        // направление гравитации по акселерометру (EMA) в координатах геймпада
                        float gmag = (float)Math.Sqrt(ax * (double)ax + ay * (double)ay + az * (double)az);
                        // The estimate moves 2% toward each normalized accelerometer sample,
                        // starting from (0, 1, 0); samples with a magnitude of 1 or less are
                        // ignored.
                        if (gmag > 1f) { gX += (ax / gmag - gX) * 0.02f; gY += (ay / gmag - gY) * 0.02f; gZ += (az / gmag - gZ) * 0.02f; }
                    }

                    // Runs on every usable report, before the bias is applied.
                    Calibrate(wx, wy, wz, dt);
                    if (!biasReady) continue;

                    float gx2 = wx - biasX, gy2 = wy - biasY, gz2 = wz - biasZ;

                    float yaw;
                    switch (Axis.Value)
                    {
                        case GyroAxis.Roll:
                            yaw = -gz2; // наклон вбок
                            break;
                        case GyroAxis.PlayerSpace:
                            // рыскание относительно вектора гравитации
                            {
                                // With a zero gravity estimate, ux = 1 and uz = 0, which reduces
                                // to plain Yaw mode.
                                float mag = (float)Math.Sqrt(gX * (double)gX + gY * gY + gZ * gZ);
                                float ux = mag > 0 ? gY / mag : 1f;
                                float uz = mag > 0 ? gZ / mag : 0f;
                                float wProj = -(ux * gy2 + uz * gz2);
                                float perp = (float)Math.Sqrt(gy2 * (double)gy2 + gz2 * gz2);
                                // The projection is boosted by 1.41 but capped at the y/z rate
                                // magnitude. Example: with gravity along Y and no gz2, yaw equals
                                // -gy2, the same as Yaw mode.
                                yaw = Math.Sign(wProj) * Math.Min(Math.Abs(wProj) * 1.41f, perp);
                            }
                            break;
                        default: // Yaw
                            yaw = -gy2;
                            break;
                    }
                    // Pitch comes from the x axis in every mode.
                    float pitch = gx2;

                    // мёртвая зона
                    float dz = Deadzone.Value;
                    yaw = Dz(yaw, dz);
                    pitch = Dz(pitch, dz);

                    // сглаживание медленных движений
                    float sm = Smoothing.Value;
                    if (sm > 0)
                    {
                        smYaw += (yaw - smYaw) * 0.25f;
                        smPitch += (pitch - smPitch) * 0.25f;
                        float speed = (float)Math.Sqrt(yaw * (double)yaw + pitch * pitch);
                        // Fast motion passes unchanged and slow motion blends toward the average.
                        // Example: speed 2 °/s with Smoothing 4 gives t = 0.5, half raw and half
                        // averaged; any speed of 4 or more passes raw.
                        float t = Math.Min(1f, speed / sm);
                        yaw = yaw * t + smYaw * (1 - t);
                        pitch = pitch * t + smPitch * (1 - t);
                    }

                    lock (sync)
                    {
                        // Rate times dt gives degrees. Example: 30 °/s over 0.004 s adds 0.12°.
                        accYaw += yaw * dt;
                        accPitch += pitch * dt;
                        // защита: если кадры отстают — не накапливаем бесконечно
                        if (Math.Abs(accYaw) > 90f || Math.Abs(accPitch) > 90f) accYaw = accPitch = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Shrinks the magnitude by dz and zeroes anything inside it, so the output stays
        /// continuous: v = 2 with dz = 0.6 gives 1.4, and v = -0.5 gives 0.
        /// </summary>
        private static float Dz(float v, float dz) => Math.Abs(v) <= dz ? 0f : Math.Sign(v) * (Math.Abs(v) - dz);

        /// <summary>
        /// Before the first calibration, motion is measured against zero: under 8 counts as still,
        /// and 0.6 s of stillness sets the bias to the window mean. Afterwards, motion is measured
        /// against the bias: under 2.5 counts as still, and each 1 s window moves the bias 30%
        /// toward its mean. Example: bias 0.5 with mean 1.5 becomes 0.8. With AutoCalibrate off,
        /// only the first calibration happens.
        /// </summary>
        private void Calibrate(float gx, float gy, float gz, float dt)
        {
            if (!AutoCalibrate.Value && biasReady) return;
            float dx = gx - (biasReady ? biasX : 0), dy = gy - (biasReady ? biasY : 0), dz = gz - (biasReady ? biasZ : 0);
            float mag = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            float still = biasReady ? 2.5f : 8f;
            if (mag < still)
            {
                stillTime += dt;
                sumX += gx; sumY += gy; sumZ += gz; sumN++;
                float need = biasReady ? 1f : 0.6f;
                if (stillTime >= need && sumN > 0)
                {
                    float mx = sumX / sumN, my = sumY / sumN, mz = sumZ / sumN;
                    if (!biasReady) { biasX = mx; biasY = my; biasZ = mz; biasReady = true; DualSenseHid.Log("Гироскоп откалиброван."); }
                    else { biasX += (mx - biasX) * 0.3f; biasY += (my - biasY) * 0.3f; biasZ += (mz - biasZ) * 0.3f; }
                    stillTime = 0; sumX = sumY = sumZ = 0; sumN = 0;
                    return;
                }
            }
            else { stillTime = 0; sumX = sumY = sumZ = 0; sumN = 0; }
        }

        /// <summary>
        /// Win32 imports. FILE_FLAG_OVERLAPPED opens the device for asynchronous reads, which the
        /// timed reads in ReadLoop rely on.
        /// </summary>
        private static class Native
        {
            public const uint GENERIC_READ = 0x80000000;
            public const uint FILE_SHARE_READ = 0x00000001, FILE_SHARE_WRITE = 0x00000002;
            public const uint OPEN_EXISTING = 3, FILE_FLAG_OVERLAPPED = 0x40000000;

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share,
                IntPtr security, uint creation, uint flags, IntPtr template);
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool ReadFile(SafeFileHandle file, byte[] buffer, uint toRead, out uint read, IntPtr overlapped);
        }
    }
}
