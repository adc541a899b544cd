// Scenario verbs for rumble and menu haptics: the ground under the body, steps and landings, hits
// taken and dealt, kills, blasts, equipment, menu buttons and the game's own vibration.
using System;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace Example
{
    public static partial class Scenario
    {
        static GameObject ground;
        static MPButton button;

        // ground SURFACE [TEXTURE]: the floor under the body is SURFACE (the game's surface name),
        // its material's main texture TEXTURE.
        public static void Ground(string[] a)
        {
            if (ground) UnityEngine.Object.Destroy(ground);
            ground = new GameObject("Floor");
            var c = ground.AddComponent<Collider>();
            c.min = new Vector3(-100f, -1f, -100f); c.max = new Vector3(100f, 0f, 100f);
            ground.AddComponent<SurfaceDefProvider>().surfaceDef = new SurfaceDef { name = a[0] };
            if (a.Length < 2) return;
            var m = new Material { name = "mat" + a[1] };
            m.SetTexture("_MainTex", new Texture { name = a[1] });
            ground.AddComponent<MeshRenderer>().sharedMaterial = m;
        }

        // step [sprint]: the body's model plays a footstep, walking or sprinting.
        public static void Step(string[] a)
        {
            Host.Body.isSprinting = a.Length > 0 && a[0] == "sprint";
            Host.Body.modelLocator.modelTransform.GetComponent<FootstepHandler>().Footstep("FootL", null);
        }

        // run SPEED: the body moves on the ground at SPEED (m/s).
        public static void Run(string[] a) => Host.Body.characterMotor.velocity = new Vector3(0f, 0f, F(a[0]));

        // land SPEED: the body hits the ground falling at SPEED.
        public static void Land(string[] a)
            => Host.Body.characterMotor.HitGround(new CharacterMotor.HitGroundInfo { velocity = new Vector3(0f, -F(a[0]), 0f) });

        // hit left|right|front DAMAGE: an enemy on that side hits the body (barrier, shield, then health).
        public static void Hit(string[] a)
        {
            var h = Host.Body.healthComponent;
            float d = F(a[1]), t;
            t = Math.Min(h.barrier, d); h.barrier -= t; d -= t;
            t = Math.Min(h.shield, d); h.shield -= t; d -= t;
            h.health = Math.Max(0f, h.health - d);
            var enemy = new GameObject("Lemurian");
            enemy.transform.position = Host.Body.transform.position + (a[0] == "left" ? Vector3.right * -5f : a[0] == "right" ? Vector3.right * 5f : Vector3.forward * 5f);
            GlobalEventManager.Damage(new DamageDealtMessage { attacker = enemy, victim = Host.Body.gameObject, damage = F(a[1]), position = Host.Body.transform.position });
        }

        // strike [crit]: the body hits an enemy.
        public static void Strike(string[] a)
            => GlobalEventManager.Damage(new DamageDealtMessage { attacker = Host.Body.gameObject, victim = new GameObject("Beetle"), damage = 12f, crit = a.Length > 0 && a[0] == "crit" });

        // kill: the body kills an enemy.
        public static void Kill(string[] a)
            => GlobalEventManager.Death(new DamageReport { attackerBody = Host.Body, victimBody = new GameObject("Beetle").AddComponent<CharacterBody>() });

        // blast RADIUS DISTANCE: the body's blast attack goes off that far away.
        public static void Blast(string[] a)
            => new BlastAttack { attacker = Host.Body.gameObject, radius = F(a[0]), position = Host.Body.transform.position + Vector3.forward * F(a[1]) }.Fire();

        // equipment: the body activates its equipment.
        public static void Equipment(string[] a)
        {
            var slot = Host.Body.GetComponent<EquipmentSlot>() ?? Host.Body.gameObject.AddComponent<EquipmentSlot>();
            slot.characterBody = Host.Body;
            slot.Activate((EquipmentIndex)0);
        }

        // select | click: a menu button is selected (moved onto) or pressed.
        public static void Select(string[] a) { button ??= new GameObject("Button").AddComponent<MPButton>(); button.OnSelect(new UnityEngine.EventSystems.BaseEventData()); }
        public static void Click(string[] a) { button ??= new GameObject("Button").AddComponent<MPButton>(); button.InvokeClick(); }

        // gamerumble: the game applies its own pad vibration; prints whether it went through.
        public static void GameRumble(string[] a)
        {
            int before = RoR2.GamepadVibration.GamepadVibrationController.applied;
            new RoR2.GamepadVibration.GamepadVibrationController().ApplyVibration();
            Host.Out.WriteLine("  game vibration " + (RoR2.GamepadVibration.GamepadVibrationController.applied > before ? "applied" : "skipped"));
        }

        // haptics on|off: the plug-in's Haptics.Enabled setting.
        public static void Haptics(string[] a) => Host.Option("Haptics", "Enabled", (a[0] == "on").ToString());
    }
}
