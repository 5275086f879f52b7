using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace OpenSling;

internal sealed class Sling
{
    public readonly Gun Gun;
    public readonly Rigidbody? Rb;
    public readonly Transform T;
    public readonly string Barcode;
    public readonly string Title;

    // Fitted layout (gun-local pivots through the block ends)
    public Vector3 FrontBase, BackBase;          // block outer ends
    public Vector3 Fwd, Up;                      // gun-local axes (unit)
    public float BaseLength;                     // block itself, at scale 1
    public float GunLength;
    public readonly bool TooShort;

    // Per-gun config
    public GunConfig Config = new();
    public SlingStyle Style;

    // Final pivots, gun-local. An end either fits the block or runs on out
    // along `swivel` like a grommet on a loop.
    public Vector3 FrontLocal;     // where the strap front pivots
    public Vector3 BackLocal;      // where the strap back pivots
    public float Rest;             // rest length == strap geometric length

    // Rope state
    private bool placed, visible;
    private int stillSteps;
    private bool asleep;
    private Vector3 sleepPos;
    private Quaternion sleepRot;
    private int sleepCheck, sleepHits;
    internal float Stretch, LastForce, LastSupport;
    internal string LastSupportBy = "";
    internal bool Networked, IsOwner = true;
    internal ushort EntityId;
    internal float NextSend;
    internal readonly Vector3[] RemoteLocal = new Vector3[N];
    internal float RemoteTime = -10f;
    internal readonly Vector3[] SentLocal = new Vector3[N];

    internal const int N = 16;
    internal const float Radius = 0.012f;
    internal const float StrapMass = 0.15f;
    // Real webbing barely stretches. Past this the pull is made
    // deliberately steep, so "almost inextensible" holds.
    internal const float MaxStretch = 0.06f;
    private const float EndGive = 0.35f;
    internal float HeldForce;

    internal readonly Vector3[] P = new Vector3[N];
    internal readonly Vector3[] Prev = new Vector3[N];
    internal readonly Vector3[] Last = new Vector3[N];
    private readonly Vector3[] Mid = new Vector3[N];
    private readonly bool[] contact = new bool[N];
    internal readonly Vector3[] ContactNormal = new Vector3[N];
    private readonly bool[] contactSolid = new bool[N];
    private readonly string[] contactWhat = new string[N];
    private readonly bool[] held = new bool[N];
    private float endGive = EndGive;
    private readonly System.Numerics.Vector3[] sp = new System.Numerics.Vector3[N];
    private readonly Il2CppArrayBase<Grip> grips;
    private readonly Il2CppArrayBase<InteractableHost> hostsAll;
    private readonly SlingView view;
    private bool StrapHeld => StrapHolder != null && StrapIndex > 0 && !StrapHolder.WasCollected;

    // Out of range of the player: not drawn.
    internal bool Dormant;
    internal float NextDormantCheck;

    // The point on the grabbed rope that belongs to the hand: it stays in the
    // hand, and the two runs to the mounts are measured from it.
    internal int StrapIndex = -1;
    internal Transform? StrapHolder;
    internal Rigidbody? StrapHandRb;          // the rope drags the hand's own body
    internal float LastHoldBack, StrapStretch;
    private float slipSince = -1f;

    // Hooks: an eye on a short wire from the bracket. The eye is a Verlet
    // point kept HookLen from the pivot and tipped toward the outward side,
    // so the band hangs round it instead of dragging it back in.
    internal sealed class HookState
    {
        internal bool On, Ok;
        internal Vector3 Eye, Prev;
    }
    internal readonly HookState HookF = new(), HookB = new();
    internal const float HookLen = 0.058f;
    internal const float SwivelDrop = 0.03f; // loop: 3 cm of travel each end
    internal float LastUsedAt = Time.time;
    public Vector3 SocketFront, SocketBack;      // gun-local, always on the block
    public Vector3 OutFront, OutBack;            // gun-local outward at the socket

    // Self-collision pushes, counted for diagnostics.
    internal int SelfPushes;

    internal bool Touching(int i) => contact[i];
    public bool Pulling
    {
        get
        {
            try
            {
                foreach (var h in hostsAll)
                    if (h != null && h.IsPulling) return true;
            }
            catch { }
            return false;
        }
    }
    private bool Solid(Collider col)
    {
        try
        {
            Rigidbody? o = col.attachedRigidbody;
            // A null or kinematic body means static world geometry, which always holds.
            if (o == null || o.isKinematic) return true;              // world, scenery, char
            if (Rb != null && o.Pointer == Rb.Pointer) return false;  // the gun itself: slide along it
            // A moving body counts as solid only at twice the gun's mass or more. Lighter props
            // get pushed aside instead of holding the strap.
            return Rb == null || o.mass >= Rb.mass * 2f;
        }
        catch { return false; }
    }
    internal float PadLength => view.PadLengthNow;
    internal int PadVerts => view.PadVerts;
    internal void Redraw() => view.Dirty();
    internal Vector3 PadMid => view.PadMid;
    internal Vector3 PadFace => view.PadFace;

    internal static Transform? FirePoint(Gun gun)
    {
        try { return gun.firePointTransform; } catch { return null; }
    }

    private readonly HashSet<nint> own = new();
    private List<Collider> fitCols = new();
    private Vector3 fitOrigin;       // pivot, gun-local
    private float fitMidU;
    private float fitReach;

    // Where the band's ends sit on the gun. FrontF/BackF run along the gun's
    // length, Rotation rolls around that axis: each end gets its own, so each
    // swivel can sit where that gun's model has room for it.
    // The outward direction comes out of the ray that found the surface, because
    // normals lie around cylinders and a converging fan of them packs together.
    public float FrontF, BackF;
    internal Vector3 Surface(float f, float rotation, out Vector3 outward)
    {
        Vector3 fwd = T.TransformDirection(Fwd), up = T.TransformDirection(Up);
        // A roll about the gun's own long axis.
        Vector3 outDir = Quaternion.AngleAxis(rotation, fwd) * -up;
        Vector3 start = T.TransformPoint(fitOrigin) + fwd * f + up * fitMidU;
        Ray ray = new(start + outDir * fitReach, -outDir);

        // With no collider hit, the point falls back to 2 cm out from the centre line.
        float best = float.MaxValue; Vector3 hitPoint = start + outDir * 0.02f;
        foreach (var col in fitCols)
        {
            try
            {
                // Rays start fitReach outside the centre line, at least 20 cm. Casting twice that
                // length lets them cross the whole hull.
                if (col == null || !col.Raycast(ray, out RaycastHit h, fitReach * 2f)) continue;
                if (h.distance < best) { best = h.distance; hitPoint = h.point; }
            }
            catch { }
        }
        outward = T.InverseTransformDirection(outDir).normalized;
        // The point is pulled 2 mm back inside the surface, so the pivot sits just in the hull.
        return T.InverseTransformPoint(hitPoint - outDir * 0.002f);
    }

    public bool Active
        => Gun != null && !Gun.WasCollected && Gun.gameObject.activeInHierarchy;

    /// <summary>What this sling is worn on, or null.</summary>
    internal WornOn? Worn;

    public Sling(Gun gun, string barcode, string title, Rigidbody? rb)
    {
        Gun = gun; Barcode = barcode; Title = title; Rb = rb;
        T = rb != null ? rb.transform : gun.transform;
        foreach (var c in T.GetComponentsInChildren<Collider>(true))
            if (c != null) own.Add(c.Pointer);
        grips = T.GetComponentsInChildren<Grip>(true);
        hostsAll = T.GetComponentsInChildren<InteractableHost>(true);
        Fit();
        TooShort = GunLength < 0.32f;
        view = new SlingView(this);
    }

    /// <summary>
    /// Measure the gun along the line of fire from its real collider hulls and
    /// find where the two block ends sit on its surface.
    /// </summary>
    private void Fit()
    {
        // The line a bullet takes. Forward stays aligned with the gun even
        // when the weapon is skewed.
        Transform fp = FirePoint(Gun) != null ? FirePoint(Gun)! : T;
        Vector3 w = fp.forward;
        Vector3 up = Vector3.ProjectOnPlane(T.up, w);
        // With the gun's up almost along the line of fire, the fire point's own up is used
        // instead.
        if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(fp.up, w);
        up = up.normalized;
        Vector3 o = fp.position;

        float minF = float.MaxValue, maxF = float.MinValue;
        float minU = float.MaxValue, maxU = float.MinValue;
        var usable = new List<Collider>();
        foreach (var c in T.GetComponentsInChildren<Collider>(true))
        {
            if (c == null || c.isTrigger) continue;
            if (!Corners(c, out var wc)) continue;
            usable.Add(c);
            foreach (var p in wc)
            {
                Vector3 d = p - o;
                float f = Vector3.Dot(d, w), u = Vector3.Dot(d, up);
                minF = Mathf.Min(minF, f); maxF = Mathf.Max(maxF, f);
                minU = Mathf.Min(minU, u); maxU = Mathf.Max(maxU, u);
            }
        }
        if (usable.Count == 0 || minF > maxF)
        {
            // No usable hull: a default box 0.5 long behind the fire point stands in.
            minF = -0.5f; maxF = 0; minU = -0.08f; maxU = 0.04f;
        }

        GunLength = maxF - minF;

        // For rolling the block around the gun later on.
        fitCols = usable;
        fitOrigin = T.InverseTransformPoint(o);
        fitMidU = (minU + maxU) * 0.5f;
        fitReach = Mathf.Max(0.2f, maxU - minU + 0.2f);
        Fwd = T.InverseTransformDirection(w).normalized;
        Up = T.InverseTransformDirection(up).normalized;

        // The front end sits 22% of the length back from the muzzle, kept between 6 and 30 cm.
        // Example: a 0.4 m gun puts it 8.8 cm back.
        FrontF = maxF - Mathf.Clamp(GunLength * 0.22f, 0.06f, 0.3f);
        // The back end sits 6% in from the rear, kept between 2 and 8 cm.
        BackF = minF + Mathf.Clamp(GunLength * 0.06f, 0.02f, 0.08f);
        FrontBase = Surface(FrontF, 0f, out _);
        BackBase = Surface(BackF, 0f, out _);

        // The strap runs longer than the span between its ends, and never
        // shorter than 0.8.
        float across = Vector3.Distance(FrontBase, BackBase) * T.lossyScale.x;
        BaseLength = Mathf.Max(across * 1.35f, 0.8f);
    }

    /// <summary>World corners of a collider's local bounding box.</summary>
    private static bool Corners(Collider c, out Vector3[] world)
    {
        world = System.Array.Empty<Vector3>();
        Vector3 l, e;
        if (c.TryCast<BoxCollider>() is { } box) { l = box.center; e = box.size; }
        else if (c.TryCast<SphereCollider>() is { } s) { l = s.center; e = Vector3.one * (s.radius * 2f); }
        else if (c.TryCast<CapsuleCollider>() is { } cap) { l = cap.center; e = Vector3.one * (cap.radius * 2f); e[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f); }
        else if (c.TryCast<MeshCollider>() is { } m && m.sharedMesh != null) { l = m.sharedMesh.bounds.center; e = m.sharedMesh.bounds.size; }
        else return false;

        var t = c.transform;
        world = new Vector3[8];
        int k = 0;
        // The box's eight corners, each axis at ± half the extent.
        for (int a = -1; a <= 1; a += 2) for (int b = -1; b <= 1; b += 2) for (int d = -1; d <= 1; d += 2)
            world[k++] = t.TransformPoint(l + Vector3.Scale(e * 0.5f, new Vector3(a, b, d)));
        return true;
    }

    public void Apply(GunConfig config)
    {
        Config = config;
        Style = config.Style == SlingStyle.Default ? Settings.DefaultStyle : config.Style;
        SocketFront = Surface(FrontF + config.FrontForward, config.RollFront, out OutFront)
                      + Up * config.FrontUp;
        SocketBack = Surface(BackF + config.BackForward, config.RollBack, out OutBack)
                     + Up * config.BackUp;
        // Shown: the ring stands proud so it can be grabbed from the front.
        // Hidden: the wire barely below the socket, a hair of belly room.
        FrontLocal = SocketFront + OutFront * (config.ShowFront ? SwivelDrop : 0.004f);
        BackLocal = SocketBack + OutBack * (config.ShowBack ? SwivelDrop : 0.004f);
        // A single mount uses the same pivot for both ends, which Place lays as a hanging loop.
        if (config.Attach == SlingAttach.FrontOnly) BackLocal = FrontLocal;
        else if (config.Attach == SlingAttach.BackOnly) FrontLocal = BackLocal;

        float newRest = BaseLength * config.Length;
        // Only a real length change (over 1 mm) wakes a sleeping rope. Style or socket edits alone
        // do not.
        bool changed = Mathf.Abs(newRest - Rest) > 0.001f;
        Rest = newRest;
        view.SetStyle(Style);

        if (changed) Wake();
    }

    public Vector3 Front => T.TransformPoint(FrontLocal);
    public Vector3 Back => T.TransformPoint(BackLocal);
    internal bool HookFrontOn => Settings.Hooks.Value && Config.Attach != SlingAttach.BackOnly && !Config.ShowFront;
    internal bool HookBackOn => Settings.Hooks.Value && Config.Attach != SlingAttach.FrontOnly && !Config.ShowBack;
    public Vector3 EndFront => HookF.On && HookF.Ok ? HookF.Eye : (Config.Attach == SlingAttach.BackOnly ? EndBackRaw : Front);
    public Vector3 EndBack => Config.Attach == SlingAttach.FrontOnly ? EndFront : EndBackRaw;
    private Vector3 EndBackRaw => HookB.On && HookB.Ok ? HookB.Eye : Back;

    // Advance both hook eyes by one step of dt seconds.
    private void StepHooks(float dt)
    {
        StepHook(HookF, HookFrontOn, Front, OutFrontWorld, 1, dt);
        StepHook(HookB, HookBackOn, Back, OutBackWorld, N - 2, dt);
    }
    private void StepHook(HookState h, bool on, Vector3 pivot, Vector3 outward, int ropeIdx, float dt)
    {
        h.On = on;
        if (!on) { h.Ok = false; return; }

        // Start direction: half outward, half straight down.
        Vector3 dir = outward * 0.5f + Vector3.down * 0.5f;
        if (dir.sqrMagnitude < 1e-4f) dir = Vector3.down;
        dir.Normalize();

        // Half a metre from the pivot, or invalid, the eye is re-seated with Prev = Eye, so it
        // starts with no velocity.
        if (!h.Ok || (h.Eye - pivot).sqrMagnitude > 0.25f)
            h.Prev = h.Eye = pivot + dir * HookLen;        // fresh start, no fake velocity
        h.Ok = true;

        // Verlet step: carrying the gun and gravity both show up as motion.
        Vector3 v = (h.Eye - h.Prev) * 0.975f;
        h.Prev = h.Eye;
        h.Eye += v + Physics.gravity * (dt * dt);

        // The rope stands for webbing whose length does not change underneath
        // it: on the near side the eye cannot run against the pull and open up.
        Vector3 toRope = P[ropeIdx] - h.Eye;
        float segNearby = Rest / (N - 1);
        float ropeDist = toRope.magnitude;
        // Only 45% of the excess is removed per step, so the eye lags the rope softly instead of
        // jumping to it. Place (dt 0) lays the rope out from the eye afterwards, so there is no
        // rope to pull toward yet.
        if (dt > 0f && ropeDist > segNearby && ropeDist > 1e-5f) h.Eye += toRope / ropeDist * ((ropeDist - segNearby) * 0.45f);

        // Keep the point its own distance from the bracket, on the outward
        // side, so the band hangs round it instead of dragging it back in.
        Vector3 d0 = h.Eye - pivot;
        if (d0.sqrMagnitude < 1e-10f) d0 = dir;
        d0.Normalize();
        float pull = Vector3.Dot(d0, outward);
        // The least outward lean is 0.15. An eye tipped back toward the gun gets pushed outward
        // until it leans at least that far.
        if (pull < 0.15f) { var tilt = d0 + outward * (0.15f - pull); d0 = tilt.normalized; }
        // The eye is rebuilt at exactly HookLen from the pivot, so any drift from integration is
        // dropped.
        h.Eye = pivot + d0 * HookLen;

        if ((h.Eye - h.Prev).sqrMagnitude > 1e-9f) stillSteps = 0;
    }
    // Speed of a hook eye, m/s.
    internal float HookSpeed(bool front, float dt)
    {
        var h = front ? HookF : HookB;
        return h.Ok ? (h.Eye - h.Prev).magnitude / Mathf.Max(1e-4f, dt) : 0f;
    }

    public Vector3 SocketFrontWorld => T.TransformPoint(SocketFront);
    public Vector3 SocketBackWorld => T.TransformPoint(SocketBack);
    public Vector3 OutFrontWorld => T.TransformDirection(OutFront);
    public Vector3 OutBackWorld => T.TransformDirection(OutBack);
    // True while the gun is in a hand.
    public bool Held
    {
        get
        {
            try
            {
                foreach (var g in grips)
                    if (g != null && g.attachedHands != null && g.attachedHands.Count > 0) return true;
            }
            catch { }
            return false;
        }
    }

    private static readonly Il2CppStructArray<RaycastHit> Hits = new(8);
    private static readonly Il2CppReferenceArray<Collider> Overlaps = new(16);
    private static int _mask = -1;
    internal static int Mask => _mask == -1 ? _mask = BuildMask() : _mask;

    private static int BuildMask()
    {
        int mask = ~0;
        foreach (string layer in new[] { "Ignore Raycast", "UI", "TransparentFX", "Water" })
        {
            int i = LayerMask.NameToLayer(layer);
            // Each listed layer that exists is cleared from the mask. Missing names return −1 and
            // are skipped.
            if (i >= 0) mask &= ~(1 << i);
        }
        return mask;
    }

    /// <summary>Put the sling into its resting shape between its ends.</summary>
    public void Place()
    {
        HookF.Ok = HookB.Ok = false;   // a fresh start, no stale Verlet state
        HookF.On = HookFrontOn; HookB.On = HookBackOn;
        if (HookF.On) StepHook(HookF, true, Front, OutFrontWorld, 1, 0f);
        if (HookB.On) StepHook(HookB, true, Back, OutBackWorld, N - 2, 0f);

        var a = EndFront;
        var b = EndBack;
        var chord = Vector3.Distance(a, b);
        // Parabolic sag so the curve is about as long as the rest length.
        float sag = chord < Rest ? Mathf.Sqrt(3f * chord * Mathf.Max(0f, Rest - chord) / 8f) : 0f;
        Vector3 side = T.TransformDirection(Vector3.Cross(Up, Fwd));
        side.Normalize();
        for (int i = 0; i < N; i++)
        {
            float f = i / (float)(N - 1);
            // With both ends within 5 cm, a parabola would have no span to hang from. This lays a
            // loop instead, dropping to about half the rest length and swinging sideways so the
            // two halves do not overlap.
            if (chord < 0.05f)                                     // ends together: a loop hanging from one point
                P[i] = a + Vector3.down * (Rest * 0.48f * Mathf.Sin(Mathf.PI * f))
                       + side * (SwivelDrop * Mathf.Sin(2 * Mathf.PI * f));
            else
                P[i] = Vector3.Lerp(a, b, f) + Vector3.down * (sag * 4f * f * (1f - f));

            Prev[i] = Last[i] = P[i];
            contact[i] = false;
        }
        placed = true;
        Wake();
    }

    /// <summary>Anything that changes the shape should knock the rope awake.</summary>
    public void Wake()
    {
        asleep = false;
        stillSteps = 0;
    }

    /// <summary>Replace the rope with given world points (straight or curved) and settle.</summary>
    internal void SetPoints(Vector3[] pts)
    {
        for (int i = 0; i < N; i++) P[i] = Prev[i] = Last[i] = pts[i];
        placed = true;
        Wake();
    }

    /// <summary>Advance the simulation by one physics step.</summary>
    public void Step(float dt, bool nearPlayer)
    {
        if (!Active) { if (visible) { view.Show(false); visible = false; } placed = false; return; }
        if (!placed) Place();

        Vector3 a = EndFront, b = EndBack;

        // Worn: the path comes from what it is worn on, nothing else runs.
        if (Worn != null)
        {
            System.Array.Copy(P, Last, N);
            if (Worn.Path(this, P))
            {
                System.Array.Copy(P, Prev, N);
                System.Array.Clear(contact, 0, N);
                Stretch = 0f; LastForce = 0f;
                asleep = false; carryOk = false;
                return;
            }
        }

        // The gun moved fast: carry every point along with its rigid frame.
        Carry(dt);

        // An end jumped too far from the rope: start over.
        if ((a - P[0]).sqrMagnitude > 0.25f || (b - P[N - 1]).sqrMagnitude > 0.25f)
        {
            ReleaseStrap();
            Place();
        }

        System.Array.Copy(P, Last, N);

        // A remote copy is simulated only while an update arrived in the last 2 s. After that it
        // falls back to local physics.
        if (Networked && !IsOwner && Time.time - RemoteTime < 2f)
        {
            // Visual only: the points from the owner, rigidly carried to this
            // machine's gun. Nothing else runs.
            for (int i = 0; i < N; i++)
            {
                Vector3 w = T.TransformPoint(RemoteLocal[i]);
                // Easing toward the owner's shape at 35% per step hides network jitter. Prev is
                // set equal to P so no velocity builds up.
                P[i] = Vector3.Lerp(P[i], w, 0.35f);
                Prev[i] = P[i];
            }
            P[0] = a; P[N - 1] = b;
            return;
        }

        // Asleep: nothing runs until the gun moves or the colliders around
        // the rope change.
        if (asleep)
        {
            bool moved = (T.position - sleepPos).sqrMagnitude > 1e-6f
                         || Quaternion.Angle(T.rotation, sleepRot) > 0.3f;
            // The collider count is checked only every 10th step to keep sleeping ropes cheap. Gun
            // motion is checked every step.
            if (moved || (((++sleepCheck) % 10 == 0) && NearbyCount() != sleepHits)) Wake();
            if (asleep) return;
        }

        if (StrapHolder != null && !StrapHeld) ReleaseStrap();
        if (StrapHeld) asleep = false;
        if (HookF.On || HookB.On || HookFrontOn || HookBackOn) { StepHooks(dt); a = EndFront; b = EndBack; }

        float segRest = Rest / (N - 1);
        // A held gun keeps its mounts rigid: the ends take no share of the correction.
        endGive = Held ? 0f : EndGive;
        Vector3 gravity = Physics.gravity * (dt * dt);
        for (int i = 1; i < N - 1; i++)
        {
            // Light damper and real gravity integrated this step.
            Vector3 vel = P[i] - Prev[i];
            // A node in contact keeps only 55% of its speed, which stands in for friction. A free
            // node keeps 99.5%.
            vel *= contact[i] ? 0.55f : 0.995f;
            // Prev must be saved before the move, or the next step sees no velocity.
            Prev[i] = P[i];
            P[i] += vel + gravity;
        }
        P[0] = a; P[N - 1] = b;
        // The end velocity becomes the gun's motion since last step, so the ends never gain
        // velocity from the solver.
        Prev[0] = Last[0]; Prev[N - 1] = Last[N - 1];   // mounts carry with the gun

        if (StrapHeld)
        {
            P[StrapIndex] = StrapHolder!.position;      // the grabbed point stays in the hand
            Prev[StrapIndex] = Last[StrapIndex];
        }

        // Last step's contacts become this step's "held" weights in Solve and SelfCollide. Contact
        // is then rebuilt from scratch.
        System.Array.Copy(contact, held, N);
        System.Array.Clear(contact, 0, N);
        System.Array.Clear(contactSolid, 0, N);

        // Solve segment lengths. Four passes is cheap and leaves the band
        // near-inextensible at load.
        for (int pass = 0; pass < 4; pass++) Solve(segRest);

        // Far from the player, the full sweep and overlap tests are replaced by one downward ray
        // per node.
        if (nearPlayer) Collide(Prev);
        else GroundOnly();

        SelfCollide();

        // Re-settle against the world once the lateral flips are resolved.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Mid holds the positions before this round, so Collide sweeps from there to the
            // result and cannot tunnel through a thin wall.
            System.Array.Copy(P, Mid, N);
            for (int pass = 0; pass < 3; pass++) Solve(segRest);
            SelfCollide();
            if (nearPlayer) Collide(Mid);
            else GroundOnly();
        }

        // Collisions debt the length; the near-inextensible strap comes first.
        // With rigid ends or a fast carry, spend more passes on it.
        int fit = endGive == 0f || carryK > 0.5f ? 6 : 3;
        for (int pass = 0; pass < fit; pass++)
        {
            if (Length() <= Rest * 1.01f) break;
            // Rigid ends allow only 3% over rest before counting as "over". Otherwise the limit is
            // MaxStretch (6%).
            bool over = Length() > Rest * (1f + (endGive == 0f ? 0.03f : MaxStretch));
            // Once over, or with rigid ends, contact nodes lose their low weight and take a full
            // share of the length correction.
            if (over || endGive == 0f) System.Array.Clear(held, 0, N);   // stop buying stretch from hands
            System.Array.Copy(P, Mid, N);
            for (int iter = 0; iter < 8; iter++) Solve(segRest);
            // With rigid ends and still over length, collision is skipped so it cannot undo the
            // length just recovered. Another solve pass follows.
            if (over && endGive == 0f) continue;
            if (nearPlayer) Collide(Mid);
            else GroundOnly();
        }
        // Where the solver left the ends before they are snapped back. Pull uses the gap from the
        // true mounts to these as the spring stretch.
        Vector3 outA = P[0], outB = P[N - 1];
        P[0] = a; P[N - 1] = b;

        float gl = 0f;
        for (int i = 0; i < N - 1; i++) gl += Vector3.Distance(P[i], P[i + 1]);
        Stretch = gl / Mathf.Max(0.01f, Rest) - 1f;

        // A held strap: measure both runs from the hand to the mounts. Torn
        // too far for too long, the hand slips off; otherwise the rope holds
        // the hand back.
        if (StrapHeld)
        {
            // The hand node splits the rest length in proportion to its index. Example: Rest 0.9,
            // index 5 of 15 gives 0.3 to the front mount and 0.6 to the back.
            float backLen = Rest * StrapIndex / (N - 1);
            float frontLen = Rest - backLen;
            Vector3 hp = StrapHolder!.position;
            StrapStretch = Mathf.Max(
                Vector3.Distance(hp, a) / Mathf.Max(0.02f, backLen),
                Vector3.Distance(hp, b) / Mathf.Max(0.02f, frontLen)) - 1f;
            // More than double a run's share, held for over 0.3 s, lets the hand slip off. Up to
            // that point the rope only pulls the hand back.
            if (StrapStretch > 1f)
            {
                if (slipSince < 0f) slipSince = Time.time;
                if (Time.time - slipSince > 0.3f) { StrapGrab.Slips++; ReleaseStrap(); }
            }
            else
            {
                slipSince = -1f;
                if (StrapStretch > 0f) HoldBack(hp, a, backLen, b, frontLen);
            }
        }

        // Far past any real stretch (35%): lay the rope out again.
        if (Stretch > 0.35f && !StrapHeld && !(Rb != null && Rb.isKinematic))
        {
            Place();
            Stretch = 0f;
        }

        LastForce = 0f;
        if (IsOwner && Rb != null && !Rb.isKinematic) Pull(a, outA, b, outB);

        // Settled means the rope barely moved and the gun is nearly still;
        // after 45 such steps the rope sleeps.
        float maxMove2 = 0f;
        for (int i = 1; i < N - 1; i++)
            maxMove2 = Mathf.Max(maxMove2, (P[i] - Last[i]).sqrMagnitude);
        // A node must move less than 0.2 mm and the gun less than 2 cm/s for the step to count as
        // still. The thresholds are compared squared.
        if (maxMove2 < 2e-4f * 2e-4f && (Rb == null || Rb.velocity.sqrMagnitude < 0.02f * 0.02f)) stillSteps++;
        else stillSteps = 0;
        if (stillSteps > 45)
        {
            asleep = true;
            sleepPos = T.position; sleepRot = T.rotation;
            sleepHits = NearbyCount();
            // While asleep the rope freezes, so Last equals P and shows no motion to the renderer.
            System.Array.Copy(P, Last, N);      // motion arrives from the gun only
        }
    }

    // Rigid carry of the rope with the gun's frame on fast motion.
    private bool carryOk;
    private Vector3 carryPos;
    private Quaternion carryRot;
    private float carryK;
    private void Carry(float dt)
    {
        Vector3 cur = T.position; Quaternion curRot = T.rotation;
        if (carryOk)
        {
            float speed = (cur - carryPos).magnitude / Mathf.Max(1e-4f, dt);
            // Nothing below 2.5 m/s, full carry from 5.5 m/s.
            float k = Mathf.Clamp01((speed - 2.5f) / 3f);
            carryK = k;
            if (k > 1e-3f)
            {
                Quaternion qd = curRot * Quaternion.Inverse(carryRot);
                for (int i = 0; i < N; i++)
                {
                    // Each point is moved by the frame's rotation about the old position plus the
                    // translation. Prev is moved the same way, so the rope keeps its velocity
                    // relative to the gun.
                    P[i] = Vector3.LerpUnclamped(P[i], cur + qd * (P[i] - carryPos), k);
                    Prev[i] = Vector3.LerpUnclamped(Prev[i], cur + qd * (Prev[i] - carryPos), k);
                }
                if (k > 0.5f) Wake();       // a tossed gun is not resting afterwards
            }
        }
        carryPos = cur; carryRot = curRot; carryOk = true;
    }


    // Hide the view without touching the simulation.
    internal void Hide()
    {
        if (visible) { view.Show(false); visible = false; }
    }
    internal bool Visible => visible;

    /// <summary>A hand has closed on point i: that node stays in the hand.</summary>
    internal void GrabStrap(int index, Transform holder)
    {
        StrapHolder = holder;
        // Clamping keeps the end nodes off the hand: they belong to the mounts.
        StrapIndex = Mathf.Clamp(index, 1, N - 2);
        StrapHandRb = null;
        try { StrapHandRb = holder.GetComponentInParent<Rigidbody>(); } catch { }
        Wake();
    }
    internal void ReleaseStrap() { StrapHolder = null; StrapIndex = -1; StrapHandRb = null; Wake(); }

    // The rope drags the hand's own rigidbody back toward each mount it has
    // run past, capped per side, and pushes the gun the other way.
    private void HoldBack(Vector3 hp, Vector3 a, float la, Vector3 b, float lb)
    {
        LastHoldBack = 0f;
        var hand = StrapHandRb;
        if (hand == null || hand.WasCollected || hand.isKinematic) return;
        Vector3 total = Vector3.zero;
        void Side(Vector3 end, float reach)
        {
            Vector3 d = end - hp;
            float len = d.magnitude, st = len - reach;
            if (st <= 0f || len < 1e-4f) return;
            Vector3 u = d / len;
            Vector3 rel = hand.velocity - (Rb != null ? Rb.GetPointVelocity(end) : Vector3.zero);
            // The hand moving away along the rope adds to the pull.
            float aid = Mathf.Max(0f, -Vector3.Dot(rel, u));
            // 9000 N per metre past the run's length plus 160 per m/s of the hand moving away,
            // capped at 1400 N per side.
            float f = Mathf.Min(st * 9000f + aid * 160f, 1400f);
            Vector3 force = u * f;
            hand.AddForce(force, ForceMode.Force);
            // The gun takes 60% of the reaction at the mount, which keeps a light gun from being
            // flung at the hand.
            if (Rb != null && !Rb.isKinematic) Rb.AddForceAtPosition(-force * 0.6f, end, ForceMode.Force);
            total += force;
        }
        Side(a, la);
        Side(b, lb);
        LastHoldBack = total.magnitude;
    }

    /// <summary>Rope nodes inside the gun's own colliders. Should be zero.</summary>
    internal int OwnClips()
    {
        int n = 0;
        for (int i = 2; i < N - 2; i++)
        {
            int count = Physics.OverlapSphereNonAlloc(P[i], 0.006f, Overlaps, Mask, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < count; k++)
            {
                var c = Overlaps[k];
                if (c == null || c.isTrigger || !own.Contains(c.Pointer)) continue;
                n++; break;
            }
        }
        return n;
    }

    // World length of the node polyline.
    private float Length()
    {
        float l = 0f;
        for (int i = 0; i < N - 1; i++) l += Vector3.Distance(P[i], P[i + 1]);
        return l;
    }

    // One pass of segment-length constraints, each end weighted by how free it is.
    private void Solve(float seg)
    {
        for (int i = 0; i < N - 1; i++)
        {
            Vector3 d = P[i + 1] - P[i];
            float len = d.magnitude;
            if (len < 1e-6f) continue;
            float diff = (len - seg) / len;

            // Weight 0 pins a node: an end while the gun is held, or the grabbed node. Nodes that
            // touched something last step move at 0.12, so most of the correction goes to the free
            // neighbour.
            float wa = i == 0 ? endGive : (i == StrapIndex ? 0f : (held[i] ? 0.12f : 1f));
            float wb = i + 1 == N - 1 ? endGive : (i + 1 == StrapIndex ? 0f : (held[i + 1] ? 0.12f : 1f));
            float w = wa + wb;
            // Both sides pinned (a rigid end next to the grabbed node): neither can move, so the
            // segment is left as it is.
            if (w <= 0f) continue;
            P[i] += d * (diff * (wa / w));
            P[i + 1] -= d * (diff * (wb / w));
        }
    }

    // Each rope end pulls on the gun as a spring as hard as the rope can be
    // without buzzing at this step, with damping at the critical value for
    // the two masses in series, which kills the small overshooting bounce.
    private void Pull(Vector3 a, Vector3 endA, Vector3 b, Vector3 endB)
    {
        if (Held || Pulling) return;

        // Half the strap's weight hangs at each mount.
        Vector3 weight = Physics.gravity * (StrapMass * 0.5f);
        Rb!.AddForceAtPosition(weight, a, ForceMode.Force);
        Rb.AddForceAtPosition(weight, b, ForceMode.Force);

        float mass = Rb.mass;
        float over = Mathf.Max(0f, Stretch - MaxStretch);
        float dt;
        // Stiffness scales with gun mass. Past MaxStretch it climbs steeply, up to 7x once 10%
        // over. It triples while a hand holds the strap.
        float k = mass * 1100f * (1f + Mathf.Min(over, 0.1f) * 60f) * (StrapHeld ? 3f : 1f);
        // Critical damping for stiffness k on mass m.
        float c = 2f * Mathf.Sqrt(k * mass);
        float cap = mass * 9.81f * (StrapHeld ? 12f : 8f);
        // The least force an end can pass on when nothing solid holds the rope.
        float friction = 0.8829001f;

        // How well a solid contact between the end and the rope holds against
        // the pull: 0 none, 1 full.
        float Support(int from, int step, Vector3 anchor)
        {
            float best = 0f;
            for (int i = from; i > 0 && i < N - 1; i += step)
            {
                if (!contact[i] || !contactSolid[i]) continue;
                Vector3 toAnchor = anchor - P[i];
                if (toAnchor.sqrMagnitude < 1e-6f) return 1f;
                // Support is high when the contact normal points away from the anchor, so the
                // surface takes the pull. The 1.6 gain saturates at about 39° off straight.
                float s = Mathf.Clamp01(-Vector3.Dot(ContactNormal[i], toAnchor.normalized) * 1.6f);
                if (s > best)
                {
                    best = s;
                    if (s > 0.5f) LastSupportBy = contactWhat[i] ?? "?";
                }
            }
            return best;
        }
        // The pull is capped by support: from the friction floor up to 8x the gun's weight (12x
        // when held).
        float CapFor(float support) => Mathf.Max(friction, cap * support);
        void At(Vector3 anchor, Vector3 dragged, float limit)
        {
            Vector3 r = dragged - anchor;
            // 4 mm of free play before the spring engages stops it buzzing at rest.
            float slack = r.magnitude - 0.004f;
            if (slack <= 0f) return;
            Vector3 dir = r.normalized;
            float vel = Vector3.Dot(Rb!.GetPointVelocity(anchor), dir);
            float m = EffectiveMass(anchor, dir);
            // Stiffness is capped at m/dt², and damping at 0.8·m/dt, so one explicit step cannot
            // overshoot the anchor's effective mass.
            float stiff = Mathf.Min(k, m / (dt * dt));
            float damp = Mathf.Min(c, m * 0.8f / dt);
            float force = Mathf.Min(stiff * slack - damp * vel, limit);
            if (force <= 0f) return;
            Rb.AddForceAtPosition(dir * force, anchor, ForceMode.Force);
            LastForce += force;
        }

        // A held strap counts as full support at both ends, so the hand can lift the gun.
        float supportA = StrapHeld ? 1f : Support(1, 1, a);
        float supportB = StrapHeld ? 1f : Support(N - 2, -1, b);
        LastSupport = Mathf.Max(supportA, supportB);
        dt = Time.fixedDeltaTime;
        At(a, endA, CapFor(supportA));
        At(b, endB, CapFor(supportB));
    }

    // Force at a point of the body, as the transpose of the velocity Jacobian:
    // m_eff = 1 / (1/m + rn·(I⁻¹(rn×d))·d), computed in the local inertia frame.
    private float EffectiveMass(Vector3 at, Vector3 dir)
    {
        float inv = 1f / Mathf.Max(0.01f, Rb!.mass);
        Vector3 tensor = Rb.inertiaTensor;
        // The lever arm crossed with the direction is turned into the principal inertia frame, so
        // each axis adds torque²/I.
        Vector3 torque = Quaternion.Inverse(Rb.rotation * Rb.inertiaTensorRotation)
                         * Vector3.Cross(at - Rb.worldCenterOfMass, dir);
        if (tensor.x > 1e-7f) inv += torque.x * torque.x / tensor.x;
        if (tensor.y > 1e-7f) inv += torque.y * torque.y / tensor.y;
        if (tensor.z > 1e-7f) inv += torque.z * torque.z / tensor.z;
        return 1f / inv;
    }

    // A trigger sphere used only for ComputePenetration against rope nodes.
    private static SphereCollider? _probe;
    private static SphereCollider Probe
    {
        get
        {
            if (_probe == null || _probe.WasCollected)
            {
                // Parked far below the level, out of everything's way.
                var go = new GameObject("OpenSling_Probe");
                UnityEngine.Object.DontDestroyOnLoad(go);
                int ign = LayerMask.NameToLayer("Ignore Raycast");
                // Layer 2 is Unity's built-in Ignore Raycast, used if the name lookup fails.
                go.layer = ign >= 0 ? ign : 2;
                go.transform.position = new UnityEngine.Vector3(0f, -10000f, 0f);
                _probe = go.AddComponent<SphereCollider>();
                _probe.isTrigger = true;
                _probe.radius = Radius;
            }
            return _probe;
        }
    }

    private void Collide(Vector3[] from)
    {
        int mask = Mask;
        var probe = Probe;
        for (int i = 1; i < N - 1; i++)
        {
            if (i == StrapIndex) continue;              // hand-held node

            // Sweep the segment coming off the previous point; leave on a push.
            Vector3 old = from[i], d = P[i] - old;
            float dist = d.magnitude;
            if (dist > 1e-5f)
            {
                int count = Physics.SphereCastNonAlloc(old, Radius, d / dist, Hits, dist, mask, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue; RaycastHit bestHit = default;
                // The two nodes nearest each end may pass through the gun's own colliders, so a
                // hook eye outside the block can reach them.
                bool ownEnd = i < 2 || i > N - 3;
                for (int k = 0; k < count; k++)
                {
                    var h = Hits[k];
                    if (h.collider == null) continue;
                    if (ownEnd && own.Contains(h.collider.Pointer)) continue;   // hooks may run free past the block
                    // Zero distance means the sphere began inside. The overlap pass below resolves
                    // that case instead.
                    if (h.distance <= 0f || h.distance >= best) continue;
                    best = h.distance; bestHit = h;
                }
                if (best < float.MaxValue)
                {
                    // The node stops at the hit and lifts 0.5 mm off the surface, so the next
                    // sweep does not start inside it.
                    P[i] = old + d / dist * best + bestHit.normal * 5e-4f;
                    contact[i] = true;
                    ContactNormal[i] = bestHit.normal;
                    contactSolid[i] = Solid(bestHit.collider);
                    contactWhat[i] = bestHit.collider.name;
                }
            }

            int n = Physics.OverlapSphereNonAlloc(P[i], Radius, Overlaps, mask, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
            {
                var col = Overlaps[k];
                if (col == null || col.isTrigger) continue;
                if (own.Contains(col.Pointer) && (i < 2 || i > N - 3)) continue;  // the hook socket ignores the block

                Transform ct = col.transform;
                if (Physics.ComputePenetration(probe, P[i], Quaternion.identity,
                        col, ct.position, ct.rotation, out Vector3 dir, out float pen))
                {
                    // Pushed out by the depth plus 0.2 mm. Probe stands in for the node's sphere
                    // at P[i].
                    P[i] += dir * (pen + 2e-4f);
                    contact[i] = true;
                    ContactNormal[i] = dir;
                    if (Solid(col)) { contactSolid[i] = true; contactWhat[i] = col.name; }
                }
            }
        }
    }
    private float SelfGap => Style == SlingStyle.LeatherPadded ? 0.016f : 0.009f;

    private void SelfCollide()
    {
        float r2;
        bool any = false;
        for (int i = 0; i < N; i++) sp[i] = new(P[i].x, P[i].y, P[i].z);
        float r = SelfGap;
        r2 = r * r;

        for (int i = 0; i < N - 1; i++)
            for (int j = i + 3; j < N - 1; j++)
            {
                var p1 = sp[i]; var q1 = sp[i + 1]; var p2 = sp[j]; var q2 = sp[j + 1];
                // Bounding boxes as cheap rejection.
                if (MathF.Max(p1.X, q1.X) + r < MathF.Min(p2.X, q2.X)) continue;
                if (MathF.Max(p2.X, q2.X) + r < MathF.Min(p1.X, q1.X)) continue;
                if (MathF.Max(p1.Y, q1.Y) + r < MathF.Min(p2.Y, q2.Y)) continue;
                if (MathF.Max(p2.Y, q2.Y) + r < MathF.Min(p1.Y, q1.Y)) continue;
                if (MathF.Max(p1.Z, q1.Z) + r < MathF.Min(p2.Z, q2.Z)) continue;
                if (MathF.Max(p2.Z, q2.Z) + r < MathF.Min(p1.Z, q1.Z)) continue;

                ClosestOnSegments(p1, q1, p2, q2, out float s, out float t);
                System.Numerics.Vector3 c1 = p1 + (q1 - p1) * s, c2 = p2 + (q2 - p2) * t;
                System.Numerics.Vector3 dir = c1 - c2;
                float d2 = dir.LengthSquared();
                if (d2 >= r2) continue;
                float d = MathF.Sqrt(d2);
                System.Numerics.Vector3 n = d > 1e-6f ? dir / d : System.Numerics.Vector3.UnitY;

                float pen = r - d;
                // Each endpoint's share is weighted by where the closest point falls and by its
                // freedom. A pinned end gets no push.
                float m1 = Free(i) * (1f - s), m2 = Free(i + 1) * s;
                float m3 = Free(j) * (1f - t), m4 = Free(j + 1) * t;
                float den = m1 * m1 + m2 * m2 + m3 * m3 + m4 * m4;
                if (den < 1e-6f) continue;

                // A projection-style split: pen divided by the sum of squared weights closes the
                // gap along n.
                float k = pen / den;
                sp[i]     += n * (k * m1);
                sp[i + 1] += n * (k * m2);
                sp[j]     -= n * (k * m3);
                sp[j + 1] -= n * (k * m4);
                any = true;
                // A push straight up comes most of the way from above: let the
                // node fall back onto the surface next pass instead of hovering
                // at the gap for however long the settle draws.
                if (MathF.Abs(n.Y) > 0.7f)
                {
                    // The upper node of the pair is marked in contact, so its damping drops the
                    // same step.
                    int node = n.Y > 0f ? (s < 0.5f ? i : i + 1) : (t < 0.5f ? j : j + 1);
                    if (node > 0 && node < N - 1 && !contact[node])
                    { contact[node] = true; ContactNormal[node] = Vector3.up; }
                }
            }

        if (!any) return;
        SelfPushes++;
        // Pinned nodes are not written back. The ends and the held node keep their positions.
        for (int i = 1; i < N - 1; i++)
        {
            if (i == StrapIndex) continue;
            P[i].x = sp[i].X; P[i].y = sp[i].Y; P[i].z = sp[i].Z;
        }
    }

    // Test: fold the rope back over itself, return the smallest gap left and
    // the cost of one call in microseconds. The rope state is restored.
    internal float TestSelfCollide(out double micros)
    {
        var savedP = (Vector3[])P.Clone();
        var savedC = (bool[])contact.Clone();
        var savedH = (bool[])held.Clone();
        System.Array.Clear(held, 0, N);

        // A straight run with its tail folded back over it.
        var root = P[0];
        // A straight run at 2 cm steps, then from node 6 on the tail is folded back over it about
        // 1 mm off, crossing the run.
        for (int i = 0; i < N; i++) P[i] = root + new Vector3(0.020f * i, 0f, 0f);
        for (int i = 6; i < N; i++) P[i] = root + new Vector3(0.020f * (12 - i) + 0.002f, 0.001f, 0.001f * (i - 6));
        SelfCollide();

        float minDist = float.MaxValue;
        for (int i = 0; i < N - 1; i++)
            for (int j = i + 3; j < N - 1; j++)
            {
                ClosestOnSegments(V(P[i]), V(P[i + 1]), V(P[j]), V(P[j + 1]), out float s, out float t);
                float d = System.Numerics.Vector3.Distance(V(P[i]) + (V(P[i + 1]) - V(P[i])) * s,
                                                           V(P[j]) + (V(P[j + 1]) - V(P[j])) * t);
                if (d < minDist) minDist = d;
            }

        System.Array.Copy(savedP, P, N);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // 2000 calls on the restored shape give a per-call cost. State is restored again
        // afterwards, because SelfCollide writes to P.
        for (int n = 0; n < 2000; n++) SelfCollide();
        sw.Stop();
        micros = sw.Elapsed.TotalMilliseconds * 1000.0 / 2000.0;

        System.Array.Copy(savedP, P, N);
        System.Array.Copy(savedC, contact, N);
        System.Array.Copy(savedH, held, N);
        return minDist;
    }


    private static System.Numerics.Vector3 V(Vector3 v) => new(v.x, v.y, v.z);

    private float Free(int i) => i == 0 || i == N - 1 || i == StrapIndex ? 0f : (held[i] ? 0.12f : 1f);

    // Ericson's closest points between two segments.
    private static void ClosestOnSegments(System.Numerics.Vector3 p1, System.Numerics.Vector3 q1,
        System.Numerics.Vector3 p2, System.Numerics.Vector3 q2, out float s, out float t)
    {
        var d1 = q1 - p1;
        var d2 = q2 - p2;
        var r = p1 - p2;
        float a = d1.LengthSquared();
        float e = d2.LengthSquared();
        float f = System.Numerics.Vector3.Dot(d2, r);

        if (a < 1e-9f && e < 1e-9f) { s = t = 0f; return; }
        if (a < 1e-9f) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); return; }

        float c = System.Numerics.Vector3.Dot(d1, r);
        if (e < 1e-9f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); return; }

        float b = System.Numerics.Vector3.Dot(d1, d2);
        float denom = a * e - b * b;
        // Near-parallel segments give denom ≈ 0. s is then fixed at 0 and t is solved from it.
        s = denom > 1e-9f ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
        t = (b * s + f) / e;
        if (t < 0f)      { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
        else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
    }


    private void GroundOnly()
    {
        int mask = Mask;
        for (int i = 1; i < N - 1; i++)
        {
            if (i == StrapIndex) continue;
            // Each ray starts 20 cm above the node and reaches 1.2 cm below it, so a node up to
            // one Radius under the ground is still lifted.
            if (Physics.Raycast(P[i] + Vector3.up * 0.2f, Vector3.down, out RaycastHit h, 0.212f, mask, QueryTriggerInteraction.Ignore)
                && !own.Contains(h.collider.Pointer))
            {
                P[i].y = Mathf.Max(P[i].y, h.point.y + Radius);
                contact[i] = true;
                ContactNormal[i] = h.normal;
                contactSolid[i] = true;
            }
        }
    }

    // The second test for the resting check: foreign colliders around the
    // rope; a change in their count wakes it.
    private int NearbyCount()
    {
        // A sphere 0.6·Rest wide around the two ends and the middle node.
        int n = Physics.OverlapSphereNonAlloc((P[0] + P[N - 1] + P[N / 2]) / 3f, Rest * 0.6f, Overlaps, Mask, QueryTriggerInteraction.Ignore);
        int k = 0;
        for (int i = 0; i < n; i++)
            if (Overlaps[i] != null && !own.Contains(Overlaps[i].Pointer)) k++;
        return k;
    }

    /// <summary>Draw this frame. Simulation runs on the physics step; rendering interpolates.</summary>
    public void Render(float alpha, bool showMarkers)
    {
        if (!Active || !placed || Dormant) { if (visible) { view.Show(false); visible = false; } return; }
        if (!visible) { view.Show(true); visible = true; }

        view.Draw(alpha, showMarkers);
    }

    public void Destroy() => view.Destroy();

    /// <summary>How strongly this band reads as a flat strap, from the view.</summary>
    internal float FlatScore(out int samples)
    {
        return view.FlatScore(out samples);
    }
    // Debug reads only.
    internal GameObject? ViewRoot => view.Root;
    internal Vector3 HangFront => view.hangF;
    internal Vector3 HangBack => view.hangB;
}
