/*
 * Finds a lit shader for the sling and caches it. Get searches in order: Shader.Find with each
 * preferred name, then all loaded shaders matched to those names in the same order, then any
 * LitMAS shader that is not transparent, then the shader of an opaque material on the player rig
 * that has a base or main colour property. Pick stores and logs the winner and records how it was
 * found in Info. If nothing is found, Info says so and null is returned; the cache stays empty, so
 * the next call searches again.
 */
using BoneLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace OpenSling;

internal static class LitShader
{
    private static Shader _cached;
    internal static string Info { get; private set; } = "";

    private static readonly string[] Preferred =
    {
        "Universal Render Pipeline/Lit",
        "Universal Render Pipeline/Lit (PBR Workflow)",
        "SLZ/LitMAS/LitMAS Opaque",
        "SLZ/LitMAS/LitMAS Standard",
        "Universal Render Pipeline/Simple Lit"
    };

    /// <summary>Unity returns a wrapper whose native object is gone rather than
    /// null here, and the comparison throws; treat those as not there.</summary>
    private static bool Ok(Shader s)
    {
        // Also rejects shaders the current hardware doesn't support.
        try { return s != null && !s.WasCollected && s.isSupported; }
        catch { return false; }
    }

    internal static Shader Get()
    {
        // The cached shader is checked again on every call, because its native object can
        // disappear later.
        if (Ok(_cached)) return _cached;
        _cached = null;
        try
        {
            foreach (var n in Preferred)
            {
                var found = Shader.Find(n);
                if (Ok(found)) return Pick(found, "found");
            }
            // Loaded shaders are searched by name as well, to catch any that Shader.Find did not
            // return.
            var all = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (var n in Preferred)
                foreach (var s in all)
                    if (Ok(s) && s.name == n) return Pick(s, "loaded");
            foreach (var s in all)
                if (Ok(s) && s.name.Contains("LitMAS") && !s.name.Contains("Transparent")) return Pick(s, "loaded");
            var rm = Player.RigManager;
            if (rm != null)
                foreach (var r in rm.GetComponentsInChildren<Renderer>(true))
                    if (r != null)
                        foreach (var m in r.sharedMaterials)
                            if (m != null && Ok(m.shader) && m.renderQueue < 2500
                                && (m.HasProperty("_BaseColor") || m.HasProperty("_Color")))
                                return Pick(m.shader, "player's");
        }
        catch (Exception e)
        {
            Main.LogOnce("lit-shader", e);
        }
        Info = "no lit shader found";
        return null;
    }

    private static Shader Pick(Shader sh, string how)
    {
        _cached = sh;
        Info = $"{sh.name} ({how})";
        Main.Log.Msg("Sling shader: " + Info);
        return sh;
    }
}
