/*
 * Checks how the per-gun setup file is read and written. A file with values out of range still
 * loads, and each value comes back clamped or set to its default. A file that isn't JSON is logged
 * as a warning, and every gun keeps the default setup. Each test starts a new Game with the file
 * already in UserData and turns Auto Sling on.
 */
using BoneLib;
using BoneLib.BoneMenu;
using OpenSlingExample;
using StandIn;
using Xunit;

namespace OpenSling.Tests;

/// <summary>OpenSling_Guns.json: read at start through Sanitize, written 0.75 s after an edit.</summary>
public class GunSetupFileTests
{
    /// <summary>
    /// Every field here is outside what the loader accepts. The test expects Mode, Style and Attach
    /// to become Auto, Default and Both, Length to become 1, Width 0.07, FrontForward -0.5 and
    /// RollBack 180.
    /// </summary>
    private const string BadRifle = "{ \"" + Scene.RifleCrate + "\": { \"Mode\": 9, \"Style\": 42, \"Attach\": 7, " +
        "\"Length\": 1e39, \"Width\": 5, \"FrontForward\": -3, \"RollBack\": 400, \"Swivels\": false } }";

    [Fact]
    public void BadValuesAreLoadedSanitizedAndADefaultSetupLeavesTheFile()
    {
        using var game = new Game(false, ("OpenSling_Guns.json", BadRifle));
        Game.AutoSlingOn();

        var c = Game.SlingOf(Game.Rifle).Config;
        Assert.Equal((SlingMode.Auto, SlingStyle.Default, SlingAttach.Both), (c.Mode, c.Style, c.Attach));
        Assert.Equal((1f, 0.07f, -0.5f, 180f), (c.Length, c.Width, c.FrontForward, c.RollBack));

        // Back to the default through Edit Mode: the rifle's entry leaves the file.
        Game.Menu.Get<BoolElement>("Edit Mode").Set(true);
        Game.Hold(Game.Rifle, Player.RightHand);
        Host.Run(0.3f);
        Game.EditPage.Get<FloatElement>("Sling Width (m)").Set(GunConfig.DefaultWidth);
        Game.EditPage.Get<FloatElement>("Front Forward/Back").Set(0f);
        Game.EditPage.Get<FloatElement>("Back Rotation (deg)").Set(0f);
        // Width, FrontForward and RollBack are back at their defaults, but Swivels is still false,
        // so the rifle's entry stays in the file until both swivels are shown again.
        Assert.Contains(Scene.RifleCrate, game.FileText("OpenSling_Guns.json"));
        Game.EditPage.Get<EnumElement>("Swivels Shown").Set(SwivelShow.Both);
        Host.Run(1f);
        Assert.DoesNotContain(Scene.RifleCrate, game.FileText("OpenSling_Guns.json"));
    }

    [Fact]
    public void AFileThatIsNotJsonIsReportedAndEveryGunUsesTheDefaults()
    {
        using var game = new Game(false, ("OpenSling_Guns.json", "{ not json"));
        Assert.Contains(MelonLoader.MelonLogger.Lines, l => l.StartsWith("[OpenSling] [Warning] Couldn't read"));
        Game.AutoSlingOn();
        Assert.True(Game.SlingOf(Game.Rifle).Config.IsDefault);
    }
}
