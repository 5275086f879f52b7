/*
 * Holds the mod-wide preferences in a MelonPreferences category and builds the top-level BoneMenu
 * page that edits them. Create must run before BuildMenu, because every control starts from an
 * entry's current value. Each control callback writes its entry and saves the category. Enabled,
 * Auto Sling, Default Style and Hooks also rescan the slings, because they change which slings
 * exist or how they are built. The Edit Mode toggle and page are added at the end of this page.
 */
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace OpenSling;

internal static class Settings
{
    private static MelonPreferences_Category _cat;
    private static MelonPreferences_Entry<int> _version;

    internal static MelonPreferences_Entry<bool> Enabled, AutoSling, GrabStrap, WornOnBack, Hooks;
    internal static MelonPreferences_Entry<int> Style;
    internal static MelonPreferences_Entry<float> HideAfterMinutes;

    /// <summary>Overrides the hide delay in seconds; no menu entry sets it.</summary>
    internal static float? TestHideAfterSeconds;

    /// <summary>
    /// Reads the stored int as a SlingStyle. Any value that is not a defined member, or that equals
    /// Default, falls back to Black, so this property never returns Default.
    /// </summary>
    internal static SlingStyle DefaultStyle
    {
        get
        {
            var s = (SlingStyle)Style.Value;
            return System.Enum.IsDefined(typeof(SlingStyle), s) && s != SlingStyle.Default
                ? s : SlingStyle.Black;
        }
    }

    internal static void Create()
    {
        _cat = MelonPreferences.CreateCategory("OpenSling");
        Enabled = _cat.CreateEntry("Enabled", true);
        AutoSling = _cat.CreateEntry("AutoSling", false,
            description: "Every long gun gets a sling (pistols and utility tools never do). Off: add one per gun in Edit Mode.");
        Style = _cat.CreateEntry("DefaultStyle", 0,
            description: "0 Black, 1 Leather, 2 Black with tightener, 3 Green, 4 Brown, 5 Leather with shoulder pad");
        HideAfterMinutes = _cat.CreateEntry("HideDroppedAfterMinutes", 20f,
            description: "A gun nobody has held for this long (dropped, lying about) has its sling hidden to save performance; it comes back when the gun is picked up. 0 = never.");
        GrabStrap = _cat.CreateEntry("GrabStrap", true,
            description: "Grab the strap itself (grip with an empty hand by it) and carry the gun by its sling.");
        WornOnBack = _cat.CreateEntry("WornOnBack", true,
            description: "A gun in a back slot is worn: its strap goes over your shoulder and across your chest.");
        Hooks = _cat.CreateEntry("Hooks", true,
            description: "An end of the strap with its swivel hidden clips on with a snap hook instead (it swings on the gun).");
        // A hidden entry whose default is 1, so a new preferences file also starts below 2 and
        // goes through the migration below.
        _version = _cat.CreateEntry("SettingsVersion", 1, is_hidden: true);
        // Off by default from version 2 on: guns you didn't ask for shouldn't
        // be growing slings.
        if (_version.Value < 2)
        {
            // AutoSling is forced off once for any file below version 2. Raising the version and
            // saving means this runs only one time per file.
            AutoSling.Value = false;
            _version.Value = 2;
            _cat.SaveToFile(false);
        }
    }

    private static void Save() => _cat.SaveToFile(false);

    internal static void BuildMenu()
    {
        var page = Page.Root.CreatePage("OpenSling", new Color(0.55f, 0.35f, 0.2f));
        page.CreateBool("Enabled", Color.white, Enabled.Value, v =>
        {
            Enabled.Value = v;
            Save();
            SlingManager.Rescan();
        });
        page.CreateBool("Auto Sling Guns", Color.green, AutoSling.Value, v =>
        {
            AutoSling.Value = v;
            Save();
            SlingManager.Rescan();
        });
        // The picker starts from DefaultStyle (after the fallback), not the raw stored number.
        page.CreateEnum("Default Style", Color.yellow, DefaultStyle, v =>
        {
            Style.Value = (int)(SlingStyle)v;
            Save();
            SlingManager.Rescan();
        });
        // Only the stored value changes here; there is no rescan.
        page.CreateBool("Grab The Strap", Color.white, GrabStrap.Value, v =>
        {
            GrabStrap.Value = v;
            Save();
        });
        page.CreateBool("Hooks (where a swivel is hidden)", Color.white, Hooks.Value, v =>
        {
            Hooks.Value = v;
            Save();
            SlingManager.Rescan();
        });
        page.CreateBool("Worn On Back (strap across chest)", Color.white, WornOnBack.Value, v =>
        {
            WornOnBack.Value = v;
            Save();
        });
        // Minutes from 0 to 120 in steps of 5.
        page.CreateFloat("Hide Dropped Slings After (min)", Color.white,
            HideAfterMinutes.Value, 5f, 0f, 120f, v =>
        {
            HideAfterMinutes.Value = v;
            Save();
        });
        // The Edit Mode toggle and the "Edit Held Gun" page go on this page.
        EditMode.Build(page);
    }

    /// <summary>
    /// Returned in seconds, and the test override wins when set. Otherwise the minutes are floored
    /// at 0 and multiplied by 60: 20 gives 1200, and a negative value from the file gives 0.
    /// </summary>
    internal static float HideAfter => (TestHideAfterSeconds
        ?? Mathf.Max(0f, HideAfterMinutes.Value) * 60f);
}
