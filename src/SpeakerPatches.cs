/*
 * Installs Harmony hooks on five AkSoundEngine.PostEvent overloads: a string or uint event with a
 * GameObject, each with and without callback parameters, and a string with a ulong. Every prefix
 * clears GameSpeaker.Claimed, reports the event to GameSpeaker.Instance with any exceptions
 * swallowed, and then lets TakeOver decide whether the original call runs.
 */
using HarmonyLib;
using UnityEngine;

namespace DualSenseRain
{
    /// <summary>
    /// Весь звук игры проходит через AkSoundEngine.PostEvent. Каждое событие передаётся
    /// GameSpeaker; если он забирает звук себе, игровое воспроизведение отменяется.
    /// Вызовы с callback не отменяются, а глушатся сразу после запуска, чтобы callback отработал.
    /// </summary>
    internal static class SpeakerPatches
    {
        /// <summary>
        /// Returning false skips PostEvent and hands the caller playing ID 0.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
            new[] { typeof(string), typeof(GameObject) })]
        private static bool NamedPrefix(string in_pszEventName, GameObject in_gameObjectID, ref uint __result)
        {
            GameSpeaker.Claimed = false;
            try { GameSpeaker.Instance?.OnNamed(in_pszEventName, in_gameObjectID); } catch { }

            if (!GameSpeaker.TakeOver()) return true;

            __result = 0;
            return false;
        }

        /// <summary>
        /// Harmony passes the parameters as __args in declared order, so index 3 is the callback.
        /// When TakeOver claims the sound and there is no callback, the call is skipped. When there
        /// is a callback, the original runs and __state stays true for the postfix.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
            new[] { typeof(string), typeof(GameObject), typeof(uint), typeof(AkCallbackManager.EventCallback), typeof(object) })]
        private static bool NamedCbPrefix(object[] __args, ref uint __result, out bool __state)
        {
            GameSpeaker.Claimed = false;
            try { GameSpeaker.Instance?.OnNamed(__args[0] as string, __args[1] as GameObject); } catch { }
            __state = GameSpeaker.TakeOver();
            if (!__state || __args[3] != null) return true;
            // Harmony still runs postfixes after a prefix skips the original, so __state is
            // cleared to keep the postfix from acting on this call.
            __state = false;
            __result = 0;
            return false;
        }
        /// <summary>
        /// Stops the sound the original just started, using the playing ID it returned; an ID of 0
        /// means nothing was started.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
            new[] { typeof(string), typeof(GameObject), typeof(uint), typeof(AkCallbackManager.EventCallback), typeof(object) })]
        private static void NamedCbPostfix(uint __result, bool __state)
        {
            if (__state && __result != 0)
            {
                try { AkSoundEngine.StopPlayingID(__result); } catch { }
            }
        }

        /// <summary>
        /// This overload carries no GameObject, so OnNamed receives null.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
            new[] { typeof(string), typeof(ulong) })]
        private static bool NamedGlobalPrefix(string in_pszEventName, ref uint __result)
        {
            GameSpeaker.Claimed = false;
            try { GameSpeaker.Instance?.OnNamed(in_pszEventName, null); } catch { }

            if (!GameSpeaker.TakeOver()) return true;

            __result = 0;
            return false;
        }

        /// <summary>
        /// Звук по числовому ID, а не по имени.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
            new[] { typeof(uint), typeof(GameObject) })]
        private static bool IdPrefix(uint in_eventID, GameObject in_gameObjectID, ref uint __result)
        {
            GameSpeaker.Claimed = false;
            try { GameSpeaker.Instance?.OnId(in_eventID, in_gameObjectID); } catch { }
            if (!GameSpeaker.TakeOver()) return true;

            __result = 0;
            return false;
        }

        /// <summary>
        /// Same flow as NamedCbPrefix for numeric events; the unboxing cast of __args[0] sits
        /// inside the try with the notification.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
            new[] { typeof(uint), typeof(GameObject), typeof(uint), typeof(AkCallbackManager.EventCallback), typeof(object) })]
        private static bool IdCbPrefix(object[] __args, ref uint __result, out bool __state)
        {
            GameSpeaker.Claimed = false;
            try { GameSpeaker.Instance?.OnId((uint)__args[0], __args[1] as GameObject); } catch { }
            __state = GameSpeaker.TakeOver();
            if (!__state || __args[3] != null) return true;
            __state = false;
            __result = 0;
            return false;
        }
        /// <summary>
        /// Counterpart of NamedCbPostfix for the numeric-ID callback overload.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
            new[] { typeof(uint), typeof(GameObject), typeof(uint), typeof(AkCallbackManager.EventCallback), typeof(object) })]
        private static void IdCbPostfix(uint __result, bool __state)
        {
            if (__state && __result != 0)
            {
                try { AkSoundEngine.StopPlayingID(__result); } catch { }
            }
        }
    }
}
