// Scenario verbs for gyro aim and aim assist: the pad held still or turned, L2, sprinting, the
// game's input source, an enemy aim target, the Gyro settings. While the pad moves, the game's
// camera collects its look input every frame (the plug-in's postfix adds gyro and assist to it);
// the sum over the move is printed.
using System;
using System.Globalization;
using RoR2;
using RoR2.CameraModes;
using UnityEngine;

namespace Example
{
    public static partial class Host
    {
        static Camera camera;
        static float camYaw, camPitch;
        static readonly CameraModePlayerBasic cameraMode = new CameraModePlayerBasic();
        // The look input summed over the last move, in degrees (x yaw, y pitch).
        public static Vector2 LookSum;

        // The camera looks along +z again.
        public static void ResetCamera() => camYaw = camPitch = 0f;

        // The camera's look input for this frame, collected as the game's camera mode does; the
        // camera then turns by it (yaw += x, pitch -= y; pitch > 0 looks down).
        public static Vector2 LookInput()
        {
            if (!camera) camera = new GameObject("Main Camera").AddComponent<Camera>();
            var t = camera.transform;
            float y = camYaw * Mathf.PI / 180f, p = camPitch * Mathf.PI / 180f;
            t.forward = new Vector3(Mathf.Cos(p) * Mathf.Sin(y), -Mathf.Sin(p), Mathf.Cos(p) * Mathf.Cos(y));
            t.up = new Vector3(Mathf.Sin(p) * Mathf.Sin(y), Mathf.Cos(p), Mathf.Sin(p) * Mathf.Cos(y));
            t.position = Body ? Body.transform.position : Vector3.zero;
            var context = new CameraModeBase.CameraModeContext();
            context.cameraInfo.sceneCam = camera;
            context.targetInfo.body = Body;
            context.targetInfo.target = Body ? Body.gameObject : null;
            context.targetInfo.isSprinting = Body && Body.isSprinting;
            context.viewerInfo.localUser = User;
            context.viewerInfo.eventSystem = User.eventSystem;
            context.viewerInfo.hasCursor = User.eventSystem.isCursorVisible;
            cameraMode.CollectLookInputInternal(null, ref context, out var result);
            camYaw += result.lookInput.x;
            camPitch -= result.lookInput.y;
            return result.lookInput;
        }

        // The pad's input reports of one engine frame (250 a second), handled by the plug-in's
        // reader before the frame runs.
        static long padFrames, sent;
        public static void PadFrame()
        {
            for (padFrames++; sent < padFrames * 250 / 60; sent++) Pad.Queue();
            Pad.stub_wait_input(500);
            Frames(1);
        }

        // The pad moves at the given rates (°/s) for that long; LookSum gets the look input.
        public static void Move(float pitch, float yaw, float roll, float seconds)
        {
            LookSum = Vector2.zero;
            // Then still for 0.1 s, so that the gyro's smoothing settles within the move.
            for (int i = 0; i < Math.Round(seconds * 60f) + 6; i++)
            {
                (Pad.GyroX, Pad.GyroY, Pad.GyroZ) = i < Math.Round(seconds * 60f) ? (pitch, yaw, roll) : (0f, 0f, 0f);
                PadFrame();
                LookSum += LookInput();
            }
            Out.WriteLine($"  look x {LookSum.x:0.0}° y {LookSum.y:0.0}°");
        }

        // A Plugin setting by section and key, from its text.
        public static void Option(string section, string key, string value)
        {
            foreach (var e in Plugin.Config.Entries)
                if (e.Section == section && e.Key == key)
                {
                    var t = e.DefaultValue.GetType();
                    e.BoxedValue = t.IsEnum ? Enum.Parse(t, value, true) : Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
                }
        }
    }

    public static partial class Scenario
    {
        // still SECONDS: the pad held still (the reader calibrates on it); the look input is printed.
        public static void Still(string[] a) => Host.Move(0f, 0f, 0f, F(a[0]));

        // turn PITCH YAW ROLL SECONDS: the pad turns at these rates (°/s) for that long, then stops.
        public static void Turn(string[] a) => Host.Move(F(a[0]), F(a[1]), F(a[2]), F(a[3]));

        // tilt X Y Z: the direction of gravity in the pad's axes (0 1 0 lying flat).
        public static void Tilt(string[] a) => Example.Pad.Gravity = (F(a[0]), F(a[1]), F(a[2]));

        // l2 N: how far L2 is pulled, 0..255.
        public static void L2(string[] a) => Example.Pad.L2 = byte.Parse(a[0]);

        // sprint on|off: the local body sprints.
        public static void Sprint(string[] a) => Host.Body.isSprinting = a[0] == "on";

        // inputsource gamepad|keyboard: what the game last took input from.
        public static void InputSource(string[] a)
            => Host.User.eventSystem.currentInputSource = Enum.Parse<RoR2.UI.MPEventSystem.InputSource>(a[0], true);

        // enemy X Y Z | enemy none: a monster's aim target at that offset from the camera (which
        // looks along +z), or none.
        static AimAssistTarget enemy;
        public static void Enemy(string[] a)
        {
            if (enemy) UnityEngine.Object.Destroy(enemy.gameObject);
            Host.ResetCamera();
            if (a[0] == "none") return;
            var go = new GameObject("Enemy");
            go.transform.position = (Host.Body ? Host.Body.transform.position : Vector3.zero) + new Vector3(F(a[0]), F(a[1]), F(a[2]));
            var team = go.AddComponent<TeamComponent>();
            team.teamIndex = TeamIndex.Monster;
            enemy = go.AddComponent<AimAssistTarget>();
            enemy.teamComponent = team;
        }

        // gyro KEY VALUE: one of the plug-in's Gyro settings (Mode, Axis, Sensitivity, InvertX, ...).
        public static void Gyro(string[] a) => Host.Option("Gyro", a[0], a[1]);
    }
}
