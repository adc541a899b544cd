/*
 * Routes game sound events into a controller speaker through Wwise, or falls back to mod-made
 * sounds when no route works. Start builds a queue of candidate outputs and NextRoute adds them
 * one at a time with device capture. Pump, called repeatedly, reads the capture, posts a test
 * click and either accepts the route, possibly after calibrating the main-speaker copy, or moves
 * on after silence. Once Ready, OnNamed and OnId repost chosen events onto three private emitters
 * whose levels SetVolume sets. Before that, allowed events go through PlayFallback, which raises
 * the static Claimed flag that TakeOver and AfterPost consume to silence the speaker copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AK.Wwise;
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DualSenseRain
{
    /// <summary>
    /// The constructor stores each new instance in the static Instance field, so the most recently
    /// constructed one is the one reachable there.
    /// </summary>
    internal sealed class GameSpeaker
    {
        public static GameSpeaker Instance;

        /// <summary>
        /// One candidate output. Make builds the Wwise output settings only when the route is
        /// tried. Push keeps capture running after acceptance so Pump can feed Sink. Calibrate runs
        /// the volume-drop check before accepting. Label goes into logs and becomes DeviceName.
        /// </summary>
        private sealed class RouteTry
        {
            public string Label;
            public Func<AkOutputSettings> Make;
            public bool Push;
            public bool DiagOnly;
            public bool Calibrate;
        }

        /// <summary>
        /// Set only by Accept and cleared by Finish and Dispose. It gates SetVolume, the reposting
        /// in Play, OnNamed and OnId, and the early return in Start.
        /// </summary>
        public bool Ready { get; private set; }
        public string DeviceName { get; private set; }
        public int Attempts { get; private set; }

        /// <summary>
        /// The listener and the three emitters are created once in Start and kept across scene
        /// loads. AddOutput attaches each tried output to this listener alone, and every emitter is
        /// bound only to it.
        /// </summary>
        private GameObject listener;
        private GameObject uiEmitter;
        private GameObject bodyEmitter;
        private GameObject hitEmitter;
        private ulong listenerId;
        /// <summary>
        /// Output of the route currently under test or accepted; it is overwritten by each
        /// AddOutput in NextRoute.
        /// </summary>
        private ulong outputId;

        /// <summary>
        /// PlayFallback returns at once unless FallbackEnabled is true and Fallback is non-null;
        /// the sound itself is requested through RealSound.
        /// </summary>
        public ToneSynth Fallback;
        public bool FallbackEnabled;

        /// <summary>
        /// Stops EnsureIds from calling InitIds on every event; it is reset when InitIds throws, so
        /// the next event retries.
        /// </summary>
        private bool idsTried;

        /// <summary>
        /// Receives the mono buffer, its sample count, channel count 1 and the sample rate. Push
        /// routes are queued only if this is set when BuildRoutes runs.
        /// </summary>
        public Action<float[], int, int, int> Sink;
        private bool calibrating;
        private float calibStart;
        private float peakBeforeDrop;
        private float peakAfterDrop;
        /// <summary>
        /// Route being tested or accepted; NextRoute takes it from the front of routes.
        /// </summary>
        private RouteTry route;
        private bool testing;
        private bool capturing;
        /// <summary>
        /// True only for an accepted Push route; Pump then deplanarizes each captured chunk and
        /// hands it to Sink.
        /// </summary>
        private bool pushing;
        private float testStart;
        private float testPeak;
        private float lastReport;
        private int testPosts;
        /// <summary>
        /// Set by NoteBlock when the block layout cannot be worked out; Pump consumes it once and
        /// ends the whole search.
        /// </summary>
        private bool failLayout;
        /// <summary>
        /// Posted on uiEmitter by PostTest during each route test; it is also in UiEvents.
        /// </summary>
        private const string TestEvent = "Play_UI_menuClick";

        /// <summary>
        /// PlayFallback calls this with the event name. A true result means the controller played
        /// it, which sets Claimed and records the name in lastOk.
        /// </summary>
        public static Func<string, bool> RealSound;
        /// <summary>
        /// Called through Local for events on the local player's body, with the name, or with null
        /// and the id when only the id is known.
        /// </summary>
        public static Func<string, uint, bool> LocalSound;
        /// <summary>
        /// A single shared flag set whenever a sound has been taken by the controller. TakeOver and
        /// AfterPost read it and reset it, so it covers only the most recent claim.
        /// </summary>
        public static bool Claimed;
        /// <summary>
        /// True only while Play runs the fallback path; it only changes the log text in
        /// PlayFallback.
        /// </summary>
        private static bool FromMod;
        /// <summary>
        /// Raised for every named event not posted on this class's own objects; exceptions from
        /// handlers are swallowed.
        /// </summary>
        public static Action<string, GameObject> AnyEvent;
        /// <summary>
        /// Set elsewhere together with LastLocalBlastAt. OnNamed reposts explosion-like events from
        /// other objects within 10 units of this point and 0.4 s of that time.
        /// </summary>
        public static Vector3 LastLocalBlastPos;
        /// <summary>
        /// When false, TakeOver and AfterPost never silence anything, even if Claimed is set.
        /// </summary>
        public static bool OnlyInController = true;

        /// <summary>
        /// Defaults to a no-op, so logging needs no null check before a handler is assigned.
        /// </summary>
        public static Action<string> Log = _ => { };

        /// <summary>
        /// Key is the lowercased name, or the id as text. The value is the time of the last
        /// LocalSound attempt, stored negated when that attempt failed.
        /// </summary>
        private static readonly Dictionary<string, float> lastLocal = new Dictionary<string, float>();

        /// <summary>
        /// Deduplicates within 0.12 s. A repeat returns whether the earlier attempt succeeded,
        /// without calling LocalSound again. Example: success at 10.00 stores 10.00, so a repeat at
        /// 10.05 returns true; a failure stores -10.00, so the repeat returns false. After 0.12 s
        /// LocalSound is tried again.
        /// </summary>
        private static bool Local(string name, uint id)
        {
            // OnId passes a null name, so the id becomes the key; names are keyed without regard
            // to case.
            string key = name != null ? name.ToLowerInvariant() : id.ToString();
            float now = Time.unscaledTime;
            if (lastLocal.TryGetValue(key, out float t) && now - t < 0.12f)
                return t > 0f;
            bool ok = LocalSound(name, id);
            lastLocal[key] = ok ? now : -now;
            if (ok && Plugin.Verbose) Log("Динамик: свой звук «" + (name ?? id.ToString()) + "».");
            return ok;
        }
        /// <summary>
        /// Gates both the local-skill and the nearby-blast reposting in OnNamed.
        /// </summary>
        public bool SkillSounds = true;
        /// <summary>
        /// Wwise ids of UiEvents from GetIDFromString; hashing the names lets OnId match events
        /// that arrive only as ids.
        /// </summary>
        private readonly HashSet<uint> uiIds = new HashSet<uint>();

        /// <summary>Когда последний раз воспроизводился id — некоторые события (UI_*) шлют часто.</summary>
        private readonly Dictionary<uint, float> lastPlayed = new Dictionary<uint, float>();

        /// <summary>
        /// Wwise ids of HitEvents, matched the same way as uiIds.
        /// </summary>
        private readonly HashSet<uint> hitIds = new HashSet<uint>();

        /// <summary>
        /// When false, hit events are neither reposted in OnNamed nor in OnId; before Ready they
        /// still reach PlayFallback.
        /// </summary>
        public bool HitSounds = true;
        /// <summary>Для запасного пути: имя события по id, чтобы воспроизвести звук в геймпаде.</summary>
        private readonly Dictionary<uint, string> idNames = new Dictionary<uint, string>();

        /// <summary>Когда сыграл запасной звук — не даём бить трещоткой.</summary>
        private readonly Dictionary<string, float> lastFallback = new Dictionary<string, float>();
        /// <summary>
        /// Keys whose last RealSound call succeeded. A repeat of such a key within the 0.12 s
        /// window sets Claimed again, so the repeat's speaker copy is silenced too.
        /// </summary>
        private readonly HashSet<string> lastOk = new HashSet<string>();

        /// <summary>
        /// Reposted on uiEmitter once Ready. Before that they go to PlayFallback, where only names
        /// passing IsAllowed reach RealSound.
        /// </summary>
        private static readonly string[] UiEvents = {
            // Основные клики и выбор.
            "Play_UI_menuClick", "Play_UI_menuHover", "Play_UI_menuBack",

            // Предметы: подбор, принтер, бандолер, Hex, Cursed.
            "Play_UI_item_pickup", "Play_UI_item_spawn_tier1", "Play_UI_item_spawn_tier2",
            "Play_UI_item_spawn_tier3", "Play_UI_item_land_tier1", "Play_UI_item_land_tier2",
            "Play_UI_item_land_tier3", "Play_UI_item_land_command", "Play_wTier2Drop",
            "Play_UI_chest_unlock", "Play_UI_barrel_open", "Play_UI_rustedLockbox_open",
            "Play_UI_lunarCache_open", "Play_UI_obj_casinoChest_open",
            "Play_UI_monsterLogDrop", "Play_UI_artifactKey_spawn",
            "Play_UI_coin", "Play_ui_lunar_coin_drop", "Play_UI_insufficient_funds",

            // Достижения и награды.
            "Play_UI_achievementUnlock", "Play_UI_achievementUnlock_enhanced",
            "Play_Achievement", "Play_UI_equipment_activate", "Play_UI_cooldownRefresh",
            "Play_UI_skill_unlock",

            // Игрок и ключевые состояния.
            "Play_UI_levelUp_player", "Play_UI_shrineActivate",
            "Play_UI_teleporter_event_complete", "Play_ui_teleporter_activate",
            "Play_UI_artifactSelect", "Play_UI_artifactDeselect",

            // Принтер.
            "Play_UI_3D_printer_selectItem", "Play_UI_3D_printer_itemIntoPrinter",

            "Play_UI_conversion_item", "Play_UI_conversion_void",
            "Play_UI_commandHUD_select", "Play_UI_commandHUD_appear",
            "Play_UI_podBlastDoorOpen", "Play_UI_podImpact", "Play_ui_player_death", "Play_item_proc_bandolierPickup", "Play_DLC4_System_Medal_Bronze", "Play_DLC4_System_Medal_Silver", "Play_DLC4_System_Medal_Gold",

            // Полезные UI-хиты.
            "Play_UI_chatMessage", "Play_UI_takeDamage", "Play_UI_xp_gain", "Play_UI_charTeleport", "Play_UI_teleport_off_map", "Play_UI_HUD_unfold", "Play_UI_podImpactPre", "Play_UI_podSteamBurst", "Play_UI_tripleChestShutter", "Play_UI_obj_casinoChest_swap", "Play_UI_obj_casinoChest_expire", "Play_UI_3D_printer_process", "Play_UI_monsterLogLand",

            "Play_UI_arenaMode_wave_start", "Play_UI_arenaMode_wave_startBoss",
            "Play_UI_arenaMode_wave_complete", "Play_UI_arenaMode_coundown321",
            "Play_UI_arenaMode_coundownMain", "Play_UI_arenaMode_portal_open",
            "Play_UI_arenaMode_voidCollapse_appear",
            "Play_UI_arenaMode_voidCollapse_select",

            "Play_env_teleporter_active_button",

            // Hex и Cursed.
            "Play_Hex_Item_Land", "Play_Hex_Item_Pickup",
            "Play_System_CursedItem_Active_Start", "Play_CursedBook_Pickup",
            "Play_CursedBook_Open", "Play_CursedBook_Close",
            "Play_DLC4_Inter_CurseShrine_Open", "Play_DLC4_Inter_CurseShrine_Accept",
            "Play_DLC4_Inter_CurseShrine_Reroll", "Play_Item_Cursed_SoulJar_Pickup",

            // Прочие полезные события.
            "Play_item_proc_extraLife", "Play_item_void_extraLife",
            "Play_item_use_healAndRevive_activate", "Play_drone_repair"
        };

        /// <summary>
        /// Reposted on hitEmitter with a 0.05 s per-id gap when HitSounds is on.
        /// </summary>
        private static readonly string[] HitEvents = { "Play_UI_hit", "Play_UI_crit" };

        /// <summary>
        /// Output volume kept when calibration finds that the capture follows the main-speaker
        /// level. It is clamped to 0.003 … 1 and CaptureGain becomes its inverse, so the default
        /// 0.01 gives a gain of 100.
        /// </summary>
        public float PcCopyVolume = 0.01f;

        /// <summary>
        /// Multiplied into every mono sample in Deplanarize; NextRoute resets it to 1 for each
        /// route.
        /// </summary>
        public float CaptureGain = 1f;
        // The output volume the route was accepted with; SetVolume sends it again.
        private float outputVolume = 1f;

        // Проверка и захват.
        private float detectAt = -1f;
        /// <summary>
        /// Queue consumed from the front by NextRoute; routes that fail are never retried.
        /// </summary>
        private readonly List<RouteTry> routes = new List<RouteTry>();
        private float testDuration = -1f;
        private int captureChannels = 1;
        private int captureRate = 48000;
        /// <summary>
        /// One GetCaptureSamples call reads at most this many samples. monoBuf has the same size
        /// because the mono output is never longer than its input.
        /// </summary>
        private readonly float[] captureBuf = new float[24576];
        private readonly float[] monoBuf = new float[24576];
        private readonly List<string> routeLog = new List<string>();
        /// <summary>
        /// A value of -1 means not set yet, so the first SetVolume always applies; Accept uses 0.8
        /// for the UI level while lastUiVol is unset.
        /// </summary>
        private float lastUiVol = -1f, lastBodyVol = -1f, lastHitVol = -1f;

        public GameSpeaker()
        {
            Instance = this;
        }

        private void EnsureIds()
        {
            // Only one attempt runs until it throws; after that idsTried is cleared so a later
            // event tries again.
            if (uiIds.Count > 0 || idsTried) return;
            idsTried = true;
            try { InitIds(); } catch { idsTried = false; }
        }

        /// <summary>
        /// Fills uiIds and hitIds, and idNames maps each id back to its name so OnId can hand a
        /// name to PlayFallback.
        /// </summary>
        private void InitIds()
        {
            if (uiIds.Count > 0) return;
            foreach (string n in UiEvents) { uint id = AkSoundEngine.GetIDFromString(n); uiIds.Add(id); idNames[id] = n; }
            foreach (string n in HitEvents) { uint id = AkSoundEngine.GetIDFromString(n); hitIds.Add(id); idNames[id] = n; }
        }

        /// <summary>
        /// Set together with Ready in Accept and cleared in Finish; Dispose leaves it unchanged.
        /// </summary>
        public bool Verified { get; private set; }

        /// <summary>
        /// Play id of the last test post; 0 is reported as "not started" in the silence log.
        /// </summary>
        private uint testPlayId;
        /// <summary>
        /// Total samples over all channels; the logs divide it by the channel count to show frames.
        /// </summary>
        private long captureTotal;

        /// <summary>
        /// 0 means unknown yet, a positive value is frames per channel in each planar block, and -1
        /// means detection gave up. Pump calls NoteBlock only while it is 0 and pushes only when it
        /// is positive.
        /// </summary>
        private int blockFrames;
        private long blockGcd;
        private int blockSeen;

        /// <summary>
        /// Euclid's algorithm; Gcd(x, 0) returns x, which lets NoteBlock seed the GCD with the
        /// first count.
        /// </summary>
        private static long Gcd(long a, long b)
        {
            while (b != 0) { long t = a % b; a = b; b = t; }
            return a;
        }

        /// <summary>
        /// The capture arrives in planar blocks whose size is unknown, so the GCD of several
        /// available counts estimates one block. After 8 counts it accepts the GCD if it divides
        /// evenly by the channel count into a power of two between 64 and 4096. Example: counts
        /// 2048, 1024 and 3072 with 2 channels give GCD 1024, so 512 frames per channel are
        /// accepted. After more than 120 counts without a fit it sets -1 and failLayout.
        /// </summary>
        private void NoteBlock(uint avail)
        {
            blockGcd = blockGcd == 0 ? avail : Gcd(blockGcd, avail);
            if (++blockSeen < 8) return;
            int ch = Math.Max(1, captureChannels);
            long bf = blockGcd / ch;
            // The expression (bf & (bf - 1)) == 0 is the power-of-two test.
            if (blockGcd % ch == 0 && bf >= 64 && bf <= 4096 && (bf & (bf - 1)) == 0)
            {
                blockFrames = (int)bf;
                Log("Звуки игры в динамике: блок захвата " + blockFrames + " кадров × " + ch + " кан. (по каналам).");
            }
            else if (blockSeen > 120)
            {
                // -1 keeps Pump from calling NoteBlock again and leaves pushing disabled.
                blockFrames = -1;
                Log("Звуки игры в динамике: не удалось понять раскладку захвата (НОД " + blockGcd + ", каналов " + ch + ") — включаю запасные звуки.");
                failLayout = true;
            }
        }

        /// <summary>Блоки захвата разложены по каналам — свожу их в моно.</summary>
        private int Deplanarize(int got)
        {
            // Each block of step = bf × ch samples holds channel c's bf frames at offset c × bf.
            // Each frame is summed across channels and scaled by CaptureGain / ch, which averages
            // the channels and then applies the gain. A trailing partial block is dropped.
            // Example: bf 512, ch 2 and got 3072 give 3 blocks and 1536 mono samples, where frame
            // f adds captureBuf[b + f] and captureBuf[b + 512 + f].
            int ch = Math.Max(1, captureChannels), bf = blockFrames, step = bf * ch;
            int o = 0;
            float sc = CaptureGain / ch;
            for (int b = 0; b + step <= got; b += step)
                for (int f = 0; f < bf; f++)
                {
                    float s = 0; for (int c = 0; c < ch; c++) s += captureBuf[b + c * bf + f];
                    monoBuf[o++] = s * sc;
                }
            return o;
        }

        /// <summary>Пробую добыть звуки игры в динамике геймпада.</summary>
        public bool Start(string hdDeviceName)
        {
            // Once a route is accepted, or all routes have failed, it returns Ready without
            // retrying. While a route is under test it returns false. NextRoute always returns
            // false, so success shows up only in later calls and in Ready.
            if (Ready || routesDone) return Ready;
            if (testing) return false;
            try
            {
                // Returns without marking the search done, so a later call can try again once the
                // sound engine is up.
                if (!AkSoundEngine.IsInitialized()) return false;
                InitIds();
                // The listener and the emitters are made once and survive scene loads. All of them
                // sit at the origin with the same orientation.
                if (!listener)
                {
                    listener = new GameObject("DualSenseRain_SpeakerListener");
                    UnityEngine.Object.DontDestroyOnLoad(listener);
                    AkSoundEngine.RegisterGameObj(listener, listener.name);
                    listenerId = AkSoundEngine.GetAkGameObjectID(listener);
                    AkSoundEngine.SetObjectPosition(listener, Vector3.zero, Vector3.forward, Vector3.up);
                    uiEmitter = MakeEmitter("DualSenseRain_SpeakerUI");
                    bodyEmitter = MakeEmitter("DualSenseRain_SpeakerBody");
                    hitEmitter = MakeEmitter("DualSenseRain_SpeakerHits");
                }
                // Routes are built only once; later calls continue with whatever is left in the
                // queue.
                if (!routesBuilt) { BuildRoutes(hdDeviceName); routesBuilt = true; }
                return NextRoute();
            }
            catch (Exception ex)
            {
                // Any exception here ends the search for good, since Start returns at once when
                // routesDone is set.
                routesDone = true;
                Log("Звуки игры в динамик недоступны: " + ex.Message);
                return false;
            }
        }

        private bool routesBuilt;
        private bool routesDone;

        /// <summary>
        /// Queue order: first two push routes on the system device, a mono mask and then a stereo
        /// mask, added only if Sink is set at this point. After them comes one direct route per
        /// active device whose lowercased name contains either keyword.
        /// </summary>
        private void BuildRoutes(string hdDeviceName)
        {
            if (Sink != null)
            {
                routes.Add(new RouteTry {
                    Label = "основное устройство → поток HD (моно)",
                    Make = () => new AkOutputSettings("System", 0, AkChannelConfig.Standard(0x4u)),
                    Push = true, Calibrate = true});
                routes.Add(new RouteTry {
                    Label = "основное устройство → поток HD",
                    Make = () => new AkOutputSettings("System", 0, AkChannelConfig.Standard(0x3u)),
                    Push = true, Calibrate = true});
            }

            var pads = new List<(string name, uint id, bool usedByHd)>();
            // Active Windows audio devices only; disabled or unplugged ones are never tried.
            uint count = AkSoundEngine.GetWindowsDeviceCount(AkAudioDeviceState.AkDeviceState_Active);
            for (int i = 0; i < count; i++)
            {
                uint deviceId = 0;
                // A null name becomes empty, which matches neither keyword and is skipped.
                string deviceName = AkSoundEngine.GetWindowsDeviceName(i, ref deviceId, AkAudioDeviceState.AkDeviceState_Active) ?? "";
                string k = deviceName.ToLowerInvariant();
                if (!k.Contains("dualsense") && !k.Contains("wireless controller")) continue;
                // A device whose name starts with hdDeviceName, ignoring case, counts as the one
                // already used for the HD stream.
                bool usedByHd = !string.IsNullOrEmpty(hdDeviceName) && deviceName.StartsWith(hdDeviceName, StringComparison.OrdinalIgnoreCase);
                pads.Add((deviceName, deviceId, usedByHd));
            }
            // Pads matching hdDeviceName go to the end of the list, so they are tried after the
            // others.
            foreach (var pad in pads.Where(x => !x.usedByHd).Concat(pads.Where(x => x.usedByHd)))
            {
                // The foreach variable is fresh in each iteration, so each Make lambda keeps its
                // own pad id.
                routes.Add(new RouteTry {
                    Label = "«" + pad.name + "»",
                    Make = () => new AkOutputSettings("System", pad.id, AkChannelConfig.Standard(0x3u))});
            }
            Log("Звуки игры в динамик: проверяю пути — " + string.Join(", ", routes.Select(r => r.Label)) + ".");
        }

        /// <summary>
        /// Pops routes until one can be added and captured, logging every failure in routeLog. On
        /// success it reads the channel count (1 if unknown) and the sample rate (48000 if 0),
        /// starts capture, resets the test state and returns false so that Pump can finish the
        /// test. An empty queue calls Finish(null). It always returns false.
        /// </summary>
        private bool NextRoute()
        {
            while (routes.Count > 0)
            {
                route = routes[0];
                routes.RemoveAt(0);
                AKRESULT res;
                try
                {
                    res = AkSoundEngine.AddOutput(route.Make(), out outputId, new[] { listenerId }, 1);
                }
                catch (Exception ex)
                {
                    routeLog.Add(route.Label + ": " + ex.GetType().Name);
                    continue;
                }
                if (res != AKRESULT.AK_Success) { routeLog.Add(route.Label + ": " + res); continue; }

                try
                {
                    AkChannelConfig cfg = AkSoundEngine.GetSpeakerConfiguration(outputId);
                    captureChannels = cfg != null && cfg.uNumChannels > 0 ? (int)cfg.uNumChannels : 1;
                    uint sr = AkSoundEngine.GetSampleRate();
                    captureRate = sr > 0 ? (int)sr : 48000;
                    AkSoundEngine.StartDeviceCapture(outputId);
                    capturing = true;
                }
                catch (Exception ex)
                {
                    routeLog.Add(route.Label + ": захват " + ex.GetType().Name);
                    // The output already added for this route is removed before moving on, so only
                    // one route's output exists at a time.
                    try { AkSoundEngine.RemoveOutput(outputId); } catch { }
                    continue;
                }

                // The test runs at full output volume; calibration may lower it later.
                AkSoundEngine.SetOutputVolume(outputId, 1f);
                testing = true;
                testStart = Time.unscaledTime;
                testPeak = 0f;
                testPosts = 0;
                testPlayId = 0;
                testDuration = -1f;
                captureTotal = 0;
                detectAt = -1f;
                calibrating = false;
                CaptureGain = 1f;
                // Block detection starts over because the new output may use a different layout.
                blockFrames = 0; blockGcd = 0; blockSeen = 0;
                return false;
            }
            Finish(null);
            return false;
        }

        /// <summary>
        /// Sets the UI emitter to 0.5 and posts TestEvent with flag 0x8. The callback keeps the
        /// estimated duration whenever the info is duration info, and the silence log prints it in
        /// milliseconds. testPosts counts even a post that throws, which keeps the timeline in Pump
        /// moving.
        /// </summary>
        private void PostTest()
        {
            try
            {
                AkSoundEngine.SetGameObjectOutputBusVolume(uiEmitter, listener, 0.5f);
                testPlayId = AkSoundEngine.PostEvent(AkSoundEngine.GetIDFromString(TestEvent), uiEmitter, 0x8, (cookie, type, info) => {
                    var d = info as AkDurationCallbackInfo;
                    if (d != null) testDuration = d.fEstimatedDuration;
                }, null);
            }
            catch { }
            testPosts++;
        }

        /// <summary>
        /// Must be called repeatedly. Each call drains up to 16 capture chunks, tracks the absolute
        /// peak over all channels and pushes mono audio when it may. It then handles a layout
        /// failure, steady-state reports, and the test timeline of detection, calibration or
        /// silence.
        /// </summary>
        public void Pump()
        {
            if (!capturing) return;
            float now = Time.unscaledTime;
            float peak = 0f;
            try
            {
                uint avail = AkSoundEngine.UpdateCaptureSampleCount(outputId);
                // Only the first nonzero count of each call feeds NoteBlock; detection goes on
                // over later calls while blockFrames stays 0.
                if (avail > 0 && blockFrames == 0) NoteBlock(avail);
                int safety = 0;
                // safety caps the loop at 16 reads per call, so a stream of nonzero counts cannot
                // hold the frame.
                while (avail > 0 && safety++ < 16)
                {
                    uint want = Math.Min(avail, (uint)captureBuf.Length);
                    uint got = AkSoundEngine.GetCaptureSamples(outputId, captureBuf, want);
                    if (got == 0) break;
                    captureTotal += got;
                    for (int k = 0; k < got; k++)
                    {
                        float s = captureBuf[k] < 0 ? -captureBuf[k] : captureBuf[k];
                        if (s > peak) peak = s;
                    }
                    if (pushing && blockFrames > 0)
                    {
                        int mono = Deplanarize((int)got);
                        if (mono > 0) Sink?.Invoke(monoBuf, mono, 1, captureRate);
                    }
                    // The count is lowered by what was read and stops at 0 without wrapping below
                    // it.
                    avail = avail > got ? avail - got : 0;
                }
            }
            catch (Exception ex)
            {
                // A capture error drops only this route and moves on to the next.
                routeLog.Add(route?.Label + ": ошибка захвата " + ex.GetType().Name);
                EndRoute();
                NextRoute();
                return;
            }

            // A layout failure ends the whole search, not just this route.
            if (failLayout)
            {
                failLayout = false;
                EndRoute();
                Finish("раскладка захвата не распознана");
                return;
            }

            if (!testing)
            {
                // While pushing, progress is logged at most once every 60 s.
                if (pushing && now - lastReport > 60f)
                {
                    lastReport = now;
                    Log("Звуки игры в динамике: идёт (" + captureTotal / Math.Max(1, captureChannels) + " кадров).");
                }
                return;
            }

            // Peaks in the first 0.30 s after the output was added are not counted toward
            // testPeak.
            if (now - testStart > 0.30f) testPeak = Mathf.Max(testPeak, peak);
            float elapsed = now - testStart;
            // The first test click is posted at 0.35 s. A second click goes out at 1.1 s only if
            // testPeak is still below 0.003, for example when the first post did not sound.
            if (testPosts == 0 && elapsed > 0.35f) PostTest();
            if (testPosts == 1 && elapsed > 1.1f && testPeak < 0.003f) PostTest();

            // Калибровка: глушу копию на основных колонках и проверяю, глохнет ли геймпад.
            if (calibrating)
            {
                float c = now - calibStart;
                // Peaks from the first 0.05 s after the drop are ignored.
                if (c > 0.05f) peakAfterDrop = Mathf.Max(peakAfterDrop, peak);
                // Calibration sets testPosts to 1, so the test event is posted exactly once more,
                // 0.10 s after the volume drop. peakAfterDrop only counts from 0.05 s on.
                if (testPosts == 1 && c > 0.10f) PostTest();
                // Calibration listens for 0.90 s after the drop before it decides.
                if (c < 0.90f) return;
                calibrating = false;
                // If the peak after the drop to 0.05 stays at least half the peak before it, the
                // capture does not follow the output level, so the main-speaker copy is muted with
                // gain 1. Otherwise the output is kept at v and the capture is boosted by 1 / v.
                // Example: before 0.2 and after 0.01 is below 0.1, so it is not genuine; v is 0.01
                // and the gain is 100.
                bool genuine = peakAfterDrop >= 0.5f * peakBeforeDrop;
                if (genuine) { AkSoundEngine.SetOutputVolume(outputId, outputVolume = 0f); CaptureGain = 1f; }
                else
                {
                    float v = Mathf.Clamp(PcCopyVolume, 0.003f, 1f);
                    AkSoundEngine.SetOutputVolume(outputId, outputVolume = v);
                    CaptureGain = 1f / v;
                }
                routeLog.Add(genuine ? "копия на колонках ПК выключена" : "копия на колонках ПК " + outputVolume.ToString("0.###"));
                routeLog.Add("каналов " + captureChannels + ", " + captureRate + " Гц");
                Accept(now);
                return;
            }

            // detectAt marks the first time testPeak reaches 0.003. testPeak never falls during a
            // test, so the 0.45 s that follows is a delay, not a check that the sound lasts.
            if (testPeak >= 0.003f && detectAt < 0f) detectAt = now;
            if (testPeak >= 0.003f && now - detectAt > 0.45f)
            {
                detectAt = -1f;
                routeLog.Add(route.Label + ": звук есть (пик " + testPeak.ToString("0.000") + ")");
                if (route.DiagOnly) { EndRoute(); Finish("Wwise рисует звук только на основные колонки"); return; }
                // Calibration keeps peakBeforeDrop and lowers the output to 0.05 to see whether
                // the capture falls with it.
                if (route.Calibrate)
                {
                    calibrating = true;
                    calibStart = now;
                    peakBeforeDrop = testPeak;
                    peakAfterDrop = 0f;
                    testPosts = 1;
                    AkSoundEngine.SetOutputVolume(outputId, 0.05f);
                    return;
                }
                Accept(now);
                return;
            }

            // With nothing detected 2.2 s after the route started, it is logged as silent and
            // dropped.
            if (elapsed > 2.2f && detectAt < 0f)
            {
                routeLog.Add(route.Label + ": тишина (событие " + (testPlayId > 0 ? "запущено" : "не запустилось")
                    + ", длительность " + (testDuration >= 0 ? testDuration.ToString("0") + " мс" : "нет")
                    + ", кадров " + captureTotal / Math.Max(1, captureChannels) + ")");
                EndRoute();
                NextRoute();
            }
        }

        /// <summary>
        /// Non-push routes stop capture because the output plays straight to the device. Push
        /// routes keep capturing for Sink. The UI level, which PostTest set to 0.5, is restored
        /// from the last SetVolume or 0.8.
        /// </summary>
        private void Accept(float now)
        {
            testing = false;
            pushing = route.Push;
            if (!pushing)
            {
                try { AkSoundEngine.StopDeviceCapture(outputId); } catch { }
                capturing = false;
            }
            AkSoundEngine.SetGameObjectOutputBusVolume(uiEmitter, listener, Mathf.Clamp01(lastUiVol < 0 ? 0.8f : lastUiVol));
            Ready = true;
            Verified = true;
            DeviceName = route.Label;
            lastReport = now;
            Log("Звуки игры в динамике геймпада включены: " + route.Label + ". Проверено: " + string.Join("; ", routeLog) + ".");
        }

        /// <summary>
        /// Releases the current route's capture and output and clears its flags; Ready is left as
        /// it is.
        /// </summary>
        private void EndRoute()
        {
            testing = false;
            try { if (capturing) AkSoundEngine.StopDeviceCapture(outputId); } catch { }
            try { AkSoundEngine.RemoveOutput(outputId); } catch { }
            capturing = false;
            pushing = false;
        }

        /// <summary>
        /// Marks the search done, so Start returns false from now on and fallback sounds stay in
        /// use.
        /// </summary>
        private void Finish(string extra)
        {
            routesDone = true;
            Ready = false;
            Verified = false;
            Log("Звуки игры в динамик: рабочего пути нет — играют запасные звуки мода."
                + " Проверено: " + string.Join("; ", routeLog) + (extra != null ? ". " + extra : "") + ".");
        }

        /// <summary>Возвращает true, если звук уже взят геймпадом и дубль на колонках надо промолчать.</summary>
        internal static bool TakeOver()
        {
            // Claimed is cleared on every call, so one claim silences at most one speaker sound.
            bool take = Claimed && OnlyInController;
            Claimed = false;
            return take;
        }

        /// <summary>Если звук уже взят геймпадом, запущенный экземпляр игры останавливается.</summary>
        internal static void AfterPost(uint playingId)
        {
            // The game's instance is stopped only if it actually started (id not 0), and the flag
            // is cleared either way.
            if (Claimed && OnlyInController && playingId != 0) { try { AkSoundEngine.StopPlayingID(playingId); } catch { } }
            Claimed = false;
        }

        /// <summary>
        /// Substrings matched against the lowercased event name; for example "coin" matches both
        /// Play_UI_coin and Play_ui_lunar_coin_drop.
        /// </summary>
        static readonly string[] Allowed = {
            "menuhover", "menuclick", "menuback",
            "commandhud_select", "artifactselect", "artifactdeselect", "printer_select",
            "item_pickup", "bandolier", "hex_item_pickup", "cursedbook_pickup", "souljar_pickup",
            "chest_unlock", "barrel_open", "lockbox", "lunarcache_open", "casinochest_open", "chest_open", "printer_process", "itemintoprinter", "coin", "insufficient",
            "shrineactivate", "curseshrine", "equipment_activate", "drone_repair", "dronevendor_purchase", "lunarcache_open",
            "hud_unfold"
        };

        /// <summary>
        /// name must not be null; PlayFallback checks that before calling.
        /// </summary>
        public static bool IsAllowed(string name)
        {
            string k = name.ToLowerInvariant();
            for (int i = 0; i < Allowed.Length; i++) if (k.Contains(Allowed[i])) return true;
            return false;
        }

        /// <summary>
        /// Only allowed names pass. A lowercased name repeated within 0.12 s is not replayed; if
        /// its last attempt worked, Claimed is set again. The timestamp is written before RealSound
        /// runs, so the window starts even when the sound fails. Hover events are never logged
        /// because they arrive often.
        /// </summary>
        private void PlayFallback(string name)
        {
            if (!FallbackEnabled || Fallback == null || name == null) return;
            if (!IsAllowed(name))
            { return; }
            float t = Time.unscaledTime;
            string key = name.ToLowerInvariant();
            if (lastFallback.TryGetValue(key, out float lastFb) && t - lastFb < 0.12f)
            {
                if (lastOk.Contains(key)) Claimed = true;
                if (Plugin.Verbose && !key.Contains("menuhover"))
                    Log("Динамик: «" + name + "» пришёл повторно через " + ((t - lastFb) * 1000f).ToString("0") + " мс — в геймпаде не повторяю" + (lastOk.Contains(key) ? ", на колонках глушу" : "") + ".");
                return;
            }
            lastFallback[key] = t;
            if (RealSound != null && RealSound(name))
            {
                Claimed = true;
                lastOk.Add(key);
                if (Plugin.Verbose && !key.Contains("menuhover"))
                    Log("Динамик: «" + name + "»" + (FromMod ? " (мод)" : "") + ".");
            }
            else lastOk.Remove(key);
        }

        /// <summary>
        /// Each emitter is registered with Wwise and bound only to the private listener, so its
        /// events play only through the added output.
        /// </summary>
        private GameObject MakeEmitter(string name)
        {
            GameObject go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            AkSoundEngine.RegisterGameObj(go, name);
            AkSoundEngine.SetObjectPosition(go, Vector3.zero, Vector3.forward, Vector3.up);
            AkSoundEngine.SetListeners(go, new[] { listenerId }, 1);
            return go;
        }

        /// <summary>Громкости динамика. <paramref name="ui"/>, <paramref name="body"/>, <paramref name="hits"/> — шкала 0 … 1.</summary>
        public void SetVolume(float ui, float body, float hits)
        {
            if (!Ready) return;
            if (Mathf.Abs(ui - lastUiVol) < 0.005f && Mathf.Abs(body - lastBodyVol) < 0.005f
                && Mathf.Abs(hits - lastHitVol) < 0.005f) return;
            lastUiVol = ui; lastBodyVol = body; lastHitVol = hits;
            try
            {
                AkSoundEngine.SetOutputVolume(outputId, outputVolume);
                AkSoundEngine.SetGameObjectOutputBusVolume(uiEmitter, listener, Mathf.Clamp01(ui));
                AkSoundEngine.SetGameObjectOutputBusVolume(bodyEmitter, listener, Mathf.Clamp01(body));
                AkSoundEngine.SetGameObjectOutputBusVolume(hitEmitter, listener, Mathf.Clamp01(hits));
            }
            catch { }
        }

        public void Play(string name)
        {
            // Before Ready, FromMod is set only for the fallback call, and finally clears it even
            // if that call throws.
            if (!Ready) { FromMod = true; try { PlayFallback(name); } finally { FromMod = false; } return; }
            // Once Ready, the named event is reposted on the UI emitter with a 0.12 s per-id gap.
            try { Repost(AkSoundEngine.GetIDFromString(name), uiEmitter, always: false, gap: 0.12f); }
            catch { }
        }

        /// <summary>
        /// Lets OnNamed and OnId ignore events this class posted itself, so its reposts are not
        /// picked up and reposted again.
        /// </summary>
        public bool IsOurs(GameObject go)
        {
            return go && (go == uiEmitter || go == bodyEmitter || go == hitEmitter || go == listener);
        }

        /// <summary>
        /// Before Ready, only UI and hit names reach PlayFallback, and only after the ids are
        /// loaded. Once Ready: UI ids go to the UI emitter and hit ids to the hit emitter. Non-loop
        /// world events within 25 units go to the UI emitter. Local skill sounds inside the ability
        /// window go to the body emitter. Blasts near the last local blast also go to the body
        /// emitter.
        /// </summary>
        public void OnNamed(string name, GameObject go)
        {
            if (string.IsNullOrEmpty(name) || IsOurs(go)) return;
            EnsureIds();
            try { AnyEvent?.Invoke(name, go); } catch { }
            // Local-body events go to LocalSound whether or not a route is ready.
            if (LocalSound != null && go && IsLocalBody(go))
                try { if (Local(name, 0)) Claimed = true; } catch { }

            if (!Ready)
            {
                if (uiIds.Count > 0)
                {
                    uint id = AkSoundEngine.GetIDFromString(name);
                    if (uiIds.Contains(id) || hitIds.Contains(id)) PlayFallback(name);
                }
                return;
            }

            uint eventId = AkSoundEngine.GetIDFromString(name);
            if (uiIds.Contains(eventId)) { Repost(eventId, uiEmitter); return; }
            if (hitIds.Contains(eventId)) { if (HitSounds) Repost(eventId, hitEmitter, always: false, gap: 0.05f); return; }
            // Only names starting Play_ or Stop_ go further; every branch after the world check
            // also requires Play_.
            if (!name.StartsWith("Play_") && !name.StartsWith("Stop_")) return;

            string ln = name.ToLowerInvariant();
            if (go && name.StartsWith("Play_") && !ln.Contains("loop") && IsWorldEvent(ln) && NearLocal(go, 25f))
            { Repost(eventId, uiEmitter); return; }

            if (!SkillSounds || !go || !name.StartsWith("Play_") || ln.Contains("loop")) return;
            if (!IsLocalBody(go))
            {
                // A squared distance below 100 means within 10 units of the last local blast.
                if ((ln.Contains("explo") || ln.Contains("detonat") || ln.Contains("impact") || ln.Contains("blast") || ln.Contains("boom"))
                    && Time.unscaledTime - LastLocalBlastAt < 0.4f
                    && (go.transform.position - LastLocalBlastPos).sqrMagnitude < 100f)
                { Repost(eventId, bodyEmitter, always: false, gap: 0.06f); }
                return;
            }
            // Outside the window opened by OpenAbilityWindow, local-body sounds are not reposted.
            if (Time.unscaledTime > AbilityWindowUntil) return;
            // Movement, voice, hurt, death, spawn, foley, idle, item proc and buff sounds of the
            // local body are never reposted.
            if (ln.Contains("step") || ln.Contains("land") || ln.Contains("jump")
                || ln.Contains("_vo") || ln.Contains("sprint") || ln.Contains("hurt") || ln.Contains("death")
                || ln.Contains("spawn") || ln.Contains("foley") || ln.Contains("idle") || ln.Contains("item_proc") || ln.Contains("buff")) return;
            Repost(eventId, bodyEmitter);
        }

        /// <summary>
        /// Only extends the window: with the window open until 12, a call at 10 for 1 s leaves it
        /// at 12.
        /// </summary>
        public static void OpenAbilityWindow(float seconds)
        {
            float until = Time.unscaledTime + seconds;
            if (until > AbilityWindowUntil) AbilityWindowUntil = until;
        }

        static readonly string[] WorldKeys = {
            "shrine", "portal", "teleporter", "teleport_", "halcyonite", "goldsiphon",
            "coinslot", "lunar_reroller", "lunarpool", "lunarcache", "newtshop",
            "chest_open", "chest_unlock", "barrel", "scrapper", "printer", "cauldron",
            "voidcache", "drone_repair", "obj_", "gateway", "multishop", "equipmentbarrel" };

        /// <summary>
        /// Keyed by object instance id. It holds false results too, and is cleared once it passes
        /// 256 entries.
        /// </summary>
        static readonly Dictionary<int, bool> projCache = new Dictionary<int, bool>();

        /// <summary>Момент своего взрыва — для взрывов, что не содержат <c>projectile</c> в имени события.</summary>
        public static float LastLocalBlastAt = -10f;

        /// <summary>
        /// Set only by OpenAbilityWindow; -10 leaves the window closed at start.
        /// </summary>
        public static float AbilityWindowUntil = -10f;

        private static bool IsWorldEvent(string ln)
        {
            // The exclusions are checked first, so an idle or ambient name is rejected even if it
            // also contains a world key.
            if (ln.Contains("idle") || ln.Contains("_vo") || ln.Contains("step") || ln.Contains("ambient") || ln.Contains("amb_")) return false;
            foreach (string k in WorldKeys) if (ln.Contains(k)) return true;
            return false;
        }

        private static bool NearLocal(GameObject go, float r)
        {
            // Uses the first local user's body; with no body the check is false.
            CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!me) return false;
            return (go.transform.position - me.corePosition).sqrMagnitude <= r * r;
        }

        /// <summary>
        /// A projectile counts as local when the ProjectileController found on it or its parents
        /// names the local body object as owner.
        /// </summary>
        private static bool IsLocalProjectile(GameObject go)
        {
            CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!me) return false;
            int key = go.GetInstanceID();
            if (projCache.TryGetValue(key, out bool mine)) return mine;
            if (projCache.Count > 256) projCache.Clear();
            RoR2.Projectile.ProjectileController pc = go.GetComponentInParent<RoR2.Projectile.ProjectileController>();
            mine = pc && pc.owner == me.gameObject;
            projCache[key] = mine;
            return mine;
        }

        /// <summary>
        /// The null check comes first, so IsLocalBody never receives a destroyed or missing object
        /// here.
        /// </summary>
        internal static bool IsLocalBodyObj(GameObject go) => go && IsLocalBody(go);

        static bool IsLocalBody(GameObject go)
        {
            // With no local body, nothing counts as local.
            CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!me) return false;
            if (go == me.gameObject) return true;
            Transform t = go.transform;
            // The object and up to 5 of its ancestors are checked, then the body's model
            // hierarchy, which may sit outside the body object.
            for (int i = 0; i < 6 && t; i++, t = t.parent)
                if (t.gameObject == me.gameObject) return true;
            Transform model = me.modelLocator ? me.modelLocator.modelTransform : null;
            return model && go.transform.IsChildOf(model);
        }

        /// <summary>
        /// Same flow as OnNamed for events known only by id. Only UI and hit ids can match because
        /// the world and skill checks need the name; before Ready, idNames supplies the name for
        /// PlayFallback.
        /// </summary>
        public void OnId(uint id, GameObject go)
        {
            if (IsOurs(go)) return;
            EnsureIds();
            if (LocalSound != null && go && IsLocalBody(go))
                try { if (Local(null, id)) Claimed = true; } catch { }
            if (!Ready)
            {
                if (idNames.TryGetValue(id, out string n)) PlayFallback(n);
                return;
            }
            if (uiIds.Contains(id)) { Repost(id, uiEmitter); return; }
            if (hitIds.Contains(id) && HitSounds) Repost(id, hitEmitter, always: false, gap: 0.05f);
        }

        /// <summary>
        /// Per-id throttle: a repeat within gap seconds is dropped unless always is set. The table
        /// is cleared above 512 entries, which also forgets recent times. Example: with gap 0.05,
        /// posts at 1.00 and 1.03 let only the first through.
        /// </summary>
        private void Repost(uint id, GameObject emitter, bool always = false, float gap = 0.12f)
        {
            float now = Time.unscaledTime;
            if (!always && lastPlayed.TryGetValue(id, out float t) && now - t < gap) return;
            lastPlayed[id] = now;
            if (lastPlayed.Count > 512) lastPlayed.Clear();
            try { AkSoundEngine.PostEvent(id, emitter); } catch { }
        }

        public void Dispose()
        {
            // Nothing is released unless a route was accepted or is still being tested. Routes
            // that failed already removed their output in EndRoute.
            if (!Ready && !testing) return;
            // The listener and the emitter objects stay in place; only the output and its capture
            // are released.
            try { if (capturing) AkSoundEngine.StopDeviceCapture(outputId); } catch { }
            try { AkSoundEngine.RemoveOutput(outputId); } catch { }
            Ready = false;
            testing = false;
            capturing = false;
            pushing = false;
        }
    }
}
