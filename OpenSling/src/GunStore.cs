using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace OpenSling;

/// <summary>
/// Remembers how each gun's sling is set up, keyed by barcode, in one small file
/// rather than a preference entry per gun. Saving is deferred because dragging a
/// setup slider otherwise writes the file constantly.
/// </summary>
internal static class GunStore
{
    private static readonly Dictionary<string, GunConfig> Guns = new();
    private static bool _dirty;
    private static float _saveAt;

    internal static string FilePath
        => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "OpenSling_Guns.json");

    internal static GunConfig Get(string barcode)
        => !string.IsNullOrEmpty(barcode) && Guns.TryGetValue(barcode, out var c) ? c : new GunConfig();

    internal static bool Has(string barcode) => Guns.ContainsKey(barcode);

    /// <summary>Back to the default does not leave a dead entry in the file.</summary>
    internal static void Set(string barcode, GunConfig config)
    {
        if (string.IsNullOrEmpty(barcode)) return;
        config.Sanitize();
        // A default setup is removed rather than stored, so Has() is false again and the file only
        // lists changed guns.
        if (config.IsDefault) Guns.Remove(barcode);
        else Guns[barcode] = config.Clone();
        _dirty = true;
        // Each call pushes the save back, so a slider drag writes once, 0.75 s after it stops.
        _saveAt = Time.unscaledTime + 0.75f;
    }

    internal static void Reset(string barcode)
    {
        if (Guns.Remove(barcode))
        {
            _dirty = true;
            // A reset is a single click, so it saves sooner than a slider edit.
            _saveAt = Time.unscaledTime + 0.25f;
        }
    }

    internal static void Load()
    {
        try
        {
            // No file means every gun uses defaults; this is not an error.
            if (!System.IO.File.Exists(FilePath)) return;
            var dict = JsonSerializer.Deserialize<Dictionary<string, GunConfig>>(System.IO.File.ReadAllText(FilePath));
            if (dict == null) return;
            foreach (var kv in dict)
            {
                if (kv.Value == null) continue;
                kv.Value.Sanitize();
                // Loaded entries are merged over what is already in memory rather than replacing
                // it.
                Guns[kv.Key] = kv.Value;
            }
            Main.Log.Msg($"Loaded sling settings for {Guns.Count} gun(s).");
        }
        catch (Exception e)
        {
            Main.Log.Warning($"Couldn't read {FilePath}: {e.Message}");
        }
    }

    internal static void SaveIfDirty()
    {
        if (_dirty && Time.unscaledTime >= _saveAt) SaveNow();
    }

    internal static void SaveNow()
    {
        if (!_dirty) return;
        // Cleared before writing, so a failed write is not retried until the next change.
        _dirty = false;
        try
        {
            System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(Guns,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            Main.LogOnce("save", e);
        }
    }
}
