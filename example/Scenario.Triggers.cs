// Scenario verbs for the triggers and the skill feel: shots, attack speed, pause, melee swings,
// the CHEF catch, the Railgunner boost and the other mod's reload controller.
using EntityStates;
using RoR2;
using UnityEngine;

namespace Example
{
    public static partial class Scenario
    {
        // shot: the local body fires a bullet.
        public static void Shot(string[] a) => new BulletAttack { owner = Host.Body.gameObject }.Fire();

        // projectile: the local body fires a projectile.
        public static void Projectile(string[] a)
            => RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo { owner = Host.Body.gameObject });

        // attackspeed X: the body's attack speed.
        public static void AttackSpeed(string[] a) => Host.Body.attackSpeed = F(a[0]);

        // pause on|off: the pause menu.
        public static void Pause(string[] a) => PauseManager.isPaused = a[0] == "on";

        // swing STATE: the Weapon machine enters a melee state of that name and its swing begins
        // (the first line that names the state must be this one, so that it is made a melee state).
        public static void Swing(string[] a)
        {
            var st = (BasicMeleeAttack)System.Activator.CreateInstance(States.Get(a[0], typeof(BasicMeleeAttack)));
            Host.Machines["Weapon"].SetState(st);
            st.BeginMeleeAttackEffect();
        }

        // catch: CHEF catches his cleaver.
        public static void Catch(string[] a)
        {
            var c = Host.Body.GetComponent<ChefController>() ?? Host.Body.gameObject.AddComponent<ChefController>();
            c.RemoveLocalProjectileReference();
        }

        // boost good|bad: the Railgunner's reload enters the Weapon machine and attempts its boost,
        // which lands or fails.
        public static void Boost(string[] a)
        {
            var st = new EntityStates.Railgunner.Reload.Reloading { boostLands = a[0] == "good" };
            Host.Machines["Weapon"].SetState(st);
            st.AttemptBoost();
        }

        // modreload start|bad|good|perfect|fail: the other mod's reload bar starts or ends.
        public static void ModReload(string[] a)
        {
            var c = Host.Body.GetComponent<SniperClassic.ReloadController>() ?? Host.Body.gameObject.AddComponent<SniperClassic.ReloadController>();
            if (a[0] == "start") c.EnableReloadBar(1f);
            else if (a[0] == "fail") c.ReloadBR(0f, true);
            else { c.quality = a[0] == "perfect" ? 2 : a[0] == "good" ? 1 : 0; c.Reload(0f); }
        }
    }
}
