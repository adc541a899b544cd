/*
 * Refine takes the surface kind RoR2 reported for a raycast hit and may replace it with a kind
 * read from the material under the hit. It finds a MeshRenderer near the collider and reads the
 * material's shader family and texture names through Info. It then picks one texture by how
 * steeply the surface faces up, or by the mesh's vertex colour. TexKind maps that texture name to
 * a kind by substring. Every lookup is cached in a static dictionary, and each dictionary is
 * cleared wholesale once it passes its size limit.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DualSenseRain;

internal static class SurfaceProbe
{
    /// <summary>
    /// Keyed by material instance ID.
    /// </summary>
    static readonly Dictionary<int, Mat> mats = new();
    /// <summary>
    /// Keyed by mesh instance ID. An entry with null colours records a mesh that has none usable,
    /// so it is not read again.
    /// </summary>
    static readonly Dictionary<int, MeshColors> meshes = new();
    /// <summary>
    /// Maps a texture name to its kind. Null results are cached too.
    /// </summary>
    static readonly Dictionary<string, string> kinds = new();

    sealed class Mat
    {
        /// <summary>
        /// 0 means a plain material, 1 snow-topped, 2 terrain blend, as set by Info from the shader
        /// name.
        /// </summary>
        public int shader;
        public string top, main, red, redSide, green, blue;
        public float bias;
        public bool snowOn;
    }
    sealed class MeshColors { public Color32[] col; public int[] tri; }

    static readonly Dictionary<int, Renderer> rends = new();

    // The collider belongs to the static piece, the renderer beside it
    static Renderer RendererOf(Collider c)
    {
        int k = c.GetInstanceID();
        if (rends.TryGetValue(k, out var r) && r) return r;
        r = c.GetComponent<MeshRenderer>();
        if (!r) r = c.GetComponentInParent<MeshRenderer>();
        // As a last resort this takes any MeshRenderer under the collider's parent, which may
        // belong to a sibling.
        if (!r && c.transform.parent) r = c.transform.parent.GetComponentInChildren<MeshRenderer>();
        // A stored null or destroyed renderer fails the check above, so it is searched for again
        // on the next call.
        if (rends.Count > 4000) rends.Clear();
        rends[k] = r;
        return r;
    }

    public static string LastDetail;    // material vs the collider's own name
    public static string LastSd;        // what RoR2 reported, so a log reads different ground
    // What RoR2's albedo test could not see: a snow layer setting, or a blend by paint or height
    public static string Refine(string sd, RaycastHit hit)
    {
        LastDetail = null;
        LastSd = sd;
        // A null sd is matched as empty.
        var s0 = (sd ?? "").ToLowerInvariant();
        // These reported kinds are returned before any material is read.
        if (s0.Contains("water") || s0.Contains("lava") || s0.Contains("solus") || s0.Contains("ice")) return sd;
        var col = hit.collider;
        if (!col) return sd;
        var rend = RendererOf(col);
        var sm = rend ? rend.sharedMaterial : null;
        if (!sm) return sd;
        var mi = Info(sm);
        float up = hit.normal.y;
        string tex = null;
        if (mi.shader == 1)      // snow-topped: the layer keeps its own bias, so high ground gives snow
        {
            // up is the normal's y, 1 on flat ground. Bias 0 gives 0.3, clamped to 0.35; bias -0.5
            // gives 0.8; bias -1 gives 1.3, clamped to 0.92.
            float th = Mathf.Clamp(0.3f - mi.bias, 0.35f, 0.92f);
            if (up > th) tex = mi.top; else if (mi.main != null) tex = mi.main;
        }
        else if (mi.shader == 2)        // layered blend: mesh colour decides, normal as fallback
        {
            int ch = Channel(col, hit);
            // Without vertex colours, ground facing up above 0.85 counts as green and ground below
            // 0.55 as red. At 0.7 the channel stays -1, so no texture is chosen.
            if (ch < 0) ch = up > 0.85f ? 1 : up < 0.55f ? 0 : -1;
            if (ch == 0) tex = up > 0.7f ? mi.red : mi.redSide;
            else if (ch == 1) tex = mi.green;
            else if (ch == 2) tex = mi.blue;
            // A snow layer that is switched on blankets everything facing upward
            if (mi.snowOn && up > 0.75f) tex = "snow";
        }
        else tex = mi.main;

        // On metal, wood or machine ground only snow, ice or sand override the reported kind
        string kind = tex == null ? null : TexKind(tex);
        // Built before the override checks, so it names the chosen texture even when sd is
        // returned.
        LastDetail = sm.name + (tex != null ? " / " + tex : "") + string.Format(" / наклон {0:0.00}", up);
        if (kind == null) return sd;
        if ((s0.Contains("metal") || s0.Contains("wood") || s0.Contains("machine"))
            && kind != "snow" && kind != "ice" && kind != "sand") return sd;
        // Here kind replaces sd.
        return kind;
    }

    static Mat Info(Material m)
    {
        int k = m.GetInstanceID();
        if (mats.TryGetValue(k, out var i)) return i;
        i = new Mat();
        var shader = m.shader;
        string sh = shader ? shader.name : "";
        if (sh.Contains("Snow Topped")) i.shader = 1;
        else if (sh.Contains("Terrain Blend")) i.shader = 2;
        i.top = TextureName(m, "_SnowTex");
        i.main = TextureName(m, "_MainTex");
        i.red = TextureName(m, "_RedChannelTopTex");
        // A material without a side texture reuses the red top one.
        i.redSide = TextureName(m, "_RedChannelSideTex") ?? i.red;
        i.green = TextureName(m, "_GreenChannelTex");
        i.blue = TextureName(m, "_BlueChannelTex");
        // The bias stays 0 when the property is missing.
        if (m.HasProperty("_SnowBias")) i.bias = m.GetFloat("_SnowBias");
        i.snowOn = i.shader == 2 && m.HasProperty("_SnowOn") && m.GetFloat("_SnowOn") > 0.5f;
        // With no main texture, the material name is used, so TexKind still has a name to match.
        if (i.main == null) i.main = m.name;
        if (mats.Count > 2000) mats.Clear();
        mats[k] = i;
        return i;
    }

    static string TextureName(Material m, string prop)
    {
        if (!m.HasProperty(prop)) return null;
        var t = m.GetTexture(prop);
        return t ? t.name : null;
    }

    static int Channel(Collider c, RaycastHit hit)
    {
        // Returns -1 unless there is a MeshCollider with a mesh and a valid triangle index.
        if (c is not MeshCollider mc || !mc.sharedMesh || hit.triangleIndex < 0) return -1;
        var mesh = mc.sharedMesh;
        int k = mesh.GetInstanceID();
        if (!meshes.TryGetValue(k, out var m))
        {
            m = new MeshColors();
            try
            {
                // An unreadable mesh leaves the colours null, and that miss is cached.
                if (mesh.isReadable)
                {
                    var cs = mesh.colors32;
                    if (cs != null && cs.Length == mesh.vertexCount) { m.col = cs; m.tri = mesh.triangles; }
                }
            }
            catch { }
            if (meshes.Count > 256) meshes.Clear();
            meshes[k] = m;
        }
        if (m.col == null) return -1;
        // Each triangle takes three entries in the index array.
        int t = hit.triangleIndex * 3;
        if (t + 2 >= m.tri.Length) return -1;
        var bc = hit.barycentricCoordinate;
        // Blends the corner colours with barycentric weights. The strongest channel wins, and ties
        // go to red, then green: r 200, g 200, b 0 gives 0.
        var c0 = m.col[m.tri[t]]; var c1 = m.col[m.tri[t + 1]]; var c2 = m.col[m.tri[t + 2]];
        float r = c0.r * bc.x + c1.r * bc.y + c2.r * bc.z;
        float g = c0.g * bc.x + c1.g * bc.y + c2.g * bc.z;
        float b = c0.b * bc.x + c1.b * bc.y + c2.b * bc.z;
        return r >= g && r >= b ? 0 : (g >= b ? 1 : 2);
    }

    // snow / ice / grass / stone / sand / mud / metal / wood / dirt, by what a pack calls its files
    public static string TexKind(string tex)
    {
        if (kinds.TryGetValue(tex, out var k)) return k;
        var s = tex.ToLowerInvariant();
        // The order of tests decides overlaps. "sandstone" reaches the stone branch before the
        // sand branch, and "snow" wins over everything else.
        if (s.Contains("snow")) k = "snow";
        else if (s.Contains("ice") || s.Contains("glacier") || s.Contains("crystal")) k = "ice";
        else if (s.Contains("grass") || s.Contains("lichen") || s.Contains("moss") || s.Contains("leaf")
              || s.Contains("flower") || s.Contains("vine") || s.Contains("plant")) k = "grass";
        else if (s.Contains("sandstone") || s.Contains("rock") || s.Contains("cliff") || s.Contains("stone")
              || s.Contains("brick") || s.Contains("concrete") || s.Contains("ruin") || s.Contains("boulder")
              || s.Contains("statue") || s.Contains("landscapewall") || s.Contains("marble") || s.Contains("floor")) k = "stone";
        else if (s.Contains("sand") || s.Contains("bauble") || s.Contains("dune")) k = "sand";
        else if (s.Contains("mud") || s.Contains("goo") || s.Contains("swamp") || s.Contains("sap") || s.Contains("shroom")) k = "mud";
        else if (s.Contains("metal") || s.Contains("rust") || s.Contains("chain") || s.Contains("ship")
              || s.Contains("medical") || s.Contains("gold") || s.Contains("coin") || s.Contains("heatvent")) k = "metal";
        else if (s.Contains("wood") || s.Contains("bark") || s.Contains("tree") || s.Contains("plank")
              || s.Contains("box")) k = "wood";
        else if (s.Contains("dirt") || s.Contains("ground") || s.Contains("gravel") || s.Contains("ash") || s.Contains("soil")) k = "dirt";
        else if (s.Contains("trim") || s.Contains("tile") || s.Contains("wall") || s.Contains("pattern")) k = "stone";
        else if (s.Contains("terrain")) k = "dirt";
        else k = null;   // unknown: the reported kind stays
        // Cleared wholesale past 1000 names.
        if (kinds.Count > 1000) kinds.Clear();
        kinds[tex] = k;
        return k;
    }
}
