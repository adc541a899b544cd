// Stand-in for the Wwise sound engine the game uses (AkSoundEngine and its types). Events are
// posted through real, patchable PostEvent methods and recorded; there is no mixer, so an extra
// output route or device capture is refused plainly (AK_NotImplemented).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2 }

public enum AkAudioDeviceState { AkDeviceState_Active = 1 }

public class AkChannelConfig
{
    public uint uNumChannels;
    public static AkChannelConfig Standard(uint mask)
    {
        uint n = 0;
        for (uint m = mask; m != 0; m >>= 1) n += m & 1;
        return new AkChannelConfig { uNumChannels = n };
    }
}

public class AkOutputSettings
{
    public string audioDeviceShareset; public uint idDevice; public AkChannelConfig channelConfig;
    public AkOutputSettings(string shareset, uint device, AkChannelConfig config) { audioDeviceShareset = shareset; idDevice = device; channelConfig = config; }
}

public class AkCallbackInfo { }
public class AkDurationCallbackInfo : AkCallbackInfo { public float fEstimatedDuration; }
public enum AkCallbackType { AK_EndOfEvent = 1, AK_Duration = 8 }

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

public static class AkSoundEngine
{
    // What the game posted and the engine played, for the host to read.
    public static readonly List<string> Played = new List<string>();
    static uint nextPlaying = 1;

    public static bool IsInitialized() => true;

    // Wwise's ids: 32-bit FNV-1 of the lower-case name.
    public static uint GetIDFromString(string name)
    {
        uint h = 2166136261u;
        foreach (byte c in Encoding.ASCII.GetBytes(name.ToLowerInvariant())) h = (h * 16777619u) ^ c;
        return h;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => Play(in_pszEventName);
    /// <summary>
    /// The flags, callback and cookie are ignored: no end-of-event or duration callback ever comes.
    /// Wwise calls back as the flags ask.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie) => Play(in_pszEventName);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(string in_pszEventName, ulong in_gameObjectID) => Play(in_pszEventName);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID) => Play("#" + in_eventID);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie) => Play("#" + in_eventID);

    static uint Play(string name) { lock (Played) Played.Add(name); return nextPlaying++; }

    public static void StopPlayingID(uint id) { lock (Played) Played.Add("stop " + id); }
    public static AKRESULT RegisterGameObj(GameObject go, string name) => AKRESULT.AK_Success;
    public static ulong GetAkGameObjectID(GameObject go) => go ? (ulong)go.GetInstanceID() : 0;
    public static AKRESULT SetObjectPosition(GameObject go, Vector3 pos, Vector3 front, Vector3 top) => AKRESULT.AK_Success;
    public static AKRESULT SetListeners(GameObject go, ulong[] listeners, uint count) => AKRESULT.AK_Success;
    public static uint GetWindowsDeviceCount(AkAudioDeviceState state) => 0;
    public static string GetWindowsDeviceName(int index, ref uint deviceId, AkAudioDeviceState state) => null;
    public static AKRESULT AddOutput(AkOutputSettings settings, out ulong outputId, ulong[] listeners, uint count) { outputId = 0; return AKRESULT.AK_NotImplemented; }
    public static AKRESULT RemoveOutput(ulong outputId) => AKRESULT.AK_Success;
    /// <summary>
    /// Always reports two channels, the set bits of the fixed mask, whatever the output. Wwise
    /// reports the output's own layout.
    /// </summary>
    public static AkChannelConfig GetSpeakerConfiguration(ulong outputId) => AkChannelConfig.Standard(0x3u);
    public static uint GetSampleRate() => 48000;
    public static void StartDeviceCapture(ulong outputId) { }
    public static void StopDeviceCapture(ulong outputId) { }
    public static uint UpdateCaptureSampleCount(ulong outputId) => 0;
    public static uint GetCaptureSamples(ulong outputId, float[] buffer, uint count) => 0;
    public static AKRESULT SetOutputVolume(ulong outputId, float volume) => AKRESULT.AK_Success;
    public static AKRESULT SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float volume) => AKRESULT.AK_Success;
}

namespace AK.Wwise { public class Event { } }
