/*
 * These tests drive the player's rig through body-related sling behaviour. Seat puts the rifle
 * into a named inventory slot and lets half a second run, to check when the sling is worn across
 * the body. Grab puts the right palm exactly on a strap point and presses the grip for one frame,
 * to check holding the strap, its pull on the hand, slipping off and letting go. Each test builds
 * its own Game and disposes of it at the end.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using Xunit;

namespace OpenSling.Tests;

/// <summary>The player's body and the sling: worn from a back slot, and the strap in an empty hand.</summary>
public class BodyTests
{
    /// <summary>
    /// Takes the first receiver with that exact name. If the rig has no such slot, First throws.
    /// </summary>
    private static InventorySlotReceiver Slot(string name)
        => Player.RigManager.GetComponentsInChildren<InventorySlotReceiver>().First(s => s.name == name);

    /// <summary>The rifle seated in the slot, standing up its length behind or beside the body.</summary>
    private static Sling Seat(string slotName)
    {
        var slot = Slot(slotName);
        var rifle = Game.Rifle;
        // The rifle is made kinematic and then posed: LookRotation with a forward of up makes its
        // length point straight up from the slot's position.
        rifle.GetComponent<Rigidbody>().isKinematic = true;
        rifle.transform.SetPositionAndRotation(slot.transform.position, Quaternion.LookRotation(Vector3.up, Vector3.forward));
        // Setting the slot's weapon field directly stands for seating. The half second that
        // follows lets the sling react to it.
        slot._slottedWeapon = rifle.GetComponent<WeaponSlot>();
        Host.Run(0.5f);
        return Game.SlingOf(rifle);
    }

    [Fact]
    public void AGunInABackSlotWearsItsStrapOverTheShoulderAndAcrossTheChest()
    {
        using var game = new Game();
        Game.AutoSlingOn();
        // The back slot gives the worn case, while the hip holster in the next test does not.
        var s = Seat("Back Slot");
        Assert.NotNull(s.Worn);
        // A worn sling starts at the front mount and ends at the back mount.
        Assert.Equal(s.EndFront, s.P[0]);
        Assert.Equal(s.EndBack, s.P[Sling.N - 1]);
        // Over the right shoulder (the upper arm at 1.45 m) and down across the front of the chest (at z 0).
        Assert.Contains(s.P, p => p.y > 1.5f && p.x > 0.05f && Mathf.Abs(p.z) < 0.1f);
        Assert.Contains(s.P, p => p.z > 0.1f && p.y < 1.4f);
        Assert.Contains(s.P, p => p.x < -0.15f);

        // Turning the menu option off must unwear the sling within half a second.
        Game.Menu.Get<BoolElement>("Worn On Back (strap across chest)").Set(false);
        Host.Run(0.5f);
        Assert.Null(s.Worn);
    }

    [Fact]
    public void AGunInAHolsterInFrontOfTheChestIsNotWorn()
    {
        using var game = new Game();
        Game.AutoSlingOn();
        Assert.Null(Seat("Hip Holster").Worn);
    }

    /// <summary>The right palm put on the strap's point, and the grip pressed.</summary>
    private static Sling Grab(int point, out Transform palm)
    {
        Game.AutoSlingOn();
        var s = Game.SlingOf(Game.Rifle);
        var hand = Player.RightHand;
        palm = hand.palmPositionTransform;
        // The hand is moved by the gap between palm and strap point, so the palm lands exactly on
        // that point.
        hand.transform.position += s.P[point] - palm.position;
        ((BaseController)Player.RightController).GripForce = 1f;
        // One frame is enough for the pressed grip to take the strap.
        Host.Frame();
        return s;
    }

    private static void MoveHand(Vector3 by) => Player.RightHand.transform.position += by;

    [Fact]
    public void AnEmptyGrippingHandHoldsTheNearestStrapPointAndTheRopeHoldsTheHandBack()
    {
        using var game = new Game();
        var s = Grab(6, out var palm);
        Assert.Same(palm, s.StrapHolder);
        Assert.Equal(6, s.StrapIndex);

        // After 0.1 m the strap is still slack: the point follows the palm and the hand gets no
        // force.
        MoveHand(new Vector3(0f, 0.1f, 0f));
        Host.Frame(Time.fixedDeltaTime);
        Assert.Equal(palm.position, s.P[6]);
        Assert.Equal(Vector3.zero, Player.RightHand.GetComponent<Rigidbody>().StepForce);

        // Up past the run to the front mount (six fifteenths of the rest length): pulled back toward it.
        MoveHand(new Vector3(0f, 0.45f, 0f));
        Host.Frame(Time.fixedDeltaTime);
        Assert.InRange(s.StrapStretch, 0f, 1f);
        // A positive dot product means the force has a part pointing from the palm toward the
        // front mount.
        Assert.True(Vector3.Dot(Player.RightHand.GetComponent<Rigidbody>().StepForce, s.EndFront - palm.position) > 0f);
    }

    [Fact]
    public void TornPastDoubleItsRunForOverAThirdOfASecondTheHandSlipsOff()
    {
        using var game = new Game();
        var s = Grab(6, out _);
        // 1.2 m up tears the strap well past its run. After 0.25 s it is still held; by 0.45 s,
        // which is past a third of a second, it has slipped, counted once in StrapGrab.Slips.
        MoveHand(new Vector3(0f, 1.2f, 0f));
        Host.Run(0.25f);
        Assert.NotNull(s.StrapHolder);
        Host.Run(0.2f);
        Assert.Null(s.StrapHolder);
        Assert.Equal(1, StrapGrab.Slips);
    }

    [Fact]
    public void LettingGoHoldingSomethingElseOrTurningItOffReleasesTheStrap()
    {
        using var game = new Game();
        var s = Grab(7, out var palm);
        var controller = (BaseController)Player.RightController;
        controller.GripForce = 0f;
        Host.Frame();
        Assert.Null(s.StrapHolder);

        // Gripping again takes it again; gripping all along does not.
        controller.GripForce = 1f;
        Host.Frame();
        Assert.NotNull(s.StrapHolder);
        Game.Hold(Game.Pistol, Player.RightHand);
        Host.Frame();
        Assert.Null(s.StrapHolder);
        // Still gripping after dropping the pistol does not retake the strap. The grip must be
        // released and pressed again, as the next steps do.
        Player.RightHand.DetachObject();
        Host.Frame();
        Assert.Null(s.StrapHolder);

        controller.GripForce = 0f;
        Host.Frame();
        controller.GripForce = 1f;
        Host.Frame();
        Assert.NotNull(s.StrapHolder);
        Game.Menu.Get<BoolElement>("Grab The Strap").Set(false);
        Host.Frame();
        Assert.Null(s.StrapHolder);
    }

    [Fact]
    public void AWornDormantOrNotOwnedSlingCannotBeGrabbed()
    {
        using var game = new Game();
        Game.AutoSlingOn();
        var s = Game.SlingOf(Game.Rifle);
        var palm = Player.RightHand.palmPositionTransform;
        palm.position = s.P[7];
        // TryGrab returns null for a sling that is not owned or is dormant, and returns the sling
        // itself otherwise. ReleaseStrap then frees it before the rifle is seated on the back.
        s.IsOwner = false;
        Assert.Null(StrapGrab.TryGrab(palm));
        s.IsOwner = true;
        s.Dormant = true;
        Assert.Null(StrapGrab.TryGrab(palm));
        s.Dormant = false;
        Assert.Same(s, StrapGrab.TryGrab(palm));
        s.ReleaseStrap();

        Seat("Back Slot");
        palm.position = s.P[7];
        Assert.Null(StrapGrab.TryGrab(palm));
    }
}
