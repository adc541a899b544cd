// Scenario verbs for the touchpad: fingers, the touchpad click, swipes, a tap, a menu of buttons,
// the Touchpad settings, the glyph table. Each change is one frame of input reports, after one
// frame of the pad as it was (a real pad reports all the time, so the plug-in has seen it); a swipe
// or a tap starts a new touch. The game's HUD shows its scoreboard while "info" reads held, and
// what the game's button queries read is printed after each frame in which it changed (with the
// scoreboard, the pause screen and the selection). And the game's character select screen.
using System;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace Example
{
    // The game's button queries of one frame; a line when the result changes.
    public class GameReads : MonoBehaviour
    {
        static readonly (int id, string name)[] actions = { (28, "Ping"), (19, "Info"), (6, "Equipment"), (5, "Interact"), (18, "Sprint"), (4, "Jump") };
        static readonly string[] uiActions = { "UISubmit", "UICancel", "UITabLeft", "UITabRight" };
        public HUD hud;
        string last = "";

        void Update()
        {
            var p = Host.User.inputPlayer;
            var held = actions.Where(x => p.GetButton(x.id)).Select(x => x.name);
            var down = actions.Where(x => p.GetButtonDown(x.id)).Select(x => x.name).Concat(uiActions.Where(p.GetButtonDown));
            var sel = Host.User.eventSystem.currentSelectedGameObject;
            string line = $"game reads held [{string.Join(" ", held)}] down [{string.Join(" ", down)}]"
                + (hud.scoreboard ? " | scoreboard" : "") + (PauseManager.isPaused ? " | paused" : "") + (sel ? " | selected " + sel.name : "");
            if (line == last) return;
            last = line;
            Host.Out.WriteLine($"frame {Time.frameCount,5}: {line}");
        }
    }

    public static partial class Host
    {
        static GameObject hud;
        static BaseUnityPlugin hudFor;

        // The game's HUD and its queries, made after the plug-in so that each frame they run after it.
        public static void Hud()
        {
            if (hud && hudFor == Plugin) return;
            if (hud) UnityEngine.Object.Destroy(hud);
            hud = new GameObject("HUD");
            hudFor = Plugin;
            var h = hud.AddComponent<HUD>();
            h.localUser = User;
            hud.AddComponent<GameReads>().hud = h;
        }

        // One frame of the pad as it is, then one with the change.
        public static void Touching(Action change) { Hud(); PadFrame(); change(); PadFrame(); }
    }

    public static partial class Scenario
    {
        static (bool, float, float) Finger(string[] a) => a[0] == "off" ? (false, 0f, 0f) : (true, F(a[0]), F(a[1]));

        // touch X Y | touch off, touch2 ...: the first or second finger at x, y (0..1 from the top
        // left), or lifted.
        public static void Touch(string[] a) => Host.Touching(() => Example.Pad.Touch1 = Finger(a));
        public static void Touch2(string[] a) => Host.Touching(() => Example.Pad.Touch2 = Finger(a));

        // padclick on|off: the touchpad's button, where the finger is.
        public static void PadClick(string[] a) => Host.Touching(() => Example.Pad.Click = a[0] == "on");

        // swipe left|right|up|down [2]: a new touch of one (or two) fingers from the middle, moved
        // 0.1 a frame four times, then lifted.
        public static void Swipe(string[] a)
        {
            float dx = a[0] == "left" ? -0.1f : a[0] == "right" ? 0.1f : 0f, dy = a[0] == "up" ? -0.1f : a[0] == "down" ? 0.1f : 0f;
            bool two = a.Length > 1 && a[1] == "2";
            Host.Touching(Lift);
            for (int i = 0; i <= 4; i++)
            {
                Example.Pad.Touch1 = (true, 0.4f + dx * i, 0.5f + dy * i);
                Example.Pad.Touch2 = (two, 0.6f + dx * i, 0.5f + dy * i);
                Host.PadFrame();
            }
            Lift();
            Host.PadFrame();
        }

        // tap: a new light touch, lifted the next frame.
        public static void Tap(string[] a)
        {
            Host.Touching(Lift);
            Example.Pad.Touch1 = (true, 0.5f, 0.5f);
            Host.PadFrame();
            Lift();
            Host.PadFrame();
        }

        static void Lift() => Example.Pad.Touch1 = Example.Pad.Touch2 = (false, 0f, 0f);

        // menu N | menu off: a column of N buttons, the first selected; a click is printed.
        static MPButton[] menu = new MPButton[0];
        public static void Menu(string[] a)
        {
            foreach (var b in menu) UnityEngine.Object.Destroy(b.gameObject);
            menu = Enumerable.Range(1, a[0] == "off" ? 0 : int.Parse(a[0])).Select(i => new GameObject("Item" + i).AddComponent<MPButton>()).ToArray();
            for (int i = 0; i < menu.Length; i++)
            {
                var b = menu[i];
                b.up = i > 0 ? menu[i - 1] : null;
                b.down = i + 1 < menu.Length ? menu[i + 1] : null;
                b.onClick = () => Host.Out.WriteLine("  click " + b.name);
            }
            Host.User.eventSystem.currentSelectedGameObject = menu.Length > 0 ? menu[0].gameObject : null;
        }

        // touchpad KEY VALUE: one of the plug-in's Touchpad settings; verbose on|off: its log.
        public static void Touchpad(string[] a) => Host.Option("Touchpad", a[0], a[1]);
        public static void Verbose(string[] a) => Host.Option("General", "Verbose", (a[0] == "on").ToString());

        // glyph DEVICE ELEMENT: the game's glyph for that controller's element.
        public static void Glyph(string[] a)
            => Host.Out.WriteLine("  " + (Glyphs.Lookup(string.Join(" ", a.SkipLast(1)), int.Parse(a[^1])) ?? "none"));

        // charselect: the game opens its character select screen, built as the game builds it: UI
        // objects under the controller's, a prompt whose text names the PS5 sprite asset with a
        // sub-mesh left over from an Xbox sprite asset, and a gamepad hint showing "PreviousGlyph".
        // After the frames of the plug-in's three relayout passes, whether the Xbox sub-mesh is
        // gone and the glyph is on again.
        public static void CharSelect(string[] a)
        {
            var screen = new GameObject("CharacterSelectUI", typeof(RectTransform));
            var prompt = new GameObject("Prompt", typeof(RectTransform));
            prompt.transform.SetParent(screen.transform);
            var text = prompt.AddComponent<TMPro.TextMeshProUGUI>();
            text.text = "<sprite=\"tmpsprPS5GlyphsUnified\" name=\"texPS5GlyphsUnified_Cross\"> Ready";
            var sub = new GameObject("TMP SubMeshUI [tmpsprXboxOneGlyphs]", typeof(RectTransform));
            sub.transform.SetParent(prompt.transform);
            var mesh = sub.AddComponent<TMPro.TMP_SubMeshUI>();
            mesh.spriteAsset = new TMPro.TMP_SpriteAsset { name = "tmpsprXboxOneGlyphs" };
            mesh.textComponent = text;
            var hint = new GameObject("TabLeft", typeof(RectTransform));
            hint.transform.SetParent(screen.transform);
            var glyph = new GameObject("PreviousGlyph", typeof(RectTransform));
            glyph.transform.SetParent(hint.transform);
            var input = hint.AddComponent<HGGamepadInputEvent>();
            input.actionName = "UITabLeft";
            input.enabledObjectsIfActive = new[] { glyph };
            screen.AddComponent<CharacterSelectController>();     // its OnEnable: the plug-in starts the relayout
            Host.Frames(70);
            Host.Out.WriteLine($"  character select: Xbox sub-mesh {(mesh ? "still there" : "gone")}, PreviousGlyph {(glyph.activeSelf ? "on" : "off")}");
        }
    }
}
