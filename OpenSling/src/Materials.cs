using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OpenSling;

/// <summary>Procedural PBR materials. Nothing here touches game assets.</summary>
internal static class Materials
{
    /// <summary>
    /// Styled materials keyed by the style's int value; LeatherPadded folds into the Leather key,
    /// so both styles share one material.
    /// </summary>
    private static readonly Dictionary<int, Material> Cache = new();
    private static Material? _metal;

    // Textures loaded from the embedded resources, by file name.
    private static readonly Dictionary<string, Texture2D?> Textures = new();
    /// <summary>
    /// Assigned nowhere in this file; Lit reads LitShader.Get() instead.
    /// </summary>
    private static Shader? _lit;

    // Must never be garbage-collected once handed to native code, or the sling
    // catches pink and the strap vanishes.
    internal static void Keep(UnityEngine.Object o)
    {
        // A null or already destroyed object is skipped, so callers may pass a failed load without
        // checking.
        if (o == null)
        {
            return;
        }
        // Keeps Unity's unused-asset sweep from unloading the object while only native code refers
        // to it.
        o.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        // DontDestroyOnLoad is only called for GameObjects; materials and textures rely on the
        // hide flag alone.
        if (o.TryCast<UnityEngine.GameObject>() != null)
        {
            UnityEngine.Object.DontDestroyOnLoad(o);
        }
    }

    /// <summary>
    /// Falls back to the URP Unlit shader when LitShader.Get() returns null, so Make always gets a
    /// shader to build with.
    /// </summary>
    internal static Shader Lit => LitShader.Get() ?? Shader.Find("Universal Render Pipeline/Unlit")!;

    internal static Material Make(string name, Color color, float smooth, float metallic)
    {
        Material m = new Material(Lit)
        {
            name = name,
        };
        // Both the URP and legacy property names are set, and only those the shader has, so one
        // call works whichever shader Lit resolves to.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        // Instancing lets several slings that share one cached material batch together.
        m.enableInstancing = true;
        Keep(m);
        return m;
    }

    /// <summary>Everything rebuilds after a level change or mod reload.</summary>
    internal static void Forget()
    {
        // Only the styled cache, metal, suede, both thread slots and the per-colour threads are
        // destroyed; loaded textures and the suede texture stay cached for the next rebuild.
        foreach (var m in Cache.Values) if (m != null && !m.WasCollected) Object.Destroy(m);
        if (_metal != null && !_metal.WasCollected) Object.Destroy(_metal);
        Cache.Clear();
        _metal = null;
        foreach (var m in new[] { _suede, _thread }) if (m != null && !m.WasCollected) Object.Destroy(m);
        _thread = null;
        _suede = null;
        foreach (var m in Threads.Values) if (m != null && !m.WasCollected) Object.Destroy(m);
        Threads.Clear();
    }

    /// <summary>The thread follows the strap colour: black on black and
    /// tan on the brown strap, green on the green, and so on.</summary>
    private static readonly Dictionary<int, Material> Threads = new();

    /// <summary>
    /// True when the material or its shader is gone or unsupported, which happens after a level
    /// change; every cached getter rebuilds on true.
    /// </summary>
    internal static bool Broken(Material? m)
    {
        if (m == null || m.WasCollected) return true;
        try
        {
            Shader? sh = m.shader;
            return sh == null || sh.WasCollected || !sh.isSupported;
        }
        catch
        {
            // Unity has lost the object.
            return true;
        }
    }

    internal static Material For(SlingStyle st)
    {
        // LeatherPadded used to have its own slot, which would hold a texture
        // we no longer use. It settles into the same slot as Leather now.
        int key = (int)(st == SlingStyle.LeatherPadded ? SlingStyle.Leather : st);
        // A cached entry is reused only while it still works, so a material lost on a level change
        // is rebuilt here on next use.
        if (Cache.TryGetValue(key, out Material m) && !Broken(m)) return m;
        m = st switch
        {
            SlingStyle.Leather or SlingStyle.LeatherPadded
                => Textured("OpenSling_Leather", "leather.jpg", new Color(0.46f, 0.28f, 0.14f), 0.38f),
            SlingStyle.Green => Textured("OpenSling_Green", "green.jpg", new Color(0.21f, 0.26f, 0.13f), 0.08f),
            SlingStyle.Brown => Textured("OpenSling_Brown", "brown.jpg", new Color(0.27f, 0.16f, 0.08f), 0.08f),
            _ => Textured("OpenSling_Black", "black.jpg", new Color(0.035f, 0.035f, 0.04f), 0.18f),
        };
        Cache[key] = m;
        return m;
    }

    private static Texture2D? Texture(string file)
    {
        // Failed loads are cached as null too, so a missing or bad resource is attempted once and
        // not again each frame.
        if (Textures.TryGetValue(file, out Texture2D t)) return t;
        t = null;
        try
        {
            using var s = typeof(Materials).Assembly.GetManifestResourceStream("OpenSling.Textures." + file);
            if (s != null)
            {
                // Read loops because a stream may return fewer bytes than asked; if it ends early,
                // the rest of the buffer stays zero.
                byte[] data = new byte[s.Length];
                int n = 0;
                while (n < data.Length)
                {
                    int r = s.Read(data, n, data.Length - n);
                    if (r <= 0)
                    {
                        break;
                    }
                    n += r;
                }

                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
                {
                    name = "OpenSling_" + file,
                };
                // On a failed decode the texture object is just dropped without Keep.
                if (!ImageConversion.LoadImage(t, new Il2CppStructArray<byte>(data), false))
                {
                    t = null;
                }
                else
                {
                    t.wrapModeU = TextureWrapMode.Mirror;
                    // Clamp vertically: V runs across the strap's width, so the
                    // image's top and bottom rows must not bleed into each other
                    // along the strap's edges.
                    t.wrapModeV = TextureWrapMode.Clamp;
                    // Anisotropic trilinear filtering keeps the grain from shimmering at grazing
                    // angles along the strap.
                    t.anisoLevel = 4;
                    t.filterMode = FilterMode.Trilinear;
                    Keep(t);
                }
            }
        }
        catch (Exception ex)
        {
            // Logged once per file name so a broken resource doesn't flood the log.
            Main.LogOnce("texture-" + file, ex);
            t = null;
        }
        Textures[file] = t;
        return t;
    }

    private static Texture2D? _suedeTex;
    private static Material? _suede;

    /// <summary>Shown on the shoulder pad in place of the leather so the pad reads as
    /// soft goods rather than a slab of wood grain.</summary>
    internal static Material Suede
    {
        get
        {
            // The white base colour lets the texture supply the whole suede tint.
            if (!Broken(_suede)) return _suede!;
            _suede = Make("OpenSling_Suede", Color.white, 0.04f, 0f);
            // The texture survives Forget and is rebuilt only when Unity has collected it.
            if (_suedeTex == null || _suedeTex.WasCollected)
            {
                _suedeTex = new Texture2D(128, 128, TextureFormat.RGBA32, mipChain: true)
                {
                    name = "OpenSling_Suede",
                };
                var pix = new Il2CppStructArray<Color>(128 * 128);
                // A fixed seed gives the same grain every rebuild.
                var rnd = new System.Random(7);
                var dark = new Color(0.19f, 0.125f, 0.09f);
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // Tileable noise: sampling a torus.
                        float u = x / 128f * Mathf.PI * 2f;
                        float v = y / 128f * Mathf.PI * 2f;
                        // Cos/sin of u and v trace a closed loop in noise space, so the edges at 0
                        // and 128 meet and the tile repeats without a seam.
                        float a = Mathf.PerlinNoise(3f + Mathf.Cos(u) * 1.2f + Mathf.Sin(v) * 0.4f,
                                                    7f + Mathf.Sin(u) * 1.2f + Mathf.Cos(v) * 1.2f);
                        float grain = (float)rnd.NextDouble();
                        // k ranges about 0.76 to 1.16, e.g. a=0.5 and grain=0.5 give 0.96 times
                        // the dark brown.
                        float k = 0.82f + a * 0.28f + (grain - 0.5f) * 0.12f;
                        pix[y * 128 + x] = new Color(dark.r * k, dark.g * k, dark.b * k, 1f);
                    }
                }
                _suedeTex.SetPixels(pix);
                _suedeTex.Apply(updateMipmaps: true);
                _suedeTex.wrapMode = TextureWrapMode.Repeat;
                _suedeTex.filterMode = FilterMode.Trilinear;
                _suedeTex.anisoLevel = 4;
                Keep(_suedeTex);
            }
            if (_suede.HasProperty("_BaseMap")) _suede.SetTexture("_BaseMap", _suedeTex);
            if (_suede.HasProperty("_MainTex")) _suede.SetTexture("_MainTex", _suedeTex);
            return _suede;
        }
    }

    /// <summary>The thread follows the strap colour: black on black and
    /// tan on the brown strap, green on the green, and so on.</summary>
    internal static Material ThreadFor(SlingStyle st)
    {
        // Leather, padded leather and brown share the tan slot 1, green uses slot 2, and every
        // other style uses black slot 0.
        int k = st == SlingStyle.Leather || st == SlingStyle.LeatherPadded
            || st == SlingStyle.Brown ? 1 : st == SlingStyle.Green ? 2 : 0;
        if (Threads.TryGetValue(k, out Material m) && !Broken(m)) return m;
        m = k switch
        {
            1 => Make("OpenSling_ThreadTan", new Color(0.66f, 0.50f, 0.36f), 0.15f, 0),
            2 => Make("OpenSling_ThreadGreen", new Color(0.12f, 0.15f, 0.08f), 0.25f, 0),
            _ => Make("OpenSling_ThreadBlack", new Color(0.075f, 0.075f, 0.08f), 0.35f, 0),
        };
        Threads[k] = m;
        return m;
    }

    private static Material? _thread;

    /// <summary>The shoulder pad's stitching. A warm tan, because dark thread on the
    /// dark suede did not show at any distance.</summary>
    internal static Material Thread
    {
        get
        {
            if (Broken(_thread)) _thread = Make("OpenSling_Thread", new Color(0.66f, 0.50f, 0.36f), 0.15f, 0f);
            return _thread;
        }
    }

    private static Material Textured(string name, string file, Color fallback, float smooth)
    {
        Texture2D? tex = Texture(file);
        // White when textured so the texture shows its own colours; the flat fallback colour is
        // used only when the image failed.
        Material m = Make(name, tex != null ? Color.white : fallback, smooth, 0f);
        if (tex != null)
        {
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        }
        return m;
    }

    /// <summary>The style's texture width over its height; 6 when there is
    /// no texture.</summary>
    internal static float Aspect(SlingStyle st)
    {
        string? file = st switch
        {
            SlingStyle.Leather or SlingStyle.LeatherPadded => "leather.jpg",
            SlingStyle.Green => "green.jpg",
            SlingStyle.Brown => "brown.jpg",
            _ => "black.jpg",
        };
        Texture2D? t = file != null ? Texture(file) : null;
        // A missing texture or zero height gives 6 instead of dividing by zero.
        return t != null && t.height > 0 ? (float)t.width / t.height : 6f;
    }

    internal static Material Metal
    {
        get
        {
            if (Broken(_metal)) _metal = Make("OpenSling_Metal", new Color(0.24f, 0.24f, 0.25f), 0.5f, 0.35f);
            return _metal;
        }
    }

    /// <summary>
    /// Not cached: every call makes a new material, which Forget never destroys.
    /// </summary>
    internal static Material Solid(Color c) => Make("OpenSling_Marker", c, 0.3f, 0f);
}
