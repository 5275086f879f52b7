/*
 * Drives the OpenSling page and the Edit Held Gun page through their elements. The results are
 * checked in MelonPreferences.cfg, OpenSling_Guns.json and the rifle's sling. Whether a change
 * asks for a rescan is read from SlingManager's private static _nextScan, which is 0 once a rescan
 * is due. The edit tests hold the rifle and run 0.3 s so the edit page picks it up before any
 * value is set. They then run the host so the delayed save lands.
 */
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using OpenSlingExample;
using StandIn;
using UnityEngine;
using Xunit;

namespace OpenSling.Tests;

/// <summary>The OpenSling page, the preferences behind it, and the Edit Held Gun page.</summary>
public class MenuTests
{
    /// <summary>
    /// A value of zero means a rescan is due. Check only trusts this after a frame has let the
    /// previous rescan run.
    /// </summary>
    private static float NextScan
        => (float)typeof(SlingManager).GetField("_nextScan", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void EachEntrySavesItsPreferenceRescansWhereItShouldAndIsReadBackAtTheNextStart()
    {
        using var game = new Game();
        Game.AutoSlingOn();
        var page = Game.Menu;
        void Check(Action set, string saved, bool rescans)
        {
            // This frame lets any rescan asked for by the previous change run first, so NextScan
            // is nonzero again. Without it, the rescans check could not tell this change's effect
            // from the last one's.
            Host.Frame();
            Assert.NotEqual(0f, NextScan);
            set();
            Assert.Contains(saved, game.FileText("MelonPreferences.cfg"));
            Assert.Equal(rescans, NextScan == 0f);
        }
        // The style is saved as its number, so Green is written as DefaultStyle = 3.
        Check(() => page.Get<EnumElement>("Default Style").Set(SlingStyle.Green), "DefaultStyle = 3", true);
        Assert.Equal(SlingStyle.Green, Game.SlingOf(Game.Rifle).Style);
        Check(() => page.Get<BoolElement>("Hooks (where a swivel is hidden)").Set(false), "Hooks = false", true);
        Check(() => page.Get<BoolElement>("Grab The Strap").Set(false), "GrabStrap = false", false);
        Check(() => page.Get<BoolElement>("Worn On Back (strap across chest)").Set(false), "WornOnBack = false", false);
        Check(() => page.Get<FloatElement>("Hide Dropped Slings After (min)").Set(45f), "HideDroppedAfterMinutes = 45", false);
        Check(() => page.Get<BoolElement>("Enabled").Set(false), "Enabled = false", true);
        Assert.Null(Game.SlingOf(Game.Rifle));
        Check(() => page.Get<BoolElement>("Auto Sling Guns").Set(false), "AutoSling = false", true);

        // Reset puts the static fields back first, so every value below is read from the saved
        // file on the same UserData.
        game.Start();
        Assert.Equal((false, false, 3, false, false, false, 45f),
            (Settings.Enabled.Value, Settings.AutoSling.Value, Settings.Style.Value, Settings.GrabStrap.Value,
             Settings.Hooks.Value, Settings.WornOnBack.Value, Settings.HideAfterMinutes.Value));
        Assert.Equal(SlingStyle.Green, Game.Menu.Get<EnumElement>("Default Style").Value);
        Assert.False(Game.Menu.Get<BoolElement>("Enabled").Value);
    }

    [Fact]
    public void ASettingsFileFromBeforeTheVersionEntryHasAutoSlingTurnedOffOnce()
    {
        // This file has no SettingsVersion line. AutoSling is expected to be forced off despite
        // the true written here, and the file is rewritten with version 2.
        using var game = new Game(false, ("MelonPreferences.cfg", "[OpenSling]\nAutoSling = true\nDefaultStyle = 42\n"));
        Assert.False(Settings.AutoSling.Value);
        // A style number out of range reads as Black.
        Assert.Equal(SlingStyle.Black, Game.Menu.Get<EnumElement>("Default Style").Value);
        Assert.Contains("SettingsVersion = 2", game.FileText("MelonPreferences.cfg"));

        // Once the version entry exists, turning Auto Sling back on survives a restart: the forced
        // switch-off happens only once.
        Game.Menu.Get<BoolElement>("Auto Sling Guns").Set(true);
        game.Start();
        Assert.True(Settings.AutoSling.Value);
    }

    [Fact]
    public void EditModeEditsTheHeldGunsSetupSavesItAndResetsIt()
    {
        using var game = new Game();
        Game.AutoSlingOn();
        var edit = Game.EditPage;
        Assert.NotNull(edit.Get<FunctionElement>("Gun: (hold one)"));
        Game.Menu.Get<BoolElement>("Edit Mode").Set(true);
        // With Edit Mode on, holding the rifle and running 0.3 s changes the page's label from
        // "(hold one)" to the gun's name.
        Game.Hold(Game.Rifle, Player.RightHand);
        Host.Run(0.3f);
        Assert.NotNull(edit.Get<FunctionElement>("Gun: Rifle"));
        var sling = Game.SlingOf(Game.Rifle);
        Vector3 socketBefore = sling.SocketFront, frontBefore = sling.FrontLocal;

        edit.Get<EnumElement>("Sling On This Gun").Set(SlingMode.Always);
        edit.Get<EnumElement>("Style").Set(SlingStyle.Brown);
        edit.Get<FloatElement>("Front Forward/Back").Set(0.1f);
        edit.Get<FloatElement>("Front Up/Down").Set(0.05f);
        edit.Get<FloatElement>("Back Forward/Back").Set(-0.1f);
        edit.Get<FloatElement>("Back Up/Down").Set(-0.05f);
        edit.Get<FloatElement>("Sling Length").Set(1.5f);
        edit.Get<FloatElement>("Sling Width (m)").Set(0.05f);
        edit.Get<EnumElement>("Swivels Shown").Set(SwivelShow.FrontOnly);
        edit.Get<EnumElement>("Tied To").Set(SlingAttach.FrontOnly);
        edit.Get<FloatElement>("Front Rotation (deg)").Set(30f);
        edit.Get<FloatElement>("Back Rotation (deg)").Set(-30f);

        var s = Game.SlingOf(Game.Rifle);
        var c = s.Config;
        Assert.Equal((SlingMode.Always, SlingStyle.Brown, SlingAttach.FrontOnly, SwivelShow.FrontOnly), (c.Mode, c.Style, c.Attach, c.Show));
        Assert.Equal((0.1f, 0.05f, -0.1f, -0.05f, 1.5f, 0.05f, 30f, -30f),
            (c.FrontForward, c.FrontUp, c.BackForward, c.BackUp, c.Length, c.Width, c.RollFront, c.RollBack));
        // Rest is the gun's base length times the Length factor, so 1.5 gives one and a half times
        // BaseLength.
        Assert.Equal(s.BaseLength * 1.5f, s.Rest, 4);
        Assert.Equal(SlingStyle.Brown, s.Style);
        // Moving the front forward by 0.1 moves the front socket 0.1 along the gun's forward axis,
        // checked to two places.
        Assert.Equal(0.1f, Vector3.Dot(s.SocketFront - socketBefore, s.Fwd), 2);
        // Tied To FrontOnly puts the back end on the front point, so both local points are the
        // same.
        Assert.Equal(s.FrontLocal, s.BackLocal);

        // The save waits 0.75 s after the last edit: at 0.5 s the file still lacks the rifle, and
        // by 1 s it has it.
        Host.Run(0.5f);
        Assert.DoesNotContain(Scene.RifleCrate, game.FileText("OpenSling_Guns.json"));
        Host.Run(0.5f);
        var file = game.FileText("OpenSling_Guns.json");
        Assert.Contains(Scene.RifleCrate, file);
        Assert.Contains("\"Length\": 1.5", file);

        // Reset brings every value back to its default, so the next save removes the rifle's
        // entry.
        edit.Get<FunctionElement>("Reset This Gun").Press();
        Assert.Equal(1f, edit.Get<FloatElement>("Sling Length").Value);
        Assert.Equal(SlingMode.Auto, edit.Get<EnumElement>("Sling On This Gun").Value);
        s = Game.SlingOf(Game.Rifle);
        Assert.Equal(s.BaseLength, s.Rest, 4);
        Assert.Equal(frontBefore, s.FrontLocal);
        Host.Run(0.5f);
        Assert.DoesNotContain(Scene.RifleCrate, game.FileText("OpenSling_Guns.json"));
    }

    [Fact]
    public void WithEditModeOffOrNoGunHeldAnEditChangesNothing()
    {
        using var game = new Game();
        Game.AutoSlingOn();
        var length = Game.EditPage.Get<FloatElement>("Sling Length");
        Game.Hold(Game.Rifle, Player.RightHand);
        Host.Run(0.3f);
        // Edit Mode is still off here, so this value must not reach the rifle.
        length.Set(2f);

        Player.RightHand.DetachObject();
        Game.Menu.Get<BoolElement>("Edit Mode").Set(true);
        Host.Run(0.3f);
        Assert.NotNull(Game.EditPage.Get<FunctionElement>("Gun: (hold one)"));
        // No gun is held now, so neither this nor the reset below changes anything, and no setup
        // file is ever created.
        length.Set(3f);
        Game.EditPage.Get<FunctionElement>("Reset This Gun").Press();
        Host.Run(1f);
        Assert.Equal(1f, Game.SlingOf(Game.Rifle).Config.Length);
        Assert.False(File.Exists(Path.Combine(game.UserData, "OpenSling_Guns.json")));
    }
}
