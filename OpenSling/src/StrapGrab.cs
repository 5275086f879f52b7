using BoneLib;
using MelonLoader;
using UnityEngine;

namespace OpenSling;

/// <summary>
/// Lets a hand take hold of the strap lying in the scene. The strap has no
/// grips of its own, so nothing in the game lets a hand hold it.
/// Here: grip it near the hanging strap and hold. The sling lifts and tightens
/// as you pull; let go and it sets down where the strap points.
/// </summary>
internal static class StrapGrab
{
    /// <summary>
    /// Grab radius in metres around the palm; only strap points closer than this count.
    /// </summary>
    internal const float Reach = 0.09f;

    internal static int Slips;
    internal const float SlipStretch = 0.15f;
    /// <summary>
    /// Last frame's grip state per hand (0 left, 1 right), used to turn grip force into a press
    /// edge.
    /// </summary>
    private static readonly bool[] wasGripping = new bool[2];

    internal static void Update()
    {
        if (!Settings.Enabled.Value || !Settings.GrabStrap.Value)
        {
            // Turning the feature off drops any strap held, so no sling stays stuck to a hand.
            ReleaseAll();
            return;
        }
        for (int i = 0; i < 2; i++)
        {
            Il2CppSLZ.Marrow.Hand? hand = null;
            Il2CppSLZ.Marrow.BaseController? ctrl = null;
            try
            {
                hand = i == 0 ? Player.LeftHand : Player.RightHand;
                ctrl = i == 0 ? Player.LeftController : Player.RightController;
            }
            catch
            {
                // The player rig is rebuilt between levels.
            }
            if (hand == null || ctrl == null)
            {
                continue;
            }

            // Grip strength, not a trigger edge. The game's grip override can
            // swallow the press on hands, so a polled edge only caught one
            // try in three. Going above the threshold is the edge instead.
            float grip = 0f;
            // A failed read counts as no grip, which also releases a held strap.
            try { grip = ctrl.GetGripForce(); } catch { }
            // Hysteresis-free threshold: a force hovering near 0.55 can press and release on
            // alternate frames.
            bool gripping = grip > 0.55f;
            bool pressed = gripping && !wasGripping[i];
            wasGripping[i] = gripping;

            Transform handTransform = Palm(hand);
            // A hand holding a strap skips the grab test below, so one hand never holds two
            // slings.
            Sling? held = HeldBy(handTransform);
            if (held != null)
            {
                // Drop on release, or if the hand has since gone for a weapon.
                bool holdingSomething = false;
                try
                {
                    holdingSomething = hand.m_CurrentAttachedGO != null;
                }
                catch { }
                if (!gripping || holdingSomething)
                {
                    held.ReleaseStrap();
                }
                continue;
            }
            // Grab on the press edge when the hand is free of other gear, so a
            // sling is not snapped up in the same instant a knife was taken out.
            if (pressed)
            {
                try
                {
                    if (hand.m_CurrentAttachedGO != null)
                    {
                        // Skips only this hand; the other hand is still tested.
                        continue;
                    }
                }
                catch
                {
                }
                TryGrab(handTransform);
            }
        }
    }

    /// <summary>Prefers the handle that is closest rather than whichever sling
    /// happens to be first in the list.</summary>
    internal static Sling? TryGrab(Transform holder)
    {
        Sling? best = null;
        int bestIdx = -1;
        // Starting at Reach means points at or beyond the grab radius are never chosen.
        float bestDist = Reach;
        Vector3 at = holder.position;
        foreach (Sling s in SlingManager.All)
        {
            // Only idle, unworn, owned slings whose strap no hand already has can be grabbed.
            if (!s.Active || s.Dormant || s.Worn != null || !s.IsOwner || s.StrapHolder != null)
            {
                continue;
            }
            // Not the fixed ends: holding one pulled the whole gun in with
            // it. The point you hold determines which side lifts, so the same
            // strap is gripped to lift either end of the gun.
            for (int i = 1; i < Sling.N - 1; i++)
            {
                    float d = Vector3.Distance(s.P[i], at);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = s;
                        bestIdx = i;
                    }
            }
        }
        if (best == null)
        {
            return null;
        }
        best.GrabStrap(bestIdx, holder);
        return best;
    }

    private static Sling? HeldBy(Transform holder)
    {
        foreach (Sling s in SlingManager.All)
        {
            // Compared by native pointer, since the managed wrappers for one Unity transform may
            // be different objects.
            if (s.StrapHolder != null && s.StrapHolder.Pointer == holder.Pointer)
            {
                return s;
            }
        }
        return null;
    }

    private static Transform Palm(Il2CppSLZ.Marrow.Hand hand)
    {
        try
        {
            if (hand.palmPositionTransform != null)
            {
                return hand.palmPositionTransform;
            }
        }
        catch
        {
        }
        // Falls back to the hand root when the palm transform is missing or throws.
        return hand.transform;
    }

    internal static void ReleaseAll()
    {
        foreach (Sling s in SlingManager.All)
        {
            if (s.StrapHolder != null)
            {
                s.ReleaseStrap();
            }
        }
    }
}
