using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using Xunit;

namespace Tests
{
    public class SpeakerTests
    {
        static string Run(params string[] lines)
        {
            var o = Host.Out; var w = new StringWriter(); Host.Out = w;
            try { foreach (var l in lines) Host.Exec(l); } finally { Host.Out = o; }
            return w.ToString();
        }

        // Loads the plug-in (again once the game's banks are written, if any) with the pad on USB and
        // runs frames in real time until HD haptics run and the game's sounds have been looked at.
        static List<string> Load(Action banks = null)
        {
            Run("pad none");
            Host.Load();
            int from = Host.Log.Count;
            if (banks != null) { banks(); Host.Load(); }
            Run("pad usb");
            List<string> log() { lock (Host.Log) return Host.Log.Skip(from).ToList(); }
            for (int i = 0; i < 300 && !(Pad.Last() is byte[] r && Host.Describe(r).Contains("motors HD")
                && log().Any(l => l.StartsWith("Звуки игры:") || l.StartsWith("Звуки игры загружены"))); i++) Run("realtime 0.02");
            Assert.Contains("motors HD", Host.Describe(Pad.Last()));
            return log();
        }

        // The highest level per channel over the printed frames: "audio" the pad's 4 channels, "pc" the PC's 2.
        static float[] Peaks(string output, string tag) => output.Split('\n')
            .Select(l => l.Split(" | ").FirstOrDefault(p => p.StartsWith(tag + " ")))
            .Where(p => p != null).Select(p => p.Split(' ').Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .Aggregate(new float[4], (m, v) => m.Select((x, i) => i < v.Length ? Math.Max(x, v[i]) : x).ToArray());

        [Fact]
        public void HdHapticsSpeakerAndBankClipsOnUsbCuesOnThePcOverBluetooth()
        {
            try
            {
                Load(Host.MakeBanks);
                // Rolling with no loop of the body's in the banks: the grind at full strength, not damped for a loop.
                Run("survivor ToolbotBody", "frames 2");
                var p = Peaks(Run("run 7", "realtime 0.3", "run 0"), "audio");
                Assert.True(p[2] > 0.08f, string.Join(" ", p));
                Run("survivor CommandoBody", "ground sd_rock", "realtime 0.3");
                // A step on the motor channels only.
                p = Peaks(Run("step", "realtime 0.3"), "audio");
                Assert.True(p[0] == 0f && p[2] > 0.01f, string.Join(" ", p));
                // The bank's click clip (peak 0.5 × volume 0.6) on the speaker channels; the game's copy skipped.
                var o = Run("sound Play_UI_menuClick", "realtime 0.3");
                Assert.Contains("game's copy skipped", o);
                Assert.InRange(Peaks(o, "audio")[0], 0.25f, 0.3f);
                Assert.Contains("game's copy skipped", Run("sound Play_Commando_reload self"));
                Assert.Contains("game's copy played", Run("realtime 0.2", "speaker GameSounds false", "sound Play_Commando_reload self"));
                Run("speaker GameSounds true");
                // The equipment's impulse on the motor channels, its cue on the speaker channels.
                p = Peaks(Run("equipment", "realtime 0.3"), "audio");
                Assert.True(p[0] > 0.05f && p[2] > 0.05f && p[3] > 0.05f, string.Join(" ", p));

                // Bluetooth: HD stops, rumble goes back to the report, the game keeps its sounds, cues go to the PC.
                Run("pad bt", "realtime 0.2", "frames 120", "realtime 0.1");
                o = Run("sound Play_UI_menuClick", "equipment", "realtime 0.3");
                Assert.Contains("game's copy played", o);
                Assert.Contains(" motors L", Host.Describe(Pad.Last()));
                Assert.True(Peaks(o, "pc")[0] > 0.1f);
                Assert.True(Peaks(o, "audio").All(v => v == 0f));
            }
            finally { Directory.Delete(Host.BankDir, true); Host.Unload(); }
        }

        [Fact]
        public void GameSpeakerClaimsListedEventsAndTheirQuickRepeatsOnly()
        {
            Load();
            Run("survivor CommandoBody", "frames 2");
            // A repeat within 0.12 s is claimed too but not played again: one click on the pad (0.21), not two.
            var o = Run("sound Play_UI_menuClick", "sound Play_UI_menuClick", "realtime 0.3");
            Assert.Equal(2, o.Split("game's copy skipped").Length - 1);
            Assert.InRange(Peaks(o, "audio")[0], 0.15f, 0.25f);
            Assert.Contains("played", Run("sound Play_UI_item_land_tier1"));      // a UI event the pad does not take
            Assert.Contains("played", Run("sound Play_Commando_reload self"));    // no bank: no clip of its own

            // By id, and with a callback: the game's copy starts for its callback and is stopped at once.
            int before = AkSoundEngine.Played.Count;
            AkSoundEngine.PostEvent(AkSoundEngine.GetIDFromString("Play_UI_coin"), Host.UiSounds);
            Assert.Equal(before, AkSoundEngine.Played.Count);
            uint id = AkSoundEngine.PostEvent("Play_UI_chest_unlock", Host.UiSounds, 8, (c, t, i) => { }, null);
            Assert.Equal(new[] { "Play_UI_chest_unlock", "stop " + id }, AkSoundEngine.Played.Skip(before));

            // OnlyInController off: the pad plays it and so does the game.
            try { Assert.Contains("played", Run("speaker OnlyInController false", "frames 10", "sound Play_UI_menuClick")); }
            finally { Run("speaker OnlyInController true"); Host.Unload(); }
        }

        [Fact]
        public void GameAudioResolvesEventsThroughContainersStepsReloadsAndLoops()
        {
            uint Id(string s) => AkSoundEngine.GetIDFromString(s);
            var vorbis = Host.Wem(300f, 0.02f);
            vorbis[20] = vorbis[21] = 0xFF;                                        // another codec
            void Banks()
            {
                Host.WriteBank(Path.Combine(Host.BankDir, "Global.bnk"), new[]
                {
                    // menuClick: a random container of two sounds; menuHover: a stop action; menuBack: not PCM;
                    // coin: media in a loose .wem beside the banks; a reload.
                    Host.Event(Id("Play_UI_menuClick"), 1300), Host.Action(1300, 1200), Host.Container(1200),
                    Host.Sound(1201, 3001, parent: 1200), Host.Sound(1202, 3002, parent: 1200),
                    Host.Event(Id("Play_UI_menuHover"), 1301), Host.Action(1301, 1203, kind: 0x0102), Host.Sound(1203, 3003),
                    Host.Event(Id("Play_UI_menuBack"), 1302), Host.Action(1302, 1204), Host.Sound(1204, 3004),
                    Host.Event(Id("Play_UI_coin"), 1303), Host.Action(1303, 1205), Host.Sound(1205, 3005),
                    Host.Event(Id("Play_Bandit2_reload"), 1304), Host.Action(1304, 1206), Host.Sound(1206, 3006),
                }, new uint[] { 3001, 3002, 3003, 3006, 3007, 3008, 3009 }.Select(m => (m, Host.Wem(200f, 0.02f))).Append((3004u, vorbis)));
                File.WriteAllBytes(Path.Combine(Host.BankDir, "3005.wem"), Host.Wem(200f, 0.02f));
                File.WriteAllLines(Path.Combine(Host.BankDir, "Global.txt"), new[]
                {
                    $"\t{Id("Play_Bandit2_reload")}\tPlay_Bandit2_reload\t\t\t\\Default Work Unit\\Play_Bandit2_reload\t",
                    "\t3007\tstep_rock\t3007.wem\t\t\\Actor-Mixer Hierarchy\\Footstep Material\\step_material\\rock\\step_rock\t",
                    "\t3008\tstep_metal\t3008.wem\t\t\\Actor-Mixer Hierarchy\\Footstep Material\\step_material\\metal\\step_metal\t",
                    "\t3009\tland_rock\t3009.wem\t\t\\Actor-Mixer Hierarchy\\Footstep Material\\land_material\\rock\\land_rock\t",
                });
                Host.WriteBank(Path.Combine(Host.BankDir, "char_Toolbot.bnk"), new (byte, byte[])[0], new[] { (3010u, Host.Wem(80f, 0.05f)) });
                File.WriteAllText(Path.Combine(Host.BankDir, "char_Toolbot.txt"), "\t3010\tMULT_walk_loop_01\t3010.wem\t\t\\Actor-Mixer Hierarchy\\Toolbot\\MULT_walk_loop_01\t\n");
                // A mod's bank straight in the plugins folder, its reload event named in the mod's dll beside it.
                Host.WriteBank(Path.Combine(BepInEx.Paths.PluginPath, "Mod.bnk"), new[] { Host.Event(Id("Play_Mod_reload"), 1305), Host.Action(1305, 1207), Host.Sound(1207, 3011) },
                    new[] { (3011u, Host.Wem(200f, 0.02f)) });
                File.WriteAllBytes(Path.Combine(BepInEx.Paths.PluginPath, "Mod.dll"), Encoding.Unicode.GetBytes("Play_Mod_reload"));
            }
            try
            {
                var log = Load(Banks);
                Assert.Contains("Звуки игры загружены: в динамик 3, шагов по поверхностям 3 (rock 1, metal 1), езда/бег: ToolbotBody.", log);
                Assert.Contains("Звуки перезарядки из игры и модов: 2 событий.", log);
                Assert.Contains("vgmstream: 3004 не декодировался (-2)", log);
            }
            finally { Directory.Delete(Host.BankDir, true); Directory.Delete(BepInEx.Paths.PluginPath, true); Host.Unload(); }
        }

        static readonly Func<string, int, float[]> LoadWav = (Func<string, int, float[]>)typeof(DualSenseRain.Plugin).Assembly
            .GetType("DualSenseRain.GameSounds").GetMethod("LoadWav").CreateDelegate(typeof(Func<string, int, float[]>));

        // A WAV file: fmt (tag, channels, rate, bits; 40 bytes with the subformat when extensible),
        // an odd-sized LIST chunk, then data (its size field may claim more than is there).
        static string Wav(int tag, int ch, int rate, int bits, byte[] data, int sub = 0, int claim = -1)
        {
            var m = new MemoryStream(); var w = new BinaryWriter(m);
            int fmt = tag == 0xFFFE ? 40 : 16, align = ch * bits / 8;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(fmt);
            w.Write((ushort)tag); w.Write((ushort)ch); w.Write(rate); w.Write(rate * align); w.Write((ushort)align); w.Write((ushort)bits);
            if (fmt == 40) { w.Write((ushort)22); w.Write((ushort)bits); w.Write(3u); w.Write((ushort)sub); w.Write(new byte[14]); }
            w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[4]);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(claim < 0 ? data.Length : claim); w.Write(data);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, m.ToArray());
            wavs.Add(path);
            return path;
        }
        static readonly List<string> wavs = new List<string>();

        static byte[] B(params object[] v) => v.SelectMany(x => x switch
        {
            byte b => new[] { b }, short s => BitConverter.GetBytes(s), float f => BitConverter.GetBytes(f), _ => BitConverter.GetBytes((int)x),
        }).ToArray();

        [Fact]
        public void LoadWavReadsPcmAndFloatToMonoAndResamplesLinearly()
        {
            try
            {
                // Channels are averaged: 16-bit stereo (0.5, -0.25) and (-1, 0).
                Assert.Equal(new[] { 0.125f, -0.5f }, LoadWav(Wav(1, 2, 48000, 16, B((short)16384, (short)-8192, (short)-32768, (short)0)), 48000));
                Assert.Equal(new[] { 0.5f, -1f }, LoadWav(Wav(1, 1, 48000, 8, B((byte)192, (byte)0)), 48000));
                Assert.Equal(new[] { -0.5f }, LoadWav(Wav(1, 1, 48000, 24, B((byte)0, (byte)0, (byte)0xC0)), 48000));
                Assert.Equal(new[] { 0.25f }, LoadWav(Wav(1, 1, 48000, 32, B(0x20000000)), 48000));
                Assert.Equal(new[] { 0.75f }, LoadWav(Wav(3, 1, 48000, 32, B(0.75f)), 48000));
                Assert.Equal(new[] { 0.75f }, LoadWav(Wav(0xFFFE, 1, 48000, 32, B(0.75f), sub: 3), 48000));
                // A data size past the end is cut to what is there.
                Assert.Equal(new[] { 0.5f }, LoadWav(Wav(1, 1, 48000, 16, B((short)16384), claim: 1000), 48000));
                // 24 kHz to 48 kHz: every other sample is between two neighbours; the last holds.
                Assert.Equal(new[] { 0f, 0.25f, 0.5f, 0.5f }, LoadWav(Wav(1, 1, 24000, 16, B((short)0, (short)16384)), 48000));
                // Not a WAV, another codec (ADPCM): null.
                string text = Path.GetTempFileName();
                wavs.Add(text);
                File.WriteAllText(text, "not a wave file");
                Assert.Null(LoadWav(text, 48000));
                Assert.Null(LoadWav(Wav(2, 1, 48000, 16, B((short)1)), 48000));
            }
            finally { wavs.ForEach(File.Delete); }
        }
    }
}
