using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using RoR2;

namespace DualSenseRain
{
    /// <summary>
    /// Подмена значков кнопок в подсказках на значки DualSense.
    ///
    /// 1. Родные PS5-значки из таблицы Glyphs.glyphMap (спрайты тега tmpsprPS5GlyphsUnified)
    ///    выравниваются по размеру и отступу.
    /// 2. Для XInput-геймпадов в ту же таблицу добавляются привязки к спрайтам DualSense.
    ///
    /// Типы-ключи глифов — приватные вложенные классы; структура читается через FieldInfo,
    /// а новые объекты создаются через Activator.
    /// </summary>
    internal static class GlyphPatcher
    {
        /// <summary>
        /// Sprite asset tag, used both to recognise the game's own PS5 icons and to build the new
        /// XInput entries.
        /// </summary>
        private const string Asset = "tmpsprPS5GlyphsUnified";

        private static string[] XInputNames => new[]
        {
            DefaultControllerMaps.xbox360ControllerName,
            DefaultControllerMaps.xboxOneControllerName,
            "XInput Gamepad", "XInput Gamepad 0", "XInput Gamepad 1",
            "XInput Gamepad 2", "XInput Gamepad 3", "Gamepad", "Controller",
        };

        /// <summary>Таблица XInput-кнопка → имя DualSense-значка в тестуре.</summary>
        private static readonly (int Key, string Ds)[] XInputToPs5 =
        {
            (0, "LS"), (1, "LS"), (2, "RS"), (3, "RS"),
            (4, "L2"), (5, "R2"),
            (6, "Cross"), (7, "Circle"), (8, "Square"), (9, "Triangle"),
            (10, "L1"), (11, "R1"),
            (12, "Create"), (13, "Options"), (14, "L3"), (15, "R3"),
            (16, "Up"), (17, "Right"), (18, "Down"), (19, "Left"),
        };

        public static bool Applied { get; private set; }

        // Размер значка относительно текста и отступ по бокам в em.
        public static float Scale = 0.85f;
        public static float Spacing = 0.12f;

        /// <summary>
        /// InvariantCulture keeps a dot as the decimal separator in every locale. With Scale 0.85
        /// and Spacing 0.12 this gives "&lt;size=85%&gt;" and "&lt;space=0.12em&gt;" on both sides.
        /// </summary>
        private static string Wrap(string sprite) => string.Format(CultureInfo.InvariantCulture,
            "<nobr><space={1:0.##}em><size={0:0}%><voffset=0.06em>{2}</voffset></size><space={1:0.##}em></nobr>", Scale * 100f, Spacing, sprite);

        public static void Apply(Action<string> log)
        {
            // Wrapping an entry twice would nest the tags, so Apply runs at most once. A failed
            // attempt leaves Applied false, so it can be tried again.
            if (Applied) return;
            try
            {
                var gType = typeof(Glyphs);
                // Runs the static constructor of Glyphs so glyphMap is filled before it is read.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(gType.TypeHandle);

                FieldInfo glyphMapField = gType.GetField("glyphMap", BindingFlags.Static | BindingFlags.NonPublic);
                Type keyType = gType.GetNestedType("GlyphKey", BindingFlags.NonPublic);
                // Both members are private and looked up by name. If either is absent, give up
                // with a log message instead of throwing.
                if (glyphMapField == null || keyType == null)
                {
                    log("Не нашёл Glyphs.glyphMap — иконки не изменены (игра обновилась?).");
                    return;
                }
                var glyphMap = (IDictionary)glyphMapField.GetValue(null);

                int added = 0, replaced = 0;

                // 1) родные PS5-значки оборачиваем размером и отступом.
                // 2) добавляем привязки XInput-геймпадов к значкам DualSense.
                var wrapped = new ArrayList(glyphMap.Keys);
                // Iterates a copy of the keys, because assigning glyphMap[k] while enumerating
                // Keys would invalidate the enumerator.
                foreach (object kObj in wrapped)
                {
                    if (!(glyphMap[kObj] is string s)) continue;
                    // Only string values that reference the PS5 asset are wrapped. Other devices'
                    // icons stay as they are.
                    if (!s.StartsWith("<sprite=\"" + Asset + "\""))
                        continue;
                    glyphMap[kObj] = Wrap(s);
                    replaced++;
                }
                foreach (string device in XInputNames)
                    foreach ((int key, string ds) in XInputToPs5)
                    {
                        // GlyphKey must have a constructor taking (device name, element id) in
                        // this order. The indexer overwrites existing entries, so added counts
                        // every pair: 9 names × 20 buttons = 180.
                        var gk = Activator.CreateInstance(keyType, new object[] { device, key });
                        glyphMap[gk] = Wrap("<sprite=\"" + Asset + "\" name=\"texPS5GlyphsUnified_" + ds + "\">");
                        added++;
                    }

                Applied = true;
                log($"Иконки PS5: XInput-геймпады {added} привязок, родные значки DualSense выровнены: {replaced} (размер {Scale:0.##}, отступ {Spacing:0.##}em).");

                // Обновляем отображение привязок, чтобы подсказки перерисовались с новыми значками.
                try { RoR2.InputBindingDisplayController.onBindingsChanged?.Invoke(); } catch { }
            }
            catch (Exception e) { log("Ошибка подмены иконок: " + e); }
        }
    }
}
