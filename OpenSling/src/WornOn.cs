using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace OpenSling
{
    // Is a sling worn on a body? A gun seated in a back slot of a rig hangs on the player, so
    // its rope is routed over a shoulder and around the chest instead of through the torso.
    //
    // The torso geometry comes from the avatar's own chest ellipse, with the shoulder span as
    // a fallback, so no measuring pass over a mesh is needed.
    internal sealed class WornOn
    {
        // gun rigidbody ptr -> the rig and the back slot the gun is worn in
        private static readonly Dictionary<nint, WornOn> ByGun = new();
        /// <summary>
        /// Per-rig slot list with the time it was read; an entry is reused for 5 seconds, then
        /// refetched.
        /// </summary>
        private static readonly Dictionary<nint, (InventorySlotReceiver[] slots, float at)> SlotsOf = new();
        private static List<RigManager> _rigs = new();
        private static float _nextScan;
        private static float _nextRigs;
        internal readonly RigManager Rig;
        internal readonly Transform Slot;
        // length of the last worn path
        internal float WornLength;

        internal WornOn(RigManager rig, Transform slot) { Rig = rig; Slot = slot; }

        internal static void Scan()
        {
            if (Time.unscaledTime < _nextScan) return;
            // Throttled to four scans a second; the map is rebuilt from scratch, so a gun taken
            // out of a slot drops out within 0.25 s.
            _nextScan = Time.unscaledTime + 0.25f;
            ByGun.Clear();
            // Cleared before this check, so turning the setting off leaves no gun marked as worn.
            if (!Settings.WornOnBack.Value) return;

            // The rig list barely changes, so only look it up every few seconds. The scan
            // below skips any entry that is dead or inactive.
            if (Time.unscaledTime >= _nextRigs)
            {
                _nextRigs = Time.unscaledTime + 3f;
                // A new list rather than Clear, so a failed lookup leaves an empty list instead of
                // a partial old one.
                _rigs = new List<RigManager>();
                try
                {
                    foreach (var r in UnityEngine.Object.FindObjectsOfType<RigManager>())
                        if (r != null) _rigs.Add(r);
                }
                catch { }
            }
            foreach (var rig in _rigs)
            {
                try
                {
                    // Cached rigs can be destroyed between lookups; WasCollected catches a managed
                    // wrapper whose native object is gone.
                    if (rig == null || rig.WasCollected || !rig.gameObject.activeInHierarchy) continue;
                    var body = Body.Of(rig);
                    if (body == null) continue;
                    foreach (var slot in Slots(rig))
                    {
                        if (slot == null) continue;
                        var gun = slot._slottedWeapon;
                        if (gun == null) continue;
                        // a slot in front of the back plane is a holster - only a back slot
                        // is worn over the torso
                        var toSlot = slot.transform.position - body.ChestPos;
                        // The slot counts as a back slot only when it is more than 3 cm behind the
                        // chest along Fwd; anything at or ahead of that is skipped.
                        bool inFront = Vector3.Dot(toSlot, body.Fwd) > -0.0300f;
                        if (inFront) continue;
                        var rb = gun.GetComponentInParent<Rigidbody>();
                        // Keyed by the gun's parent rigidbody pointer, the same key For looks up
                        // through the sling's Rb.
                        if (rb != null) ByGun[rb.Pointer] = new WornOn(rig, slot.transform);
                    }
                }
                catch (Exception e) { Main.LogOnce("worn-scan", e); }
            }
        }

        private static InventorySlotReceiver[] Slots(RigManager rig)
        {
            if (SlotsOf.TryGetValue(rig.Pointer, out var c) && Time.unscaledTime - c.at < 5f) return c.slots;
            InventorySlotReceiver[] slots;
            try
            {
                var all = rig.GetComponentsInChildren<InventorySlotReceiver>(true);
                slots = new InventorySlotReceiver[all.Length];
                // Copied into a managed array so the cache does not hold the Il2Cpp array returned
                // by the call.
                for (int i = 0; i < all.Length; i++) slots[i] = all[i];
            }
            catch { slots = Array.Empty<InventorySlotReceiver>(); }
            SlotsOf[rig.Pointer] = (slots, Time.unscaledTime);
            return slots;
        }

        internal static WornOn For(Sling s)
        {
            return s.Rb != null && ByGun.TryGetValue(s.Rb.Pointer, out var w) ? w : null;
        }

        internal static void Clear()
        {
            ByGun.Clear();
            SlotsOf.Clear();
            Body.Clear();
            _rigs.Clear();
            // Zeroing the timer forces the next Scan to look the rigs up again at once.
            _nextRigs = 0;
        }

        // back slots of a rig - the ones behind the chest
        internal static List<InventorySlotReceiver> BackSlots(RigManager rig)
        {
            var list = new List<InventorySlotReceiver>();
            var body = Body.Of(rig);
            if (body == null) return list;
            foreach (var slot in Slots(rig))
                if (slot != null && Vector3.Dot(slot.transform.position - body.ChestPos, body.Fwd) < -0.0300f)
                    list.Add(slot);
            return list;
        }

        // Path onto the torso: from the upper end over the nearer shoulder, down the front of
        // the chest, around the far side and across the back to the lower end. Shoulder and
        // chest positions are read from the bones, so the path follows the avatar and its scale.
        private static readonly List<Vector3> Way = new();
        private static readonly List<Vector3> Dense = new();
        internal bool Path(Sling s, Vector3[] p)
        {
            var body = Body.Of(Rig);
            if (body == null) return false;
            Vector3 front = s.Front, back = s.Back;
            // Decides which end is the upper one; the path is always built top down and reversed
            // at the end if needed.
            bool upright = Vector3.Dot(front - back, body.Up) >= 0f;       // front end above the back end
            // upper: the end the path starts from, lower: the end it finishes at
            Vector3 upper = upright ? front : back;
            Vector3 lower = upright ? back : front;
            // The shoulder used is on the same side of the chest as the upper end; exactly on the
            // centre line picks the right.
            float side = Vector3.Dot(upper - body.ChestPos, body.Right) >= 0f ? 1f : -1f;

            var right = body.Right * side;
            var up = body.Up;
            var fwd = body.Fwd;
            // shoulder on the side the upper end sits
            var shoulder = side > 0f ? body.RightShoulder : body.LeftShoulder;
            // 55% of the way from neck to upper arm, raised by the pad plus 3.5 cm so the rope
            // rests on top of the shoulder.
            var shoulderLift = Vector3.Lerp(body.NeckPos, shoulder, 0.55f) + up * (body.Pad + 0.035f);
            // Vertical step scaled to 35% of the hip-to-chest height; later points subtract
            // multiples of it so the rope descends as it wraps.
            Vector3 spine = up * (Vector3.Dot(body.ChestPos - body.HipsPos, up) * 0.35f);
            // Point behind the shoulder, so the rope rises from a back slot before crossing over.
            var drape = shoulderLift - fwd * (body.DepthB * 0.7f);
            Way.Clear();
            Way.Add(upper);
            Way.Add(drape);
            Way.Add(shoulderLift);                          // over the shoulder
            Way.Add(shoulderLift + fwd * (body.DepthF * 0.85f) - up * 0.07f);
            Way.Add(body.ChestPos + fwd * (body.DepthF + body.Pad) - spine * 0.4f);
            Way.Add(body.ChestPos - right * (body.HalfW * 0.75f)
                + fwd * (body.DepthF * 0.75f + body.Pad) - spine * 1.6f);   // side of the chest
            Way.Add(body.ChestPos - right * (body.HalfW + body.Pad + 0.010f) - spine * 2.2f);
            Way.Add(body.ChestPos - right * (body.HalfW * 0.7f)
                - fwd * (body.DepthB + body.Pad) - spine * 2.6f);
            // When the two ends are under 5 cm apart an extra point keeps the last turn from
            // folding back onto itself.
            if (Vector3.Distance(lower, upper) < 0.05f)
                Way.Add(Vector3.Lerp(Way[Way.Count - 1], upper, 0.5f) - fwd * 0.020f);
            Way.Add(lower);

            // Smooth the waypoints with a Catmull-Rom spline, then resample it to evenly spaced
            // rope nodes, so node i always sits at fraction i/(N-1) of the path and none bunch
            // up near a waypoint.
            Dense.Clear();
            for (int i = 0; i < Way.Count - 1; i++)
            {
                // End segments repeat their end waypoint as the missing neighbour, so the spline
                // still passes through the first and last points.
                var p0 = Way[Mathf.Max(0, i - 1)];
                var p1 = Way[i];
                var p2 = Way[i + 1];
                var p3 = Way[Mathf.Min(Way.Count - 1, i + 2)];
                // Six samples per segment, with t from 0 up to 5/6; the final waypoint is appended
                // after the loop.
                const int sub = 6;
                for (int j = 0; j < sub; j++)
                {
                    float t = j / (float)sub;
                    float t2 = t * t, t3 = t2 * t;
                    Dense.Add(0.5f * ((2f * p1) + (-p0 + p2) * t
                        + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
                }
            }
            // Dense ends exactly on the lower end, and its total length is the rope length
            // reported in WornLength.
            Dense.Add(Way[Way.Count - 1]);
            float dlen = 0;
            for (int i = 1; i < Dense.Count; i++) dlen += Vector3.Distance(Dense[i - 1], Dense[i]);
            // Callers must pass an array of at least N elements; only the first N are written.
            const int N = Sling.N;            // rope nodes
            int di = 1;
            float accum = 0;                  // arc length of Dense up to point Dense[di-1]
            var resampled = new Vector3[N];
            resampled[0] = Dense[0];          // pin ends exactly
            for (int k = 1; k < N - 1; k++)
            {
                // For k = 5 and a 0.9 m path the node lands 0.3 m along it.
                float target = dlen * k / (N - 1);
                while (di < Dense.Count - 1 && accum + Vector3.Distance(Dense[di - 1], Dense[di]) < target)
                { accum += Vector3.Distance(Dense[di - 1], Dense[di]); di++; }
                float segLen = Vector3.Distance(Dense[di - 1], Dense[di]);
                // A zero-length segment uses its start point instead of dividing by zero.
                float f = segLen > 1e-6f ? (target - accum) / segLen : 0f;
                resampled[k] = Vector3.Lerp(Dense[di - 1], Dense[di], f);
            }
            resampled[N - 1] = Dense[Dense.Count - 1];

            // the path runs from the upper end, so flip it back when the front end hangs lower
            for (int i = 0; i < N; i++) p[i] = upright ? resampled[i] : resampled[N - 1 - i];
            WornLength = dlen;
            return true;
        }

        // ---------------------------------------------------------------- body
        private sealed class Body
        {
            // Cached per rig; an entry whose avatar changed or whose bones died is rebuilt here
            // instead of at every call site.
            private static readonly Dictionary<nint, Body> Cache = new();
            private nint avatar;
            private Transform hips, chest, neck, lArm, rArm;
            private float checkedAt;
            internal float HalfW, DepthF, DepthB, Pad;

            /// <summary>
            /// These read the bone transforms directly and assume Of already confirmed them alive.
            /// </summary>
            internal Vector3 HipsPos => hips.position;
            internal Vector3 ChestPos => chest.position;
            internal Vector3 NeckPos => neck.position;
            internal Vector3 LeftShoulder => lArm.position;
            internal Vector3 RightShoulder => rArm.position;

            // Directions are recomputed from the bones on every call, so they follow the
            // avatar as it moves.
            internal Vector3 Up => (neck.position - hips.position).normalized;
            /// <summary>
            /// The shoulder line is flattened against Up so Right stays square to the spine when
            /// the avatar leans.
            /// </summary>
            internal Vector3 Right => Vector3.ProjectOnPlane(rArm.position - lArm.position, Up).normalized;
            /// <summary>
            /// Right crossed with Up gives the direction the chest faces in Unity's left-handed
            /// axes.
            /// </summary>
            internal Vector3 Fwd => Vector3.Cross(Right, Up).normalized;

            internal static Body Of(RigManager rig)
            {
                try
                {
                    var av = rig.avatar;
                    if (av == null) return null;
                    // Rebuilt when the avatar changes or a bone has been destroyed.
                    if (Cache.TryGetValue(rig.Pointer, out var b) && b.avatar == av.Pointer && b.Ok) return b;
                    b = new Body { avatar = av.Pointer };
                    var anim = av.animator;
                    if (anim == null) return null;
                    b.hips = anim.GetBoneTransform(HumanBodyBones.Hips);
                    b.chest = Pick(anim.GetBoneTransform(HumanBodyBones.UpperChest),
                                   anim.GetBoneTransform(HumanBodyBones.Chest));
                    b.neck = Pick(anim.GetBoneTransform(HumanBodyBones.Neck),
                                  anim.GetBoneTransform(HumanBodyBones.Head));
                    b.lArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                    b.rArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                    if (!b.Ok) return null;
                    // torso size from the avatar's chest ellipse, with the shoulder span as
                    // the fallback
                    var armSpan = Vector3.Distance(b.lArm.position, b.rArm.position);
                    float ex = 0, ez = 0, ezn = 0;
                    // A failed read leaves these at zero, which sends each size to the
                    // shoulder-span fallback below.
                    try { ex = av._chestEllipseX; ez = av._chestEllipseZ; ezn = av._chestEllipseNegZ; } catch { }
                    // Values of 3 cm or less are ignored; with a 0.4 m shoulder span the fallback
                    // is 0.16 m, and results are clamped to 0.08-0.45 m.
                    b.HalfW = Mathf.Clamp(ex > 0.03f ? ex : armSpan * 0.40f, 0.08f, 0.45f);
                    b.DepthF = Mathf.Clamp(ez > 0.03f ? ez : armSpan * 0.30f, 0.06f, 0.35f);
                    b.DepthB = Mathf.Clamp(ezn > 0.03f ? ezn : armSpan * 0.30f, 0.06f, 0.35f);
                    // Rope clearance off the body: 5% of the span, held between 1.2 and 4 cm.
                    b.Pad = Mathf.Clamp(armSpan * 0.05f, 0.012f, 0.04f);
                    Cache[rig.Pointer] = b;
                    return b;
                }
                catch { return null; }
            }

            private bool Ok => hips != null && chest != null && neck != null
                && lArm != null && rArm != null
                && !hips.WasCollected && !chest.WasCollected && !neck.WasCollected
                && !lArm.WasCollected && !rArm.WasCollected;

            internal static void Clear() { Cache.Clear(); }

            private static Transform Pick(Transform a, Transform b)
            {
                // The first bone wins when present; UpperChest and Neck are optional in humanoid
                // rigs.
                return a != null && !a.WasCollected ? a : b;
            }
        }
    }
}
