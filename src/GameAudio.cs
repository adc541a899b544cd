/*
 * Loads game sound clips on a background thread and hands them to callers as float sample arrays.
 * Start runs Load on its own thread. Load loads the decoder library and resolves events in
 * Global.bnk to media ids through the nested Bank parser. It then decodes each id through Decode
 * into a WAV cache and fills the speaker, step, landing, reload and movement-loop dictionaries.
 * Ready is set only once all of these are filled. The public getters return null until then, and
 * they read each dictionary under its own lock because the loader writes from another thread. Step
 * and loop clips become haptic signals via ToHaptic, while speaker and reload clips go through
 * GameSounds.ForSpeaker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace DualSenseRain
{
    /// <summary>
    /// Звуки игры из банков Wwise: Global (интерфейс и шаги), банки персонажей
    /// (петли движения) и банки игры/плагинов (перезарядки). WEM декодируются
    /// через dsr_vgm.dll в WAV-кеш.
    /// </summary>
    internal sealed class GameAudio
    {
        /// <summary>
        /// Defaults to a no-op, so logging calls work before a sink is assigned; being static, it
        /// is shared by every instance.
        /// </summary>
        public static Action<string> Log = _ => { };
        /// <summary>
        /// Each name is resolved in Global.bnk at load time and maps to a list of decoded clips in
        /// speaker, so Speaker can return any one of several variants.
        /// </summary>
        public static readonly string[] SpeakerEvents =
        {
            "Play_UI_menuClick", "Play_UI_menuHover", "Play_UI_menuBack",
            "Play_UI_commandHUD_select",
            "Play_UI_artifactSelect", "Play_UI_artifactDeselect",
            "Play_UI_item_pickup", "Play_item_proc_bandolierPickup",
            "Play_Hex_Item_Pickup", "Play_CursedBook_Pickup",
            "Play_UI_chest_unlock", "Play_UI_barrel_open",
            "Play_UI_rustedLockbox_open", "Play_UI_lunarCache_open",
            "Play_UI_obj_casinoChest_open",
            "Play_UI_3D_printer_process", "Play_UI_3D_printer_itemIntoPrinter",
            "Play_UI_3D_printer_selectItem",
            "Play_UI_coin", "Play_ui_lunar_coin_drop", "Play_UI_insufficient_funds",
            "Play_UI_shrineActivate", "Play_UI_equipment_activate",
            "Play_drone_repair", "Play_GG_INTER_DroneVendor_Purchase",
            "Play_UI_HUD_unfold",
        };
        /// <summary>Шаги без DSP-синтеза: только нормализация и DC-фильтр.</summary>
        public static bool RawSteps = false;
        // Петли движения: банк персонажа, подстрока имени медиа, имя тела.
        private static readonly (string bank, string hint, string body)[] LoopMedia =
        {
            ("char_Toolbot", "MULT_walk_loop", "ToolbotBody"),
            ("char_chef", "chef_roller_move_loop", "ChefBody"),
            ("char_treeBot", "treeBot_sprint_loop", "TreebotBody"),
        };
        /// <summary>
        /// bankDir holds the .bnk files, their tab-separated .txt listings and loose .wem files;
        /// vgm is the full path of the decoder dll; cache is the folder of decoded WAVs named by
        /// media id.
        /// </summary>
        private readonly string bankDir, vgm, cache;
        // BepInEx-плагины: их звуки перезарядки тоже пробуются
        public string PluginsDir;
        /// <summary>
        /// Assigned once by Start, so a second Start call does nothing.
        /// </summary>
        private Thread worker;
        /// <summary>
        /// Volatile so getters on other threads see the write made by the loader thread; while it
        /// is false every getter returns null.
        /// </summary>
        public volatile bool Ready;
        private readonly Dictionary<string, List<float[]>> speaker =
            new Dictionary<string, List<float[]>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// steps and lands are keyed by the material name from the Global.txt path with the
        /// default, case-sensitive comparer, so only lowercase keys that equal Material's return
        /// values can be found by Step.
        /// </summary>
        private readonly Dictionary<string, List<float[]>> steps =
            new Dictionary<string, List<float[]>>();
        private readonly Dictionary<string, List<float[]>> lands =
            new Dictionary<string, List<float[]>>();
        /// <summary>
        /// Shared random source used to pick one clip out of a list of variants.
        /// </summary>
        private readonly Random rnd = new Random();
        /// <summary>
        /// One pre-synthesized haptic loop per body name, matched case-insensitively.
        /// </summary>
        private readonly Dictionary<string, float[]> loops =
            new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the FNV hash of the event name, so a lookup by name (hashed in Reload) and a
        /// lookup by raw id reach the same entry.
        /// </summary>
        private readonly Dictionary<uint, List<float[]>> reloads =
            new Dictionary<uint, List<float[]>>();
        /// <summary>
        /// Loads the decoder by full path before the first call into it, so the DllImport below,
        /// which names the library without a path, can bind to the module already in the process.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);

        /// <summary>
        /// Writes a WAV file at outPath from a WEM buffer; Decode treats a return value of zero or
        /// less as failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dsr_vgm",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int dsr_vgm_to_wav(byte[] data, int len, string outPath);

        /// <summary>
        /// Incremented only by the loader thread; the totals are final once Ready is true.
        /// </summary>
        public int SpeakerClips, StepClips;
        /// <summary>Заранее синтезированная петля движения для тела или null.</summary>
        public float[] Loop(string bodyName)
        {
            // Returns null before loading ends, for a null name, or for any body that is not among
            // LoopMedia's three entries.
            if (!Ready || bodyName == null) return null;
            lock (loops)
                return loops.TryGetValue(bodyName, out var l) ? l : null;
        }

        /// <summary>
        /// The last clip handed out, read and written only under the reloads lock, for the 50 ms
        /// repeat filter.
        /// </summary>
        private long lastReloadAt;
        private uint lastReloadId;

        /// <summary>Звук перезарядки по имени события (должно содержать
        /// reload) или по его id. null — клипа нет или это повтор того же
        /// события в пределах 50 мс.</summary>
        public float[] Reload(string name, uint id)
        {
            if (!Ready) return null;
            if (name != null)
            {
                // A name without "reload" is rejected before hashing; when a name is given, the id
                // argument is ignored and replaced by the name's hash.
                if (name.IndexOf("reload", StringComparison.OrdinalIgnoreCase) < 0) return null;
                id = FnvId(name);
            }
            lock (reloads)
            {
                // A miss returns without touching lastReloadId, so an unknown event does not reset
                // the repeat window.
                if (!reloads.TryGetValue(id, out var clips) || clips.Count == 0) return null;
                // TickCount64 is in milliseconds and does not wrap, so the window is 50.
                long now = Environment.TickCount64;
                // повтор того же события в течение 50 мс не играется
                if (id == lastReloadId && now - lastReloadAt < 50) return null;
                // Only a clip that is actually returned updates the filter, so a different event
                // in between breaks the window: A at 0 ms, B at 10 ms and A again at 20 ms all
                // play.
                lastReloadId = id;
                lastReloadAt = now;
                return clips[rnd.Next(clips.Count)];
            }
        }

        /// <summary>32-битный FNV-1 от имени в нижнем регистре (id событий Wwise).</summary>
        private static uint FnvId(string s)
        {
            // FNV-1 starts from its offset basis and, for each byte, multiplies by the prime and
            // then XORs the byte (C# * binds tighter than ^).
            uint h = 2166136261u;
            // Lowercasing first makes the id case-insensitive, so "Play_X" and "play_x" hash the
            // same.
            foreach (byte c in Encoding.ASCII.GetBytes(s.ToLowerInvariant()))
            {
                // unchecked keeps the 32-bit wraparound of the multiply even in a checked build.
                h = unchecked(h * 16777619u ^ c);
            }
            return h;
        }

        /// <summary>Клипы перезарядки: все события Play_*reload* из списков
        /// банков игры (*.txt рядом с *.bnk) и из банков плагинов. Декод — при
        /// загрузке.</summary>
        private void LoadReloads()
        {
            // Counts events that got at least one clip across both sources; an event found again
            // later counts again and its clips replace the earlier ones.
            int n = 0;
            // Only listings with a .bnk of the same base name next to them are used; the third tab
            // column holds object names.
            foreach (string txt in Directory.GetFiles(bankDir, "*.txt"))
            {
                string bnk = Path.ChangeExtension(txt, ".bnk");
                if (!File.Exists(bnk)) continue;
                var names = new List<string>();
                foreach (string line in File.ReadAllLines(txt))
                {
                    string[] f = line.Split('\t');
                    // Keeps names that start with Play_ and contain reload, in any case, and trims
                    // them, since stray spaces would change the FNV id.
                    if (f.Length > 2 && f[2].StartsWith("Play_", StringComparison.OrdinalIgnoreCase) &&
                        f[2].IndexOf("reload", StringComparison.OrdinalIgnoreCase) >= 0)
                        names.Add(f[2].Trim());
                }
                // A listing with no reload event spares parsing its bank.
                if (names.Count == 0) continue;
                Bank bank;
                // An unreadable bank skips just that file, with no log entry.
                try { bank = new Bank(bnk); }
                catch { continue; }
                foreach (string ev in names)
                {
                    var clips = new List<float[]>();
                    // Resolve may return several media ids for one event; each decodes into a
                    // separate alternative clip.
                    foreach (uint id in bank.Resolve(ev))
                    {
                        float[] r = Decode(bank, id);
                        if (r != null) clips.Add(GameSounds.ForSpeaker(r));
                    }
                    if (clips.Count == 0) continue;
                    // Stored under the same hash Reload computes from a name, so both lookups hit
                    // this entry.
                    lock (reloads) reloads[FnvId(ev)] = clips;
                    n++;
                }
            }
            // Банки плагинов: имена событий ищутся как строки UTF-16 в dll
            // папки плагина, id считается тем же FNV.
            if (!string.IsNullOrEmpty(PluginsDir) && Directory.Exists(PluginsDir))
                foreach (string bnk in Directory.GetFiles(PluginsDir, "*.bnk", SearchOption.AllDirectories))
                    try
                    {
                        // dir starts at the bank's own folder and is moved up by the loop below.
                        string dir = Path.GetDirectoryName(bnk);
                        // This walks up from the bank's folder until the parent is PluginsDir, so
                        // dir becomes the top plugin folder. For example,
                        // PluginsDir/A/sounds/x.bnk gives PluginsDir/A, and every dll under A is
                        // scanned. A bank lying in PluginsDir itself keeps PluginsDir.
                        string top = Path.GetFullPath(PluginsDir).TrimEnd('\\', '/');
                        while (dir != null && Path.GetDirectoryName(dir) != null &&
                            !string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'), top, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(Path.GetFullPath(Path.GetDirectoryName(dir)).TrimEnd('\\', '/'),
                                top, StringComparison.OrdinalIgnoreCase))
                            dir = Path.GetDirectoryName(dir);
                        if (dir == null) continue;
                        var names = new HashSet<string>();
                        // Every dll anywhere under the top plugin folder is read whole into memory
                        // and searched.
                        foreach (string dll in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories))
                        {
                            byte[] dd = File.ReadAllBytes(dll);
                            // Decoding from byte 0 and from byte 1 catches UTF-16 strings starting
                            // at either even or odd offsets, since one pass alone would misalign
                            // half of them.
                            for (int offset = 0; offset < 2; offset++)
                                foreach (System.Text.RegularExpressions.Match m in
                                    System.Text.RegularExpressions.Regex.Matches(
                                        Encoding.Unicode.GetString(dd, offset, dd.Length - offset),
                                        @"Play_[A-Za-z0-9_]*[Rr]eload[A-Za-z0-9_]*"))
                                    names.Add(m.Value);
                        }
                        // A plugin whose dlls name no reload event spares parsing its bank.
                        if (names.Count == 0) continue;
                        // Unlike the game-bank loop, a parse failure here falls to the catch below
                        // and is logged with the bank's file name.
                        var bank = new Bank(bnk);
                        foreach (string ev in names)
                        {
                            var clips = new List<float[]>();
                            foreach (uint id in bank.Resolve(ev))
                            {
                                float[] r = Decode(bank, id);
                                if (r != null) clips.Add(GameSounds.ForSpeaker(r));
                            }
                            if (clips.Count == 0) continue;
                            lock (reloads) reloads[FnvId(ev)] = clips;
                            n++;
                        }
                    }
                    catch (Exception e) { Log("Звуки мода " + Path.GetFileName(bnk) + ": " + e.Message); }
            Log($"Звуки перезарядки из игры и модов: {n} событий.");
        }

        /// <summary>
        /// Only stores paths; nothing is read or loaded until Start.
        /// </summary>
        public GameAudio(string bankDir, string vgmDir, string cacheDir)
        {
            this.bankDir = bankDir; vgm = Path.Combine(vgmDir, "dsr_vgm.dll"); cache = cacheDir;
        }

        public void Start()
        {
            if (worker != null) return;
            // A background thread does not keep the process alive, and its lower priority keeps
            // decoding off the caller's time.
            worker = new Thread(Load)
            { IsBackground = true, Name = "DualSenseRain game audio", Priority = ThreadPriority.BelowNormal };
            worker.Start();
        }

        /// <summary>Нейтральный клип события или null.</summary>
        public float[] Speaker(string ev)
        {
            if (!Ready) return null;
            // Returns null for an unknown event or an empty list, otherwise a random variant.
            lock (speaker) return speaker.TryGetValue(ev, out var c) && c.Count > 0
                ? c[rnd.Next(c.Count)] : null;
        }

        /// <summary>Клип шага/приземления для поверхности (материал банка
        /// Footstep Material\step_material\&lt;материал&gt;) или null.</summary>
        public float[] Step(string surface, bool land = false)
        {
            if (!Ready) return null;
            // The surface string is reduced to one of Material's fixed names before lookup.
            string mat = Material(surface);
            var bank = land ? lands : steps;
            lock (bank)
            {
                // A step on a material with no clips falls back to "rock"; a landing has no
                // fallback and returns null.
                if (!bank.TryGetValue(mat, out var c) || c.Count == 0)
                {
                    if (land || !bank.TryGetValue("rock", out c) || c.Count == 0) return null;  // земля ~ камень
                }
                return c[rnd.Next(c.Count)];
            }
        }

        public static string Material(string surface)
        {
            // Tests run in order and the first match wins, so "MetalGrateWater" gives "water"
            // because water is tested first, "Ashen" gives "dirt" through "ash", and null or any
            // unmatched text gives "rock".
            string s = (surface ?? "").ToLowerInvariant();
            return s.Contains("water") || s.Contains("splash") ? "water"
                : s.Contains("snow") ? "snow"
                : s.Contains("metal") || s.Contains("machine") || s.Contains("mech") || s.Contains("grate") ? "metal"
                : s.Contains("wood") ? "wood"
                : s.Contains("solus") ? "solus"
                : (s.Contains("dirt") || s.Contains("grass") || s.Contains("sand") || s.Contains("mud") ||
                   s.Contains("moss") || s.Contains("ash") || s.Contains("sulfur")) ? "dirt"
                : "rock";
        }

        private void Load()
        {
            try
            {
                // A missing or unloadable decoder ends loading with Ready still false, so every
                // getter keeps returning null.
                if (!File.Exists(vgm) || LoadLibraryExW(vgm, IntPtr.Zero, 0x0008) == IntPtr.Zero)
                {
                    Log("Звуки игры: не загрузился dsr_vgm.dll — остаются звуки мода.");
                    return;
                }
                // Global.bnk: звуки интерфейса и шагов, декодированные в WAV-кеш.
                Directory.CreateDirectory(cache);
                // If Global.bnk is missing the constructor throws, the catch at the end logs it,
                // and Ready stays false.
                var global = new Bank(Path.Combine(bankDir, "Global.bnk"));
                foreach (string ev in SpeakerEvents)
                {
                    foreach (uint id in global.Resolve(ev))
                    {
                        float[] wav = Decode(global, id);
                        if (wav == null) continue;
                        lock (speaker)
                        {
                            if (!speaker.TryGetValue(ev, out var l)) speaker[ev] = l = new List<float[]>();
                            l.Add(GameSounds.ForSpeaker(wav));
                        }
                        // Counts clips, not events; one event may add several.
                        SpeakerClips++;
                    }
                }
                // Global.txt is optional; without it no step or landing clips are loaded.
                string globalTxt = Path.Combine(bankDir, "Global.txt");
                if (File.Exists(globalTxt))
                    foreach (string line in File.ReadAllLines(globalTxt))
                    {
                        // The text after "Footstep Material\" is split on backslashes, so
                        // "...Footstep Material\step_material\metal" gives path[0] "step_material"
                        // and path[1] "metal".
                        int p = line.IndexOf("Footstep Material\\", StringComparison.Ordinal);
                        if (p < 0) continue;
                        string[] parts = line.Split('\t');
                        // The second tab column is decoded directly as a media id, without going
                        // through Resolve.
                        if (parts.Length < 3 || !uint.TryParse(parts[1].Trim(), out uint id)) continue;
                        string[] path = line.Substring(p + "Footstep Material\\".Length).Split('\\');
                        if (path.Length < 2) continue;
                        bool land = path[0] == "land_material";
                        if (!land && path[0] != "step_material") continue;
                        string mat = path[1];
                        float[] wav = Decode(global, id);
                        if (wav == null) continue;
                        // шаги: DSP-хаптик с параметрами материала
                        var h = ToHaptic(wav, false, mat);
                        var bank = land ? lands : steps;
                        lock (bank)
                        {
                            if (!bank.TryGetValue(mat, out var l)) bank[mat] = l = new List<float[]>();
                            l.Add(h);
                        }
                        StepClips++;
                    }
                // A failure here is logged and loading goes on to the movement loops and Ready.
                try { LoadReloads(); } catch (Exception e) { Log("Перезарядки: " + e.Message); }
                foreach (var lp in LoopMedia)
                {
                    // петля движения: первое .wem банка персонажа, в имени
                    // которого есть подстрока hint
                    try
                    {
                        string txt = Path.Combine(bankDir, lp.bank + ".txt"),
                            bnk = Path.Combine(bankDir, lp.bank + ".bnk");
                        if (!File.Exists(txt) || !File.Exists(bnk)) continue;
                        // The scan stops at the first line whose fourth column ends in .wem, whose
                        // third column contains the hint and whose second parses; every rejected
                        // line resets id, so no match leaves 0.
                        uint id = 0;
                        foreach (string line in File.ReadAllLines(txt))
                        {
                            string[] f = line.Split('\t');
                            if (f.Length <= 3 || !f[3].EndsWith(".wem", StringComparison.OrdinalIgnoreCase) ||
                                f[2].IndexOf(lp.hint, StringComparison.OrdinalIgnoreCase) < 0 ||
                                !uint.TryParse(f[1].Trim(), out id)) { id = 0; continue; }
                            break;
                        }
                        // An id of 0, whether not found or parsed as 0, is treated as no loop.
                        if (id == 0) continue;
                        // Each entry parses its character bank afresh.
                        var wav = Decode(new Bank(bnk), id);
                        if (wav == null) continue;
                        lock (loops) loops[lp.body] = ToHaptic(wav, true);
                    }
                    catch (Exception e) { Log("Звук движения " + lp.bank + ": " + e.Message); }
                }
                // Set after all dictionaries are filled, so a getter never sees a partly loaded
                // state once this flag is true.
                Ready = true;
                var counts = new List<string>();
                lock (steps) foreach (var kv in steps) counts.Add(kv.Key + " " + kv.Value.Count);
                Log($"Звуки игры загружены: в динамик {SpeakerClips}, шагов по поверхностям {StepClips} ({string.Join(", ", counts)}), езда/бег: {string.Join(", ", loops.Keys)}.");
            }
            catch (Exception e) { Log("Звуки игры: " + e.Message); }
        }

        // WEM из банка (или файл рядом с банками) → WAV через vgmstream
        // (dsr_vgm.dll), с кешем по id.
        private float[] Decode(Bank bank, uint id)
        {
            // Cached by media id; an existing file is reused as is, without touching the bank or
            // the decoder.
            string wav = Path.Combine(cache, id + ".wav");
            if (!File.Exists(wav))
            {
                // The WEM embedded in the bank is tried first, then a loose <id>.wem in bankDir.
                byte[] wemData = bank.Wem(id);
                if (wemData == null)
                {
                    string wem = Path.Combine(bankDir, id + ".wem");
                    if (!File.Exists(wem)) return null;
                    wemData = File.ReadAllBytes(wem);
                }
                try
                {
                    // The decoder writes the WAV file itself; a positive return means success.
                    int r = dsr_vgm_to_wav(wemData, wemData.Length, wav);
                    if (r <= 0) { Log($"vgmstream: {id} не декодировался ({r})"); return null; }
                }
                catch (Exception ex) { Log("vgmstream: " + ex.Message); return null; }
                // Guards against a success code that left no file behind.
                if (!File.Exists(wav)) return null;
            }
            // Loaded at 48000 Hz, the rate ToHaptic's filter and tone math assume.
            return GameSounds.LoadWav(wav, 48000);
        }

        /// <summary>DSP-хаптик: DC-фильтр, ФНЧ-биквад, огибающая ВЧ-остатка
        /// модулирует шум и тон, затем нормализация и tanh-сатурация.
        /// loop — параметры петли движения, mat — материал шага.</summary>
        private static float[] ToHaptic(float[] s, bool loop = false, string mat = null)
        {
            // RawSteps: шаги без синтеза — нормализованный клип с DC-фильтром
            if (RawSteps && !loop)
            {
                // The peak starts at 1e-6, so a silent clip is scaled by at most 1e6 instead of
                // dividing by zero.
                float m = 1e-6f;
                foreach (float v in s) { float abs = v < 0 ? -v : v; if (abs > m) m = abs; }
                var raw = new float[s.Length];
                float scale = 1f / m;
                float hp = 0f, prev = 0f;
                for (int i = 0; i < s.Length; i++)
                {
                    float x = s[i] * scale;
                    // One-pole DC blocker: out = 0.995 · (previous out + x − previous x).
                    hp = 0.995f * (hp + x - prev);
                    prev = x;
                    raw[i] = hp;
                }
                return raw;
            }
            double F, freq, toneHz, noiseGain, toneGain, wobbleHz, drive;
            // Defaults used when mat is null or is not one of the cases below.
            freq = 650; toneHz = 170; F = 0.004; noiseGain = 5; toneGain = 0.5; wobbleHz = 0; drive = 6;
            switch (mat)
            {
                case "metal": freq = 1400; toneHz = 280; F = 0.0006; noiseGain = 1.5; toneGain = 1.4; drive = 4; break;
                case "solus": freq = 1600; toneHz = 330; F = 0.001; noiseGain = 1.0; toneGain = 1.6; wobbleHz = 30; drive = 4; break;
                case "wood": freq = 500; toneHz = 135; F = 0.003; noiseGain = 2; toneGain = 1.1; drive = 5; break;
                case "snow": freq = 420; toneHz = 0; F = 0.006; noiseGain = 9; toneGain = 0; drive = 7; break;
                case "dirt": freq = 320; toneHz = 85; F = 0.005; noiseGain = 3; toneGain = 0.8; drive = 3; break;
                case "water": freq = 300; toneHz = 65; F = 0.0012; noiseGain = 4; toneGain = 0.9; wobbleHz = 7; drive = 3; break;
                // Rock differs slightly from the defaults (toneHz 175, toneGain 0.6). Unknown or null
                // materials keep the defaults.
                case "rock": freq = 650; toneHz = 175; F = 0.004; noiseGain = 5; toneGain = 0.6; drive = 6; break;
            }
            // Loop clips override whatever material parameters were chosen.
            if (loop)
            {
                // петли движения: всегда базовые параметры
                freq = 650; toneHz = 170; F = 0.004; noiseGain = 5; toneGain = 0.5; wobbleHz = 0; drive = 6;
            }
            const int sr = 48000;
            // Lowpass biquad coefficients with a = sin(w) / 1.414, i.e. Q ≈ 0.707, all divided by
            // a0; for metal, freq 1400 gives w ≈ 0.183 rad.
            double w = 2 * Math.PI * freq / sr;
            double cw = Math.Cos(w), a = Math.Sin(w) / 1.414, a0 = 1 + a;
            float b0 = (float)((1 - cw) / 2 / a0), b1 = (float)((1 - cw) / a0), b2 = b0;
            float aa1 = (float)(-2 * cw / a0), aa2 = (float)((1 - a) / a0);
            // Every filter, envelope and noise state starts at zero for each clip.
            float dx = 0, dy = 0, x1 = 0, x2 = 0, y1 = 0, y2 = 0, env = 0, noise = 0;
            uint nz = 0x2545F491;
            double ph = 0;
            var o = new float[s.Length];
            float mx = 1e-6f;
            for (int i = 0; i < s.Length; i++)
            {
                float x = s[i];
                // DC blocker with pole 0.996, applied before the lowpass.
                dx = 0.996f * (dx + x - dy);
                dy = x;
                x = dx;                                   // DC-фильтр
                float y = b0 * x + b1 * x1 + b2 * x2 - aa1 * y1 - aa2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                // The difference between the lowpassed and the input signal is the high-frequency
                // part the filter removed; only its magnitude is used.
                float e = y - dx;                         // ВЧ-эмфаза: клик/хруст
                float ae = e < 0 ? -e : e;
                // Envelope follower: it rises fast (0.3 per sample) and falls at rate F; dirt's
                // 0.005 gives a time constant of 200 samples, about 4 ms at 48 kHz.
                env += (ae - env) * (ae > env ? 0.3f : (float)F);
                // A 32-bit xorshift from a fixed seed, so the noise sequence is the same for every
                // clip.
                nz ^= nz << 13; nz ^= nz >> 17; nz ^= nz << 5;
                // The low 16 bits map to [-1, 1), and a one-pole lowpass with coefficient 0.04
                // softens the noise.
                noise += (((nz & 0xFFFF) / 32768f - 1) - noise) * 0.04f;
                // тон toneHz, при wobbleHz > 0 с медленной модуляцией частоты
                double tf = toneHz * (wobbleHz > 0 ? 1 + 0.25 * Math.Sin(2 * Math.PI * wobbleHz * i / sr) : 1);
                // Phase is accumulated rather than computed from i, so frequency changes do not
                // cause jumps.
                ph += 2 * Math.PI * tf / sr;
                // Snow has toneHz 0 and toneGain 0, so its envelope drives noise only, with no tone.
                float v = y + env * (noise * (float)noiseGain + (float)toneGain * (float)Math.Sin(ph)) * 1.6f;
                o[i] = v;
                float av = v < 0 ? -v : v;
                // The peak is tracked for the normalization below.
                if (av > mx) mx = av;
            }
            // нормализация и мягкая сатурация tanh
            float inv = 1f / mx;
            // Dividing by tanh(drive) maps the peak sample to exactly ±1; with drive 3, a sample
            // at half the peak becomes tanh(1.5)/tanh(3) ≈ 0.91.
            float kgain = (float)Math.Tanh(drive);
            for (int i = 0; i < o.Length; i++)
                o[i] = (float)(Math.Tanh(drive * o[i] * inv) / kgain);
            return o;
        }

        /// <summary>Минимальный разбор .bnk Wwise: DIDX/DATA (встроенные WEM)
        /// и HIRC (объекты: 2 — звук, 4 — событие, 5/6/7/9 — контейнеры).</summary>
        private sealed class Bank
        {
            /// <summary>
            /// Kept so Wem can reopen the file on each call.
            /// </summary>
            private readonly string path;
            /// <summary>
            /// Built lazily on the first container lookup in Sounds.
            /// </summary>
            private Dictionary<uint, List<uint>> children;
            /// <summary>
            /// Keyed by the id read from the first 4 bytes of each object body; a later object with
            /// the same id replaces the earlier one.
            /// </summary>
            private readonly Dictionary<uint, (byte type, byte[] body)> objs =
                new Dictionary<uint, (byte type, byte[] body)>();
            /// <summary>
            /// Absolute file offsets of embedded WEMs, computed after the whole file is read.
            /// </summary>
            private readonly Dictionary<uint, (long offset, int size)> didx =
                new Dictionary<uint, (long offset, int size)>();

            public Bank(string path)
            {
                this.path = path;
                using (var fs = File.OpenRead(path))
                using (var br = new BinaryReader(fs))
                {
                    long data = -1;
                    var index = new List<(uint id, uint offset, uint size)>();
                    // Each chunk is a 4-byte tag and a 32-bit little-endian size. The position is
                    // reset to start + size afterwards, so unknown chunks are skipped and an over-
                    // or under-read inside a known chunk does not shift the next one.
                    while (fs.Position + 8 <= fs.Length)
                    {
                        string tag = Encoding.ASCII.GetString(br.ReadBytes(4));
                        uint size = br.ReadUInt32();
                        long start = fs.Position;
                        if (tag == "DIDX")
                        {
                            // Entries are 12 bytes each: id, offset into DATA, size.
                            for (int i = 0; i < size / 12; i++)
                                index.Add((br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32()));
                        }
                        else if (tag == "DATA")
                        {
                            // Only the start of DATA is recorded; the WEM bytes are read later by
                            // Wem.
                            data = start;
                        }
                        else if (tag == "HIRC")
                        {
                            // The HIRC count is followed by objects, each a type byte, a length
                            // and a body.
                            uint count = br.ReadUInt32();
                            for (uint k = 0; k < count; k++)
                            {
                                byte type = br.ReadByte();
                                uint len = br.ReadUInt32();
                                byte[] body = br.ReadBytes((int)len);
                                if (body.Length >= 4) objs[BitConverter.ToUInt32(body, 0)] = (type, body);
                            }
                        }
                        fs.Position = start + size;
                    }
                    // Done after the loop because DIDX offsets are relative to DATA, which may
                    // come later in the file.
                    foreach (var e in index) didx[e.id] = (data + e.offset, (int)e.size);
                }
            }

            /// <summary>Встроенный WEM по id или null.</summary>
            public byte[] Wem(uint id)
            {
                if (!didx.TryGetValue(id, out var d)) return null;
                using (var fs = File.OpenRead(path))
                {
                    fs.Position = d.offset;
                    var buf = new byte[d.size];
                    // The buffer is sized from the index entry.
                    fs.Read(buf, 0, buf.Length);
                    return buf;
                }
            }

            /// <summary>
            /// Same FNV-1 as FnvId, so event names hash to the ids stored in HIRC.
            /// </summary>
            private static uint Fnv(string s)
            {
                uint h = 2166136261u;
                foreach (byte c in Encoding.ASCII.GetBytes(s.ToLowerInvariant()))
                {
                    h = unchecked(h * 16777619u ^ c);
                }
                return h;
            }

            // Родитель-контейнер: первый id в начале тела объекта, который
            // ссылается на контейнер (5, 6, 7 или 9).
            private uint Parent(uint id)
            {
                // The scan steps one byte at a time through at most 30 positions, from 18 in a
                // sound body and from 4 otherwise, and the first value that is the id of a type 5,
                // 6, 7 or 9 object wins.
                var (type, body) = objs[id];
                int start = type == 2 ? 18 : 4;
                for (int i = start; i < Math.Min(body.Length - 4, start + 30); i++)
                {
                    uint p = BitConverter.ToUInt32(body, i);
                    if (p != id && objs.TryGetValue(p, out var o) &&
                        (o.type == 5 || o.type == 6 || o.type == 7 || o.type == 9))
                        return p;
                }
                return 0;
            }

            /// <summary>
            /// Links every type 2, 5, 6 or 9 object under the parent Parent finds; it runs once per
            /// bank.
            /// </summary>
            private void BuildChildren()
            {
                children = new Dictionary<uint, List<uint>>();
                foreach (var kv in objs)
                {
                    byte t = kv.Value.type;
                    if (t != 2 && t != 5 && t != 6 && t != 9) continue;
                    uint p = Parent(kv.Key);
                    if (p == 0) continue;
                    if (!children.TryGetValue(p, out var l)) children[p] = l = new List<uint>();
                    l.Add(kv.Key);
                }
            }

            // Источники звуков под объектом (до 6 уровней вложенности).
            private void Sounds(uint id, List<uint> outSrc, int depth)
            {
                // Depth runs from 0 to 6, so at most seven levels are visited, which also stops
                // any reference cycle.
                if (depth > 6 || !objs.TryGetValue(id, out var o)) return;
                if (o.type == 2)
                {
                    // A sound contributes the 32-bit media id at offset 9 of its body.
                    if (o.body.Length >= 13) outSrc.Add(BitConverter.ToUInt32(o.body, 9));
                    return;
                }
                // The child map is built only on the first lookup that reaches a container.
                if (children == null) BuildChildren();
                if (children.TryGetValue(id, out var kids))
                    foreach (uint k in kids) Sounds(k, outSrc, depth + 1);
            }

            /// <summary>Id медиа, которые играет событие (действия Play).</summary>
            public List<uint> Resolve(string ev)
            {
                var res = new List<uint>();
                // Events are looked up by the FNV hash of their name; a missing id or a non-event
                // object gives an empty list.
                if (!objs.TryGetValue(Fnv(ev), out var e) || e.type != 4) return res;
                // Byte 4 holds the action count, and the action ids follow from offset 5; the
                // bound 9 + 4i ≤ length keeps every 4-byte read inside the body.
                int n = e.body[4];
                for (int i = 0; i < n && 9 + 4 * i <= e.body.Length; i++)
                {
                    uint act = BitConverter.ToUInt32(e.body, 5 + 4 * i);
                    // An action counts only when its 16-bit field at offset 4 equals 0x0403; its
                    // target id at offset 6 is then expanded into media ids by Sounds.
                    if (objs.TryGetValue(act, out var a) && a.body.Length >= 10 &&
                        BitConverter.ToUInt16(a.body, 4) == 0x0403)
                        Sounds(BitConverter.ToUInt32(a.body, 6), res, 0);
                }
                return res;
            }
        }
    }
}
