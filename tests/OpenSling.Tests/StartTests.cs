/*
 * Tests the mod's start and the rules for which guns get slings. It covers what the start writes
 * and logs, the menu's entries in order, the rifle slung while the pistol is left alone, and guns
 * kept out by barcode, tag or size. It also covers Never and Enabled off, a gun that is destroyed,
 * level changes, and a pending save written on quit.
 */
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using OpenSlingExample;
using StandIn;
using UnityEngine;
using Xunit;

namespace OpenSling.Tests;

/// <summary>Main's start, the auto sling rules, level changes and quitting.</summary>
public class StartTests
{
    [Fact]
    public void StartCreatesThePreferencesLoadsTheSetupsBuildsTheMenuAndLogs()
    {
        // The file has one entry, so the log reports one gun. The preferences file is new, so it
        // gets AutoSling = false and version 2.
        using var game = new Game(false, ("OpenSling_Guns.json", "{ \"some.gun\": { \"Mode\": 2 } }"));
        Assert.Contains("[OpenSling] Loaded sling settings for 1 gun(s).", MelonLogger.Lines);
        Assert.Contains("[OpenSling] Loaded. BoneMenu > OpenSling.", MelonLogger.Lines);
        var prefs = game.FileText("MelonPreferences.cfg");
        Assert.Contains("[OpenSling]", prefs);
        Assert.Contains("AutoSling = false", prefs);
        Assert.Contains("SettingsVersion = 2", prefs);
        Assert.Equal(new[] { "Enabled", "Auto Sling Guns", "Default Style", "Grab The Strap", "Hooks (where a swivel is hidden)",
                "Worn On Back (strap across chest)", "Hide Dropped Slings After (min)", "Edit Mode" },
            Game.Menu.Elements.Select(e => e.ElementName));
        Assert.NotNull(Game.EditPage);
    }

    [Fact]
    public void WithAutoSlingOnTheRifleGetsASlingAndThePistolDoesNot()
    {
        using var game = new Game();
        // Without Auto Sling, no sling appears even after a full scan has had time to run.
        Host.Run(1.5f);
        Assert.Null(Game.SlingOf(Game.Rifle));
        Game.AutoSlingOn();
        Assert.NotNull(Game.SlingOf(Game.Rifle));
        Assert.Null(Game.SlingOf(Game.Pistol));
    }

    [Fact]
    public void ProtectedGunsNeverGetOneAndShortGunsOnlyWhenAlways()
    {
        using var game = new Game();
        // Three extra rifles: one with a protected barcode, one scaled to 0.35 and so too short,
        // and one whose crate is tagged Utility. None of them is slung by Auto Sling.
        var core = Game.Spawn(Scene.Rifle("SLZ.BONELAB.Core.Rifle"), new Vector3(-1f, 0.5f, 1f));
        var shortGo = Scene.Rifle("test.short-rifle");
        shortGo.transform.localScale = Vector3.one * 0.35f;
        var shortGun = Game.Spawn(shortGo, new Vector3(1f, 0.5f, 2f));
        var toolGo = Scene.Rifle("test.multitool");
        toolGo.GetComponent<Il2CppSLZ.Marrow.Pool.Poolee>().SpawnableCrate.Tags.Add("Utility");
        var tool = Game.Spawn(toolGo, new Vector3(-1f, 0.5f, 2f));
        Game.AutoSlingOn();
        Assert.NotNull(Game.SlingOf(Game.Rifle));
        Assert.Null(Game.SlingOf(tool));
        Assert.Null(Game.SlingOf(core));
        Assert.Null(Game.SlingOf(shortGun));

        // Always overrides the size rule but not the protection, so only the short rifle is slung
        // after the next scan.
        EditMode.ApplyTo("SLZ.BONELAB.Core.Rifle", c => c.Mode = SlingMode.Always);
        EditMode.ApplyTo("test.short-rifle", c => c.Mode = SlingMode.Always);
        Host.Run(1.5f);
        Assert.Null(Game.SlingOf(core));
        Assert.NotNull(Game.SlingOf(shortGun));
    }

    [Fact]
    public void NeverAndEnabledOffTakeTheSlingAway()
    {
        using var game = new Game();
        Game.AutoSlingOn();
        // Never removes the sling at once. Going back to Auto needs one frame before the sling
        // returns.
        EditMode.ApplyTo(Scene.RifleCrate, c => c.Mode = SlingMode.Never);
        Assert.Null(Game.SlingOf(Game.Rifle));
        EditMode.ApplyTo(Scene.RifleCrate, c => c.Mode = SlingMode.Auto);
        Host.Frame();
        Assert.NotNull(Game.SlingOf(Game.Rifle));

        // Turning Enabled off removes the sling right away, and no scan brings it back until
        // Enabled is on again.
        Game.Menu.Get<BoolElement>("Enabled").Set(false);
        Assert.Null(Game.SlingOf(Game.Rifle));
        Host.Run(1.5f);
        Assert.Null(Game.SlingOf(Game.Rifle));
        Game.Menu.Get<BoolElement>("Enabled").Set(true);
        Host.Run(1.5f);
        var view = Game.SlingOf(Game.Rifle).ViewRoot;

        // A gun that is gone takes its sling with it.
        UnityEngine.Object.Destroy(Game.Rifle.gameObject);
        // The 1.1 s lets a scan notice the gun is gone, which removes the sling and destroys its
        // view.
        Host.Run(1.1f);
        Assert.Equal(0, SlingManager.Count);
        Assert.True(view == null);
    }

    [Fact]
    public void LevelUnloadAndLoadEachDropEverySling()
    {
        using var game = new Game();
        // This rifle is kept across loads, so with the level's own rifle there are two slings.
        var kept = Game.Spawn(Scene.Rifle(), new Vector3(0f, 0.5f, 2f));
        UnityEngine.Object.DontDestroyOnLoad(kept);
        Game.AutoSlingOn();
        var view = Game.SlingOf(kept).ViewRoot;
        Assert.Equal(2, SlingManager.Count);

        // Starting a load drops every sling on the next frame and destroys their views.
        SceneStreamer.Load(new Barcode(Scene.SecondLevel), null);
        Host.Frame();
        Assert.Equal(0, SlingManager.Count);
        Assert.True(view == null);

        // The kept rifle is slung again while the level loads; the load drops it once more.
        Assert.NotNull(SlingManager.Ensure(kept));
        Host.Run(Host.LoadSeconds + 0.1f);
        Assert.False(Host.Loading);
        Assert.Equal(0, SlingManager.Count);
    }

    [Fact]
    public void QuittingFlushesASetupStillWaitingToBeSaved()
    {
        using var game = new Game();
        // The edit waits 0.75 s before it is saved. Quitting one frame later writes it anyway.
        EditMode.ApplyTo(Scene.RifleCrate, c => c.Length = 1.5f);
        Host.Frame();
        Assert.DoesNotContain(Scene.RifleCrate, game.FileText("OpenSling_Guns.json"));
        Host.Quit();
        Assert.Contains("\"Length\": 1.5", game.FileText("OpenSling_Guns.json"));
    }
}
