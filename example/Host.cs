// The host's part of the game and the loader: it loads the plug-in as the loader does, builds a
// small game world, runs the engine frame by frame and prints what the pad received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace Example
{
    public static partial class Host
    {
        public static TextWriter Out = Console.Out;
        public static readonly List<string> Log = new List<string>();
        public static BaseUnityPlugin Plugin;
        public static GameObject PluginObject;
        public static LocalUser User;
        public static CharacterBody Body;
        public static string Dir;
        static string lastLine;

        // Loads the plug-in: finds the [BepInPlugin] class in its assembly, creates it on a
        // GameObject (Awake runs), as the loader does.
        public static BaseUnityPlugin Load()
        {
            Unload();
            Dir ??= Path.Combine(Path.GetTempPath(), "dsr-host-" + Environment.ProcessId);
            Directory.CreateDirectory(Dir);
            Paths.ConfigPath = Path.Combine(Dir, "config");
            // Each load starts from the defaults, as on a fresh install.
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
            Paths.PluginPath = Path.Combine(Dir, "plugins");
            Paths.CachePath = Path.Combine(Dir, "cache");
            Application.streamingAssetsPath = Path.Combine(Dir, "StreamingAssets");
            var asm = Assembly.Load("DualSenseRain");
            var type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            BaseUnityPlugin.Loaded += OnLoaded;
            PluginObject = new GameObject("BepInEx_Manager");
            Plugin = (BaseUnityPlugin)PluginObject.AddComponent(type);
            BaseUnityPlugin.Loaded -= OnLoaded;
            if (User == null) MakeUser();
            return Plugin;
        }

        static void OnLoaded(ManualLogSource log) => log.LogEvent += (level, text) =>
        {
            lock (Log) Log.Add(text);
            Out.WriteLine("  [" + level + "] " + text);
        };

        public static void Unload()
        {
            if (PluginObject) UnityEngine.Object.Destroy(PluginObject);
            PluginObject = null; Plugin = null;
        }

        static void MakeUser()
        {
            var es = new GameObject("MPEventSystem").AddComponent<MPEventSystem>();
            UnityEngine.EventSystems.EventSystem.current = es;
            User = new LocalUser { inputPlayer = new Rewired.Player(), eventSystem = es };
            LocalUserManager.localUsers.Add(User);
        }

        // Engine frames at 60 Hz; after each frame in which the pad got something new, one line.
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Engine.Tick(1f / 60f);
                Print();
            }
        }

        static void Print()
        {
            var r = Pad.Last();
            string line = r == null ? "no report" : Describe(r);
            var peak = new float[4]; var rms = new float[4];
            int ch = Pad.stub_wave_levels(1, peak, rms, 4);
            if (ch > 0 && peak.Any(p => p > 0.001f)) line += " | audio " + string.Join(" ", peak.Take(ch).Select(p => p.ToString("0.00")));
            ch = Pad.stub_wave_levels(0, peak, rms, 4);
            if (ch > 0 && peak.Any(p => p > 0.001f)) line += " | pc " + string.Join(" ", peak.Take(ch).Select(p => p.ToString("0.00")));
            if (line == lastLine) return;
            lastLine = line;
            Out.WriteLine($"frame {Time.frameCount,5}: {line}");
        }

        // The report's fields: trigger blocks, motors, lightbar, LEDs, audio routing.
        public static string Describe(byte[] r)
        {
            int c = Pad.Common(r);
            string Block(int at, int flag) => (r[c] & flag) != 0 ? BitConverter.ToString(r, c + at, 11).Replace("-", "") : "--";
            bool rumble = (r[c] & 0x02) != 0;
            return $"{(r[0] == 0x31 ? "BT" : "USB")} R2 {Block(10, 0x04)} L2 {Block(21, 0x08)}"
                + $" motors {(rumble ? $"L{r[c + 3],3} R{r[c + 2],3}" : "HD")}"
                + ((r[c + 1] & 0x04) != 0 ? $" light {r[c + 44]:X2}{r[c + 45]:X2}{r[c + 46]:X2}" : "")
                + ((r[c + 1] & 0x10) != 0 ? " leds " + Convert.ToString(r[c + 43], 2).PadLeft(5, '0') : "")
                + ((r[c] & 0x80) != 0 ? ((r[c + 7] >> 4) == 0 ? " jack" : " speaker") : "");
        }

        // One scenario line: a verb and its arguments; # starts a comment.
        public static void Exec(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            Out.WriteLine("> " + line.Trim());
            var m = typeof(Scenario).GetMethod(words[0], BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException("unknown scenario line: " + line);
            m.Invoke(null, new object[] { words.Skip(1).ToArray() });
        }

        public static int Main(string[] args)
        {
            Load();
            foreach (var line in File.ReadAllLines(args.Length > 0 ? args[0] : "example/scenario.txt")) Exec(line);
            Unload();
            return 0;
        }
    }

    // Scenario verbs: each public static method is one verb, taking the line's other words.
    public static partial class Scenario
    {
        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        // frames N: run N engine frames.
        public static void Frames(string[] a) => Host.Frames(int.Parse(a[0]));

        // pad usb|bt|none: plug the pad in over USB or Bluetooth, or unplug it.
        public static void Pad(string[] a) => Example.Pad.Connect(a[0]);

        // headset on|off: the 3.5 mm jack, sent in the next input reports.
        public static void Headset(string[] a) { Example.Pad.Headset = a[0] == "on"; Example.Pad.Queue(); Example.Pad.stub_wait_input(1000); }

        // input N: queue N input reports with the current sensor and button state.
        public static void Input(string[] a) { for (int i = 0; i < int.Parse(a[0]); i++) Example.Pad.Queue(); Example.Pad.stub_wait_input(1000); }
    }
}
