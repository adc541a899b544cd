/*
 * Harmony patches that turn game calls into plugin events: shots, skills, state changes, UI,
 * footsteps, camera look input, blasts, pickups, purchases and achievements. Postfixes forward to
 * Plugin.Instance inside try blocks that swallow errors. The Rewired patches merge touchpad
 * presses into the local player's button results. The vibration prefixes can skip the game's own
 * rumble. A character-select coroutine rebuilds button glyphs over several frames. The reload
 * postfixes for a controller type found by name are applied from PatchByHand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace DualSenseRain
{
    /// <summary>
    /// Both postfixes call OnLocalShot for every shot, and that method filters by owner.
    /// </summary>
    internal static class ShotPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(BulletAttack), nameof(BulletAttack.Fire), new[] { typeof(BulletAttack.FireArgs) })]
        private static void BulletFirePostfix(BulletAttack __instance)
        {
            try { Plugin.Instance?.OnLocalShot(__instance.owner); } catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RoR2.Projectile.ProjectileManager), "FireProjectile", new[] { typeof(RoR2.Projectile.FireProjectileInfo) })]
        private static void ProjectileFirePostfix(RoR2.Projectile.FireProjectileInfo fireProjectileInfo)
        {
            try
            {
                // Every projectile gives the shot kick; only this body's projectiles also play the
                // throw cue.
                Plugin.Instance?.OnLocalShot(fireProjectileInfo.owner);
                var body = Plugin.Instance != null ? LocalUserManager.GetFirstLocalUser()?.cachedBody : null;
                if (body && fireProjectileInfo.owner == body.gameObject)
                    Plugin.Instance.OnLocalProjectile(fireProjectileInfo);
            }
            catch { }
        }
    }

    internal static class Patches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(EntityStates.Railgunner.Reload.Reloading), "AttemptBoost")]
        private static void RailgunBoostPostfix(EntityStates.Railgunner.Reload.Reloading __instance, bool __result)
        {
            try { Plugin.Instance?.OnRailgunBoost(__instance, __result); } catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GenericSkill), "OnExecute")]
        private static void OnExecutePostfix(GenericSkill __instance)
        {
            try { Plugin.Instance?.OnSkillExecuted(__instance); } catch { }
        }

        /// <summary>
        /// Touch-held actions are added to the real result; id 19 is handled the way the name
        /// patches below handle "info", so while suppression is on it reads false even when
        /// pressed.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Rewired.Player), "GetButton", new[] { typeof(int) })]
        private static void GetButtonPostfix(Rewired.Player __instance, int actionId, ref bool __result)
        {
            var plugin = Plugin.Instance;
            // Only the local input player's queries are altered.
            if (plugin == null || __instance != Plugin.LocalInputPlayer) return;
            if (actionId == 19 && plugin.TouchSuppressInfo) { __result = false; return; }
            if (!__result && plugin.TouchHeld(actionId)) __result = true;
        }

        /// <summary>
        /// Only ever turns a false result true with a touch press and never clears a true one.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Rewired.Player), "GetButtonDown", new[] { typeof(int) })]
        private static void GetButtonDownPostfix(Rewired.Player __instance, int actionId, ref bool __result)
        {
            if (__result) return;
            var plugin = Plugin.Instance;
            if (plugin == null || __instance != Plugin.LocalInputPlayer) return;
            if (plugin.TouchDown(actionId)) __result = true;
        }

        /// <summary>
        /// Only "info" is touched; queries for every other name return the game's result.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Rewired.Player), "GetButton", new[] { typeof(string) })]
        private static void GetButtonNamePostfix(Rewired.Player __instance, string actionName, ref bool __result)
        {
            if (actionName != "info") return;
            var plugin = Plugin.Instance;
            if (plugin == null || __instance != Plugin.LocalInputPlayer) return;
            if (plugin.TouchSuppressInfo) { __result = false; return; }
            if (plugin.TouchHeld(19)) __result = true;
        }

        /// <summary>
        /// Other names gain touch presses by name; "info" follows the same suppress-or-press rule
        /// as id 19.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Rewired.Player), "GetButtonDown", new[] { typeof(string) })]
        private static void GetButtonDownNamePostfix(Rewired.Player __instance, string actionName, ref bool __result)
        {
            var plugin = Plugin.Instance;
            if (actionName != "info")
            {
                if (!__result && plugin != null && plugin.TouchDownName(actionName) && __instance == Plugin.LocalInputPlayer)
                    __result = true;
                return;
            }
            if (plugin == null || __instance != Plugin.LocalInputPlayer) return;
            if (plugin.TouchSuppressInfo) { __result = false; return; }
            if (plugin.TouchDown(19)) __result = true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MPButton), "OnSelect")]
        private static void UiSelectPostfix(UnityEngine.EventSystems.BaseEventData eventData)
        {
            try { Plugin.Instance?.OnUiSelect(eventData); } catch { }
        }

        /// <summary>
        /// Hover counts as a select only for interactable buttons; both routes share the per-frame
        /// limit in OnUiSelect.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MPButton), "OnPointerEnter")]
        private static void UiHoverPostfix(MPButton __instance)
        {
            try
            {
                if (__instance && __instance.IsInteractable())
                    Plugin.Instance?.OnUiSelect(null);
            }
            catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MPButton), "InvokeClick")]
        private static void UiInvokeClickPostfix(MPButton __instance)
        {
            try { Plugin.Instance?.OnUiClick(__instance); } catch { }
        }

        /// <summary>
        /// Both click routes go through OnUiClick, which allows one click pulse per frame.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(HGButton), "OnClickCustom")]
        private static void UiClickPostfix(HGButton __instance)
        {
            try { Plugin.Instance?.OnUiClick(__instance); } catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(FootstepHandler), "Footstep", new[] { typeof(string), typeof(GameObject) })]
        private static void FootstepPostfix(FootstepHandler __instance)
        {
            try { Plugin.Instance?.OnFootstep(__instance); } catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(EntityStateMachine), "SetState")]
        private static void SetStatePostfix(EntityStateMachine __instance, EntityStates.EntityState newState)
        {
            try { Plugin.Instance?.OnStateEntered(__instance, newState); } catch { }
        }

        /// <summary>
        /// Gyro and aim assist each get their own try, so an error in one still lets the other add
        /// its input.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(RoR2.CameraModes.CameraModePlayerBasic), "CollectLookInputInternal")]
        private static void CollectLookPostfix(ref RoR2.CameraModes.CameraModeBase.CameraModeContext context, ref RoR2.CameraModes.CameraModeBase.CollectLookInputResult output)
        {
            try { Plugin.Instance?.ApplyGyro(ref context, ref output.lookInput); } catch { }
            try { Plugin.Instance?.ApplyAimAssist(ref context, ref output.lookInput); } catch { }
        }

        /// <summary>
        /// Returning false skips the game's method; with no plugin instance, the game's vibration
        /// runs.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(RoR2.GamepadVibration.GamepadVibrationController), "ApplyVibration")]
        private static bool ApplyVibrationPrefix()
        {
            return !(Plugin.Instance?.SuppressGameVibration ?? false);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(RoR2.GamepadVibration.GamepadVibrationController), "StopVibration")]
        private static bool StopVibrationPrefix()
        {
            return !(Plugin.Instance?.SuppressGameVibration ?? false);
        }
    }

    internal static class ExtraPatches
    {
        /// <summary>
        /// Reflection handles looked up on first use; if the method isn't found, the lookup repeats
        /// on later calls and the sync does nothing.
        /// </summary>
        private static MethodInfo canAccept;
        private static FieldInfo couldAccept;

        /// <summary>
        /// A coroutine needs a MonoBehaviour, so the relayout runs on the plugin object.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterSelectController), "OnEnable")]
        private static void CharSelectPostfix(CharacterSelectController __instance)
        {
            try
            {
                if (Plugin.Instance && __instance)
                    Plugin.Instance.StartCoroutine(RelayoutLater(__instance.transform as RectTransform));
            }
            catch { }
        }

        /// <summary>
        /// Turns off the active previous/next glyph objects and returns them so the caller can turn
        /// them back on.
        /// </summary>
        private static List<GameObject> HideHints(RectTransform root)
        {
            var hidden = new List<GameObject>();
            try
            {
                foreach (var ev in root.GetComponentsInChildren<HGGamepadInputEvent>(false))
                {
                    if (ev.enabledObjectsIfActive == null) continue;
                    foreach (var g in ev.enabledObjectsIfActive)
                    {
                        if (g && g.activeSelf && (g.name == "PreviousGlyph" || g.name == "NextGlyph"))
                        {
                            g.SetActive(false);
                            hidden.Add(g);
                        }
                    }
                }
            }
            catch { }
            return hidden;
        }

        /// <summary>
        /// For each active input event, shows or hides its objects according to CanAcceptInput and
        /// copies that result into the couldAcceptInput field.
        /// </summary>
        private static void SyncGamepadHints(RectTransform root)
        {
            try
            {
                var t = typeof(HGGamepadInputEvent);
                if (canAccept == null)
                {
                    canAccept = t.GetMethod("CanAcceptInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    couldAccept = t.GetField("couldAcceptInput", BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (canAccept == null) return;
                foreach (var ev in root.GetComponentsInChildren<HGGamepadInputEvent>(false))
                {
                    if (ev.enabledObjectsIfActive == null || ev.enabledObjectsIfActive.Length == 0) continue;
                    bool accept = (bool)canAccept.Invoke(ev, null);
                    foreach (var g in ev.enabledObjectsIfActive)
                        if (g && g.activeSelf != accept) g.SetActive(accept);
                    couldAccept?.SetValue(ev, accept);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs three passes, stopping as soon as the root is destroyed. Each pass waits frames,
        /// raises bindings-changed, destroys sub-meshes whose sprite asset and parent text match
        /// the two glyph-set markers, rebuilds text meshes and layout, syncs hints, hides the
        /// previous/next glyphs for two frames, then waits 0.25 s of real time.
        /// </summary>
        private static IEnumerator RelayoutLater(RectTransform root)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                yield return null;
                yield return null;
                if (!root) yield break;
                try { InputBindingDisplayController.onBindingsChanged?.Invoke(); } catch { }
                yield return null;
                if (!root) yield break;
                try
                {
                    foreach (var sub in root.GetComponentsInChildren<TMPro.TMP_SubMeshUI>(true))
                    {
                        var text = sub.textComponent;
                        if (sub.spriteAsset && sub.spriteAsset.name.IndexOf("Xbox", StringComparison.OrdinalIgnoreCase) >= 0
                            && text && text.text != null && text.text.IndexOf("PS5", StringComparison.Ordinal) >= 0)
                            UnityEngine.Object.Destroy(sub.gameObject);
                    }
                }
                catch { }
                yield return null;
                if (!root) yield break;
                try
                {
                    foreach (var tmp in root.GetComponentsInChildren<TMPro.TextMeshProUGUI>(false))
                        tmp.ForceMeshUpdate(false, false);
                    Canvas.ForceUpdateCanvases();
                    UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(root);
                }
                catch { }
                SyncGamepadHints(root);
                var hidden = HideHints(root);
                yield return null;
                yield return null;
                foreach (var g in hidden)
                    if (g) g.SetActive(true);
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BlastAttack), "Fire")]
        private static void BlastPostfix(BlastAttack __instance)
        {
            try { Plugin.Instance?.OnBlast(__instance); } catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PickupDropletController), "CreatePickupDroplet", new[] { typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3) })]
        private static void DropletPostfix(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position)
        {
            try { Plugin.Instance?.OnDroplet(pickupInfo.pickup.pickupIndex, position); } catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RoR2.PurchaseInteraction), nameof(RoR2.PurchaseInteraction.OnInteractionBegin))]
        private static void PurchasePostfix(RoR2.PurchaseInteraction __instance, RoR2.Interactor activator)
        {
            try { Plugin.Instance?.OnPurchase(__instance, activator); } catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RoR2.UserAchievementManager), nameof(RoR2.UserAchievementManager.GrantAchievement))]
        private static void AchievementPostfix()
        {
            try { Plugin.Instance?.OnAchievement(); } catch { }
        }

        /// <summary>
        /// Quality comes from GetReloadQuality by reflection; if that method is missing, quality is
        /// 0, which OnModReloadQuality treats as a failure.
        /// </summary>
        internal static void SniperReloadPostfix(object __instance)
        {
            try
            {
                if (!(__instance is UnityEngine.Component c) || !c) return;
                var m = HarmonyLib.AccessTools.Method(__instance.GetType(), "GetReloadQuality");
                var q = m != null ? Convert.ToInt32(m.Invoke(__instance, null)) : 0;
                Plugin.Instance?.OnModReloadQuality(c, q, false);
            }
            catch { }
        }

        internal static void SniperReloadBrPostfix(object __instance, bool forceFail)
        {
            try
            {
                if (!(__instance is UnityEngine.Component c) || !c) return;
                var t = __instance.GetType();
                if (forceFail) { Plugin.Instance?.OnModReloadQuality(c, 0, true); return; }
                // A missing field gives null, which the pattern reads as not failed; a failed
                // reload reports quality 0.
                var fail = HarmonyLib.AccessTools.Field(t, "failedReload")?.GetValue(__instance) is true;
                var m = HarmonyLib.AccessTools.Method(t, "GetReloadQuality");
                var q = fail ? 0 : (m != null ? Convert.ToInt32(m.Invoke(__instance, null)) : 0);
                Plugin.Instance?.OnModReloadQuality(c, q, false);
            }
            catch { }
        }

        internal static void SniperReloadStartPostfix(object __instance)
        {
            try { Plugin.Instance?.OnSniperReloadStart(__instance as UnityEngine.Component); }
            catch { }
        }
    }
}
