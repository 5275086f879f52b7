/*
 * Tests the strap's simulation on the rifle's sling. It hangs between its end points at its rest
 * length and lies on floors both near and far from the player. It keeps off itself, sleeps and
 * wakes, and swings hook eyes where a swivel is hidden. It pulls on the gun only when the gun is
 * loose and not kinematic, and it follows a gun that moves fast. Slung turns Auto Sling on and
 * returns the rifle's sling, and Length adds up the gaps between neighbouring nodes.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using OpenSlingExample;
using StandIn;
using UnityEngine;
using Xunit;

namespace OpenSling.Tests;

/// <summary>The rope on the engine stand-in: hanging, collisions, sleeping, hooks, carrying and pulling.</summary>
public class RopeTests
{
    private static Sling Slung(out Gun rifle)
    {
        Game.AutoSlingOn();
        rifle = Game.Rifle;
        return Game.SlingOf(rifle);
    }

    /// <summary>
    /// This adds up all N-1 segments, so a sagging rope is measured along its path rather than from
    /// end to end.
    /// </summary>
    private static float Length(Sling s)
    {
        float l = 0f;
        for (int i = 0; i < Sling.N - 1; i++) l += Vector3.Distance(s.P[i], s.P[i + 1]);
        return l;
    }

    [Fact]
    public void HangsBetweenItsSwivelsAtItsLengthAndRestsOnTheFloor()
    {
        using var game = new Game();
        var s = Slung(out _);
        Host.Run(3f);
        // The first and last nodes sit exactly on the end points, not just near them.
        Assert.Equal(s.EndFront, s.P[0]);
        Assert.Equal(s.EndBack, s.P[Sling.N - 1]);
        // The path may stretch or slacken by a few percent, from 0.97 to 1.06 of Rest.
        Assert.InRange(Length(s) / s.Rest, 0.97f, 1.06f);
        // The floor's top is at 0: the nodes lie on it, a radius up, and none sinks in.
        var lowest = s.P.Min(p => p.y);
        Assert.InRange(lowest, Sling.Radius - 0.002f, Sling.Radius + 0.004f);
        // Some inner node must touch with an upward normal, so the rope lies on the floor rather
        // than hanging just above it.
        Assert.Contains(Enumerable.Range(1, Sling.N - 2), i => s.Touching(i) && s.ContactNormal[i].y > 0.99f);
    }

    [Fact]
    public void FarFromThePlayerTheRopeStillRestsOnTheGround()
    {
        using var game = new Game();
        // The box is 2 m tall and centred at y = -1, so its top is at y = 0, 40 m away from the
        // baseline spot.
        var ground = new GameObject("Far Ground");
        ground.transform.position = new Vector3(40f, -1f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(10f, 2f, 10f);
        var far = Game.Spawn(Scene.Rifle(), new Vector3(40f, 0.2f, 0f));
        Game.AutoSlingOn();
        Host.Run(3f);
        Assert.InRange(Game.SlingOf(far).P.Min(p => p.y), Sling.Radius - 0.002f, Sling.Radius + 0.004f);
    }

    [Fact]
    public void KeepsOffItself()
    {
        using var game = new Game();
        var s = Slung(out _);
        // The rope's own check: its tail folded back over it a millimetre apart, then pushed apart.
        Assert.InRange(s.TestSelfCollide(out _), 0.008f, 0.01f);
    }

    [Fact]
    public void SleepsWhenStillAndWakesWhenTheGunMoves()
    {
        using var game = new Game();
        var s = Slung(out var rifle);
        Host.Run(3f);
        // The private asleep flag is read after 3 s of stillness. While it is set, node 7 does not
        // move at all.
        Assert.True(Game.Field<bool>(s, "asleep"));
        var before = s.P[7];
        Host.Run(0.5f);
        Assert.Equal(before, s.P[7]);

        // A 0.3 m lift and one physics step wake the rope. They also put node 0 back on the front
        // end and raise node 7.
        rifle.transform.position += new Vector3(0f, 0.3f, 0f);
        Host.Frame(Time.fixedDeltaTime);
        Assert.False(Game.Field<bool>(s, "asleep"));
        Assert.Equal(s.EndFront, s.P[0]);
        Assert.True(s.P[7].y > before.y);
    }

    [Fact]
    public void AHiddenSwivelWithHooksOnSwingsAHookEye()
    {
        using var game = new Game();
        var s = Slung(out _);
        // Showing only the back swivel hides the front one. A hook then hangs there, and the
        // rope's first node sits on its eye, HookLen away from the front.
        EditMode.ApplyTo(Scene.RifleCrate, c => c.Show = SwivelShow.BackOnly);
        s = Game.SlingOf(Game.Rifle);
        Host.Run(1f);
        Assert.True(s.HookF.On && s.HookF.Ok);
        Assert.False(s.HookB.On);
        Assert.Equal(Sling.HookLen, Vector3.Distance(s.HookF.Eye, s.Front), 3);
        Assert.Equal(s.HookF.Eye, s.P[0]);

        // With hooks off, the hook is removed and the first node goes back onto the front point.
        Game.Menu.Get<BoolElement>("Hooks (where a swivel is hidden)").Set(false);
        Host.Run(0.5f);
        s = Game.SlingOf(Game.Rifle);
        Assert.False(s.HookF.On);
        Assert.Equal(s.Front, s.P[0]);
    }

    [Fact]
    public void PullsOnAnUnheldNonKinematicGunOnly()
    {
        using var game = new Game();
        var s = Slung(out var rifle);
        var rb = rifle.GetComponent<Rigidbody>();
        rifle.transform.position += Vector3.up * 0.5f;
        Host.Frame(Time.fixedDeltaTime);
        // At least the strap's own weight hangs on the mounts.
        Assert.True(rb.StepForce.y < -2f * 0.075f * 9.81f + 1e-3f, $"force {rb.StepForce}");

        Game.Hold(rifle, Player.RightHand);
        Host.Frame(Time.fixedDeltaTime);
        // While the rifle is held, the step applies no force. Once released, a kinematic rifle
        // gets none either.
        Assert.Equal(Vector3.zero, rb.StepForce);
        Player.RightHand.DetachObject();
        rb.isKinematic = true;
        rifle.transform.position += Vector3.up * 0.1f;
        Host.Frame(Time.fixedDeltaTime);
        Assert.Equal(Vector3.zero, rb.StepForce);
    }

    [Fact]
    public void CarriesAlongWithAFastMovingGun()
    {
        using var game = new Game();
        var s = Slung(out var rifle);
        // The rifle is kinematic and lifted 1 m, so the strap hangs free of the floor for 2 s
        // before the moves.
        rifle.GetComponent<Rigidbody>().isKinematic = true;
        rifle.transform.position += Vector3.up;
        Host.Run(2f);
        var local = s.T.InverseTransformPoint(s.P[7]);
        // 0.14 m in one 0.02 s step is 7 m/s: the rope goes along with its frame.
        for (int i = 0; i < 3; i++)
        {
            rifle.transform.position += new Vector3(0f, 0f, 0.14f);
            Host.Frame(Time.fixedDeltaTime);
        }
        // After three such jumps, node 7 must stay within 3 cm of where it was in the gun's frame.
        Assert.True(Vector3.Distance(s.T.InverseTransformPoint(s.P[7]), local) < 0.03f,
            $"{s.T.InverseTransformPoint(s.P[7])} vs {local}");
    }
}
