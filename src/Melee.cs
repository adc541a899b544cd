/*
 * Forwards two game events to the plugin instance: the start of a melee swing, whose postfix is
 * applied by hand, and the chef catching back its own projectile, applied by attribute; exceptions
 * are swallowed.
 */
using EntityStates;
using EntityStates.Croco;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace DualSenseRain
{
    internal static class MeleeSwingPatches
    {
        internal static void SwingPostfix(EntityState __instance)
        {
            try { Plugin.Instance?.OnMeleeSwing(__instance); } catch { }
        }
    }

    internal static class ChefPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ChefController), "RemoveLocalProjectileReference")]
        private static void CatchPostfix(ChefController __instance)
        {
            try { Plugin.Instance?.OnChefCatch(__instance); } catch { }
        }
    }
}
