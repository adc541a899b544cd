// Sound on the pad: the game's sound events, its sound banks, real time for the audio threads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Example
{
    public static partial class Host
    {
        public static GameObject UiSounds;

        public static string BankDir => Path.Combine(Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows");

        // The game's sound banks in StreamingAssets, as Wwise writes them: Global.bnk with its list
        // file Global.txt. Events Play_UI_menuClick and Play_Commando_reload play one sound each;
        // a rock footstep sound is listed under Footstep Material. Media are embedded PCM WEMs.
        public static void MakeBanks()
        {
            uint click = AkSoundEngine.GetIDFromString("Play_UI_menuClick"), reload = AkSoundEngine.GetIDFromString("Play_Commando_reload");
            WriteBank(Path.Combine(BankDir, "Global.bnk"),
                new[] { Sound(1001, 2001), Action(1101, 1001), Event(click, 1101), Sound(1002, 2002), Action(1102, 1002), Event(reload, 1102) },
                new[] { (2001u, Wem(1500f, 0.04f)), (2002u, Wem(600f, 0.15f)), (2003u, Wem(90f, 0.08f)) });
            File.WriteAllLines(Path.Combine(BankDir, "Global.txt"), new[]
            {
                "Event\tID\tName\t\t\tWwise Object Path\tNotes",
                $"\t{click}\tPlay_UI_menuClick\t\t\t\\Default Work Unit\\Play_UI_menuClick\t",
                $"\t{reload}\tPlay_Commando_reload\t\t\t\\Default Work Unit\\Play_Commando_reload\t",
                "",
                "In Memory Audio\tID\tName\tAudio source file\t\tWwise Object Path\tNotes",
                "\t2001\tui_menuClick\t2001.wem\t\t\\Actor-Mixer Hierarchy\\UI\\ui_menuClick\t",
                "\t2002\tcommando_reload\t2002.wem\t\t\\Actor-Mixer Hierarchy\\Commando\\commando_reload\t",
                "\t2003\tstep_rock_01\t2003.wem\t\t\\Actor-Mixer Hierarchy\\Footstep Material\\step_material\\rock\\step_rock_01\t",
            });
        }

        // A bank: BKHD, DIDX and DATA with the embedded media, HIRC with the objects.
        public static void WriteBank(string path, IEnumerable<(byte type, byte[] body)> hirc, IEnumerable<(uint id, byte[] wem)> media)
        {
            var bnk = new MemoryStream();
            var w = new BinaryWriter(bnk);
            void Chunk(string tag, byte[] body) { w.Write(Encoding.ASCII.GetBytes(tag)); w.Write(body.Length); w.Write(body); }
            Chunk("BKHD", Bytes(134u, AkSoundEngine.GetIDFromString(Path.GetFileNameWithoutExtension(path))));
            var didx = new MemoryStream(); var data = new MemoryStream();
            foreach (var (id, wem) in media)
            {
                didx.Write(Bytes(id, (uint)data.Length, wem.Length));
                data.Write(wem);
                while (data.Length % 16 != 0) data.WriteByte(0);
            }
            Chunk("DIDX", didx.ToArray());
            Chunk("DATA", data.ToArray());
            var h = new MemoryStream();
            h.Write(BitConverter.GetBytes(hirc.Count()));
            foreach (var (type, body) in hirc) { h.WriteByte(type); h.Write(BitConverter.GetBytes(body.Length)); h.Write(body); }
            Chunk("HIRC", h.ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bnk.ToArray());
        }

        // HIRC objects: a sound (embedded media, PCM plug-in, its parent container after the bus,
        // then its properties), a container (5 random/sequence, 6 switch, …), an action (0x0403 plays its
        // target), an event.
        public static (byte, byte[]) Sound(uint id, uint media, uint parent = 0)
            => (2, Bytes(id, 0x00010001u, (byte)0, media, 0u, (byte)0, (ushort)0, 0u, parent, (byte)0, (byte)0));
        public static (byte, byte[]) Container(uint id, byte type = 5) => (type, Bytes(id, (ushort)0, 0u, 0u));
        public static (byte, byte[]) Action(uint id, uint target, ushort kind = 0x0403) => (3, Bytes(id, kind, target, 0u));
        public static (byte, byte[]) Event(uint id, params uint[] actions) => (4, Bytes(id, (byte)actions.Length).Concat(actions.SelectMany(BitConverter.GetBytes)).ToArray());

        static byte[] Bytes(params object[] values) => values.SelectMany(v => v switch
        {
            byte b => new[] { b },
            ushort u => BitConverter.GetBytes(u),
            int i => BitConverter.GetBytes(i),
            _ => BitConverter.GetBytes((uint)v),
        }).ToArray();

        // A PCM WEM as Wwise writes it: RIFF/WAVE with the short extensible fmt (24 bytes), mono
        // 16-bit 48 kHz, a sine that fades out.
        public static byte[] Wem(float hz, float seconds)
        {
            int n = (int)(48000 * seconds);
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(4 + 32 + 8 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(24); w.Write((ushort)0xFFFE); w.Write((ushort)1); w.Write(48000); w.Write(96000); w.Write((ushort)2); w.Write((ushort)16);
            w.Write((ushort)6); w.Write((ushort)16); w.Write(4u);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(20000 * Math.Sin(2 * Math.PI * hz * i / 48000) * (1 - i / (double)n)));
            return m.ToArray();
        }
    }

    public static partial class Scenario
    {
        // banks: the game's sound banks are in place; the loader starts the plug-in again so that
        // it finds them.
        public static void Banks(string[] a) { Host.MakeBanks(); Host.Load(); }

        // speaker KEY VALUE: one of the plug-in's Speaker settings.
        public static void Speaker(string[] a) => Host.Option("Speaker", a[0], a[1]);

        // realtime S: S seconds of frames at 60 Hz in real time, for the audio threads.
        public static void Realtime(string[] a)
        {
            for (int i = (int)Math.Round(F(a[0]) * 60f); i > 0; i--) { Thread.Sleep(16); Host.Frames(1); }
        }

        // sound EVENT [self]: the game posts a sound event on a UI object (or the local body) and
        // the host says whether the game's own copy played.
        public static void Sound(string[] a)
        {
            if (!Host.UiSounds) Host.UiSounds = new GameObject("UI sounds");
            int before = AkSoundEngine.Played.Count;
            AkSoundEngine.PostEvent(a[0], a.Length > 1 && a[1] == "self" ? Host.Body.gameObject : Host.UiSounds);
            Host.Out.WriteLine("  game's copy " + (AkSoundEngine.Played.Count > before ? "played" : "skipped"));
        }
    }
}
