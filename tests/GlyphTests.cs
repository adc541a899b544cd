/*
 * Captures Host.Out around the charselect command to check its printed outcome, and checks one
 * glyph lookup for a pad name and index.
 */
using System.IO;
using Example;
using RoR2;
using Xunit;

namespace Tests
{
    public class GlyphTests
    {
        [Fact]
        public void CharacterSelectDropsTheXboxSubMeshAndXInputPadsGetPs5Glyphs()
        {
            Host.Load();
            var o = Host.Out; var w = new StringWriter(); Host.Out = w;
            // Host.Out is restored in finally, so a throw leaves no capture behind.
            try { Host.Exec("charselect"); } finally { Host.Out = o; }
            Assert.Contains("character select: Xbox sub-mesh gone, PreviousGlyph on", w.ToString());
            Assert.Contains("texPS5GlyphsUnified_Cross", Glyphs.Lookup("Xbox One Controller", 6));
            Host.Unload();
        }
    }
}
