using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Num = System.Numerics;
using UnityEngine;
using UnityEngine.Rendering;

namespace OpenSling;

internal sealed class SlingView {
    readonly Sling s;
    internal GameObject Root;
    readonly Mesh strap, metal, pad;
    readonly MeshRenderer strapR, metalR, padR;
    GameObject markF, markB;

    public SlingView(Sling sling) {
        s = sling;
        Root = new GameObject("OpenSling");
        UnityEngine.Object.DontDestroyOnLoad(Root);
        strap = NewMesh("OpenSling_Strap");
        metal = NewMesh("OpenSling_Metal");
        strapR = Part("Strap", strap);
        metalR = Part("Hardware", metal);
        metalR.sharedMaterial = Materials.Metal;
        pad = NewMesh("OpenSling_Pad");
        padR = Part("Pad", pad);
        padR.gameObject.SetActive(false);
    }

    static Mesh NewMesh(string name) {
        var m = new Mesh();
        m.name = name;
        m.MarkDynamic();
        Materials.Keep(m);
        return m;
    }

    MeshRenderer Part(string name, Mesh mesh) {
        var o = new GameObject(name);
        o.transform.SetParent(Root.transform, false);
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = o.AddComponent<MeshRenderer>();
        r.shadowCastingMode = ShadowCastingMode.On;
        return r;
    }

    public void SetStyle(SlingStyle st) {
        if (st == style) return;
        style = st;
        strapR.sharedMaterials = new Il2CppReferenceArray<Material>(new[] {
            Materials.For(st), Materials.ThreadFor(st) });
        bool padded = st == SlingStyle.LeatherPadded;
        padR.gameObject.SetActive(padded);
        if (padded) padR.sharedMaterials = new Il2CppReferenceArray<Material>(
            new[] { Materials.Suede, Materials.Thread });
    }

    public void Show(bool on) { if (Root != null && Root.activeSelf != on) Root.SetActive(on); }

    public void Destroy() {
        if (Root != null) UnityEngine.Object.Destroy(Root);
        Root = null;
        if (strap != null) UnityEngine.Object.Destroy(strap);
        if (metal != null) UnityEngine.Object.Destroy(metal);
        if (pad != null) UnityEngine.Object.Destroy(pad);
    }

    // Something that changes how the sling is drawn again regardless of equality
    // checks - a newly installed material along the way.
    internal void Dirty() { drawnKey = -1; }

    // ------------------------------------------------------------------------ state
    // Everything that changes how the sling is drawn. Compared before rebuilding:
    // while the user is only looking around the mesh did not change, and re-uploading
    // it every frame for nothing left the GPU no time to draw anything else, which
    // showed up as a whole-game frame rate drop while the sling was on.
    SlingStyle style = (SlingStyle)(-99);
    readonly List<Vector3> verts = new List<Vector3>();
    readonly List<Vector3> norms = new List<Vector3>();
    readonly List<Vector2> uvs = new List<Vector2>();
    float[] along = new float[1];
    readonly List<int> tris = new List<int>();
    readonly List<Vector3> mv = new List<Vector3>();
    readonly List<Vector3> mn = new List<Vector3>();
    readonly List<int> mt = new List<int>();

    /// <summary>
    /// 15 spans between 16 simulated points, each split into Sub = 2 samples, plus the final point:
    /// 2 * 15 + 1 = 31 samples along the strip.
    /// </summary>
    readonly Vector3[] pts = new Vector3[Sub * (Sling.N - 1) + 1];
    readonly Vector3[] p = new Vector3[Sling.N];

    readonly Vector3[] drawnP = new Vector3[Sling.N];
    Vector3 drawnFwd, drawnOutF, drawnOutB;
    float drawnWidth = -1f;
    int drawnKey = -1;

    // The display-rate work: the main strip's frames, its drawn positions and the tube
    // around each bore hole were two heap allocations a piece every frame.
    Vector3[] mainPts = new Vector3[1];
    Vector3[] normals = new Vector3[1];
    Vector3[] dbl = new Vector3[1];

    // One allocation per mesh per Draw was ~30 KB a frame - about as much as the whole
    // simulation - and the garbage collector turned it into periodic stalls.
    readonly MeshBuf strapBuf = new MeshBuf(), metalBuf = new MeshBuf(), padBuf = new MeshBuf();

    Vector3[] sides = new Vector3[1];
    float[] flat = new float[Sling.N];
    float[] flatW = new float[1];
    readonly List<int> threadTris = new List<int>();
    float uvLength = 0.2f;
    readonly List<Num.Vector3> loopPath = new List<Num.Vector3>();

    Num.Vector3[] padCenters = new Num.Vector3[1], padSides = new Num.Vector3[1], padUps = new Num.Vector3[1];
    float[] padWidths = new float[1], padHeights = new float[1];
    readonly List<Vector3> pv = new List<Vector3>();
    readonly List<Vector3> pn = new List<Vector3>();
    readonly List<Vector2> puv = new List<Vector2>();
    readonly List<int> pt = new List<int>();
    readonly List<int> ps = new List<int>();

    // ------------------------------------------------------------------------ drawing
    internal static int Draws, Skips;

    // ----------------------------------------------------------------------- geometry
    const float Width = 0.032f, Thick = 0.0035f;
    const int Sub = 2;

    public void Draw(float alpha, bool markers) {
        if (Root == null) return;

        // Where the simulation was a step ago and where it is now are interpolated by
        // how far the render frame falls between simulation steps, so the strip is not
        // redrawn at whole-step positions. The ends are skipped: they have to be exactly
        // where they are attached.
        for (int i = 0; i < Sling.N; i++)
            p[i] = Vector3.LerpUnclamped(s.Last[i], s.P[i], alpha);
        // The end points overwrite the interpolated values, so they track the attachment exactly
        // even when alpha is between steps.
        p[0] = s.EndFront; p[Sling.N - 1] = s.EndBack;

        // Rebuilding every mesh is wasted while the player is only looking around:
        // nothing about the sling has changed. Draws and Skips above count the two paths.
        Vector3 fwdNow = s.T.TransformDirection(s.Fwd);
        Vector3 fNow = s.OutFrontWorld, bNow = s.OutBackWorld;
        int padLod = style == SlingStyle.LeatherPadded ? PadLod() : 0;
        // Packs the discrete draw inputs into one int: markers in bit 0, attach mode times 2,
        // front hook 8, back hook 16, pad level of detail times 32, style times 256. This stays
        // collision free only while attach is at most 3 and pad level of detail at most 7.
        int key = (int)style * 256 + padLod * 32 + (markers ? 1 : 0) + (int)s.Config.Attach * 2
                  + (s.HookF.On ? 8 : 0) + (s.HookB.On ? 16 : 0);
        // Exact float equality is intended here: any movement at all must rebuild, and a pose that
        // has not changed at all is bit-identical.
        bool same = key == drawnKey && s.Config.Width == drawnWidth
                    && Same(fwdNow, drawnFwd) && Same(fNow, drawnOutF) && Same(bNow, drawnOutB);
        for (int i = 0; same && i < Sling.N; i++) same = Same(p[i], drawnP[i]);
        if (same) { Skips++; return; }
        // The comparison state is recorded before building, so a rebuild that returns early still
        // counts as drawn until the inputs change.
        Array.Copy(p, drawnP, Sling.N);
        drawnFwd = fwdNow; drawnOutF = fNow; drawnOutB = bNow; drawnWidth = s.Config.Width;
        drawnKey = key;
        // Pad() reads this field, so it has to be set before the pad is built below.
        this.padLod = padLod;
        Draws++;
        // The loop, twist and flattening smoothing eases over time, so while it still moves the
        // next frame rebuilds as well, however still the pose.
        Vector3 loopF0 = loopF, loopB0 = loopB, swingF0 = swingF, swingB0 = swingB;
        float twist0 = lastTwist;

        int n = 0;
        for (int i = 0; i < Sling.N - 1; i++) {
            // Index clamping repeats the end point as its own neighbour at both ends, so the
            // spline still passes through p[0] and p[Sling.N - 1].
            var p0 = p[Mathf.Max(0, i - 1)]; var p1 = p[i]; var p2 = p[i + 1]; var p3 = p[Mathf.Min(Sling.N - 1, i + 2)];
            for (int k = 0; k < Sub; k++)
                pts[n++] = CatmullRom(p0, p1, p2, p3, (float)k / Sub);
        }
        // The loop only emits the start of each span, so the last sample is set here to close the
        // curve: n is 30 at this point.
        pts[n] = p[Sling.N - 1];

        float width = s.Config.Width;
        // The clamp bounds the smoothing below: a hitch after a long frame cannot jump all the way
        // in one step, and a zero delta still moves a little.
        float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);

        Vector3 fwd = s.T.TransformDirection(s.Fwd);
        Vector3 outF = s.OutFrontWorld, outB = s.OutBackWorld;
        // With one end worn, both ends use the same outward direction, so the loops and hardware
        // face the same way.
        if (s.Config.Attach == SlingAttach.FrontOnly) outB = outF;
        else if (s.Config.Attach == SlingAttach.BackOnly) outF = outB;

        // Each loop follows its own strap, and its own socket when both are worn.
        Vector3 acrossF = LoopAcross(outF, p[1] - p[0], Across(outF, fwd), ref loopF, dt);
        Vector3 acrossB = LoopAcross(outB, p[Sling.N - 2] - p[Sling.N - 1], Across(outB, fwd), ref loopB, dt);
        bool two = s.Config.Attach == SlingAttach.Both;
        hangF = two && s.Config.ShowFront ? LoopHang(outF, acrossF, p[2] - LoopTop(s.SocketFrontWorld, outF), ref swingF, dt) : outF;
        hangB = two && s.Config.ShowBack  ? LoopHang(outB, acrossB, p[Sling.N - 3] - LoopTop(s.SocketBackWorld,  outB), ref swingB, dt) : outB;
        if (two && s.Config.ShowFront) pts[0] = LoopTop(s.SocketFrontWorld, outF) + hangF * LoopLength;
        if (two && s.Config.ShowBack)  pts[n] = LoopTop(s.SocketBackWorld,  outB) + hangB * LoopLength;
        if (two) {
            // Each end follows its own gun ring: the tips did not move with the flick.
            if (s.Config.ShowFront || s.Config.ShowBack) {
            // The spline ends are moved onto the hanging loops and the first and last two samples
            // are rebuilt from the new ends. Otherwise the strap would bend sharply into the old
            // positions.
            p[0] = pts[0]; p[Sling.N - 1] = pts[n];
            for (int i = 0; i < 2; i++) {
                pts[i] = CatmullRom(p[0], p[0], p[1], p[2], (float)i / Sub);
                pts[n - 2 + i] = CatmullRom(p[Sling.N - 3], p[Sling.N - 2], p[Sling.N - 1], p[Sling.N - 1], (float)i / Sub);
            }
            pts[n] = p[Sling.N - 1];
            }
        }

        // Frames must run before the normals below, because it fills sides to match pts.
        Frames(pts, acrossF, acrossB, dt);
        if (Mathf.Abs(lastTwist - twist0) > 1e-3f || (loopF - loopF0).sqrMagnitude > 1e-10f || (loopB - loopB0).sqrMagnitude > 1e-10f
            || (swingF - swingF0).sqrMagnitude > 1e-10f || (swingB - swingB0).sqrMagnitude > 1e-10f) Dirty();

        verts.Clear(); norms.Clear(); tris.Clear(); uvs.Clear();
        // along holds the cumulative arc length at each sample, in metres. Strip, Wrap, Stitches
        // and Pad all index into it.
        if (along.Length != pts.Length) along = new float[pts.Length];
        along[0] = 0f;
        for (int i = 1; i < pts.Length; i++) along[i] = along[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
        uvLength = width * Materials.Aspect(style);

        bool fHook = s.HookF.On && s.HookF.Ok, bHook = s.HookB.On && s.HookB.Ok;
        bool stitchF = s.Config.ShowFront || fHook || (bHook && s.Config.Attach == SlingAttach.BackOnly);
        bool stitchB = s.Config.ShowBack || bHook || (fHook && s.Config.Attach == SlingAttach.FrontOnly);
        float foldRadius = 0.00395f;
        // The folded end covers at most 4.5 cm, or one fifth of the strap when it is shorter. For
        // example, a 0.15 m strap gives 0.03 m.
        float foldLength = Mathf.Min(0.045f, along[pts.Length - 1] * 0.20f);

        if (mainPts.Length != pts.Length) {
            mainPts = new Vector3[pts.Length];
            normals = new Vector3[pts.Length];
            dbl = new Vector3[pts.Length];
        }
        for (int i = 0; i < pts.Length; i++) {
            normals[i] = Vector3.Cross(Tangent(pts, i), sides[i]).normalized;
            float lift = 0f;
            // Each half of the strap lifts only if its own end is stitched. The lift eases from
            // foldRadius at the tip to 0.00175 at foldLength, and 0.00175 is the strip's half
            // thickness.
            if (along[i] < along[pts.Length - 1] * 0.5f ? stitchF : stitchB) {
                float dd = Mathf.Min(along[i], along[pts.Length - 1] - along[i]);
                if (dd < foldLength) lift = Mathf.Lerp(foldRadius, 0.00175f, dd / foldLength);
            }
            mainPts[i] = pts[i] + normals[i] * lift;
        }
        Strip(mainPts, sides, 0, pts.Length, width);

        if (stitchF) Wrap(pts, normals, 0, 1, foldLength, foldRadius, width);
        if (stitchB) Wrap(pts, normals, pts.Length - 1, -1, foldLength, foldRadius, width);

        bool tightener = style == SlingStyle.BlackTightener;
        // Sample indices where the doubled layer starts and ends. For the 31 samples, the tightener
        // style uses 6 to 13 and the others use 7 to 11.
        int d0 = Mathf.RoundToInt(pts.Length * (tightener ? 0.18f : 0.24f));
        int d1 = Mathf.RoundToInt(pts.Length * (tightener ? 0.42f : 0.36f));
        // The doubled layer and glides are skipped on very short straps, so that d0 and d1 do not
        // crowd the folded ends.
        bool plain = style != SlingStyle.LeatherPadded && along[pts.Length - 1] > 0.35f;
        if (plain) {
            // The inner layer stops where the glide does.
            for (int i = 0; i < pts.Length; i++) dbl[i] = mainPts[i] + normals[i] * 0.0056f;
            Strip(dbl, sides, d0, d1 - d0 + 1, width);
            Keeper(dbl, normals, d1 - 1, width);
            if (tightener) Keeper(dbl, normals, (d0 + d1) / 2, width);
        }

        if (style == SlingStyle.LeatherPadded) {
            var swPad = System.Diagnostics.Stopwatch.StartNew();
            Pad(mainPts, normals, width);
            PadUs = swPad.Elapsed.TotalMilliseconds * 1000.0;
        }

        mv.Clear(); mn.Clear(); mt.Clear();
        threadTris.Clear();

        Vector3 gunFwd = s.T.TransformDirection(s.Fwd);
        if (stitchF) {
            if (fHook)
                Hook(s.Front, s.HookF.Eye, outF, acrossF, gunFwd, width);
            else if (!bHook)
                Swivel(s.Config.Attach == SlingAttach.BackOnly ? s.SocketBackWorld : s.SocketFrontWorld,
                       outF, hangF, acrossF, gunFwd, width);
            Stitches(pts, normals, 0, 1, foldLength, foldRadius, width);
        }
        if (stitchB) {
            if (bHook)
                Hook(s.Back, s.HookB.Eye, outB, acrossB, -gunFwd, width);
            else if (!fHook && (s.Config.Attach == SlingAttach.Both || !stitchF))
                Swivel(s.Config.Attach == SlingAttach.FrontOnly ? s.SocketFrontWorld : s.SocketBackWorld,
                       outB, hangB, acrossB, -gunFwd, width);
            Stitches(pts, normals, pts.Length - 1, -1, foldLength, foldRadius, width);
        }
        if (plain) {
            TriGlide(pts, d0, width);
            if (tightener) TriGlide(pts, d1, width);
        }

        // threadTris carries the thread triangles as a second submesh, which gets the second strap
        // material set in SetStyle.
        strapBuf.Upload(strap, verts, norms, uvs, tris, threadTris);
        metalBuf.Upload(metal, mv, mn, null, mt, null);

        Markers(markers);

    }
    // -------------------------------------------------------------------- geometry

    static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    void Keeper(Vector3[] c, Vector3[] normals, int idx, float width) {
        // The clamp keeps idx - 1 and idx + 1 inside the array for the tangent and neighbour
        // reads.
        idx = Mathf.Clamp(idx, 1, c.Length - 2);
        Vector3 along0 = Tangent(c, idx), side = sides[idx], nrm = normals[idx];
        Vector3 center = c[idx] - nrm * 0.0028f;
        float half = width * 0.5f + 0.0016f, hh = 0.00665f;
        var rail = new Vector3[10];
        var rt = new Vector3[10];
        for (int i = 0; i < 10; i++) {
            // i % 9 makes the tenth point repeat the first, which closes the rail into a loop for
            // Strip.
            float a = i % 9 / 9f * Mathf.PI * 2f;
            float cx = Mathf.Cos(a), cy = Mathf.Sin(a);
            // The power of 0.35 pushes the circle toward a rounded rectangle, a superellipse.
            float sx = Mathf.Sign(cx) * Mathf.Pow(Mathf.Abs(cx), 0.35f);
            float sy = Mathf.Sign(cy) * Mathf.Pow(Mathf.Abs(cy), 0.35f);
            rail[i] = center + side * (sx * half) + nrm * (sy * hh);
            rt[i] = along0;
        }
        Strip(rail, rt, 0, rail.Length, 0.013f);
    }

    static Il2CppSystem.Collections.Generic.List<Vector3> ToIl(List<Vector3> l) {
        var r = new Il2CppSystem.Collections.Generic.List<Vector3>(l.Count);
        foreach (var v in l) r.Add(v);
        return r;
    }
    static Il2CppSystem.Collections.Generic.List<int> ToIl(List<int> l) {
        var r = new Il2CppSystem.Collections.Generic.List<int>(l.Count);
        foreach (var v in l) r.Add(v);
        return r;
    }

    internal float PadLengthNow; internal int PadVerts;
    static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t) {
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                    + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
    }

    // A direction across the barrel, perpendicular to both it and the outward one.
    static Vector3 Across(Vector3 outward, Vector3 barrel) {
        Vector3 a = Vector3.Cross(outward, barrel);
        // Falls back to world up when outward runs along the barrel, where the cross product
        // vanishes.
        if (a.sqrMagnitude < 1e-6f) a = Vector3.Cross(outward, Vector3.up);
        return a.normalized;
    }

    // Where the loop sits: a little above the ring, so the wire and its grip show
    // once the sling straightens out. The hitch points along it.
    static Vector3 LoopTop(Vector3 socket, Vector3 outward) => socket + outward * 0.013f;

    // Move what the hitch points at toward the pull of the strap leading into it, and keep
    // every frame's answer from vanishing at the annoying moment. SignedAngle measures
    // between UNIT vectors; fed the raw pull its reference flipped sign from one frame to
    // the next whenever the pull ran through the gun - and the strap runs through the gun,
    // along the barrel - so the loop stood up while the sling was straight and lay down when
    // it bent. Projecting the pull into the gun's own plane settles that, and near a straight
    // strap that projection shrinks toward a different unit vector every frame, so the
    // direction is slerped toward instead.
    static Vector3 LoopHang(Vector3 outward, Vector3 across, Vector3 pull, ref Vector3 smoothed, float dt) {
        Vector3 want = outward;
        var pl = Vector3.ProjectOnPlane(pull, across);
        if (pl.sqrMagnitude > 1e-6f) {
            // The 75 degree clamp keeps the loop from folding flat against the gun.
            float ang = Mathf.Clamp(Vector3.SignedAngle(outward, pl.normalized, across), -75f, 75f);
            want = Quaternion.AngleAxis(ang, across) * outward;
        }
        // A smoothed value near zero means it has never been set, so the first call starts at the
        // target and does not swing in from zero.
        if (smoothed.sqrMagnitude < 0.5f) smoothed = want;
        // 1 - exp(-14 dt) is a frame-rate independent blend. At 90 Hz it is about 0.14 of the
        // remaining gap per frame.
        smoothed = Vector3.ProjectOnPlane(Vector3.Slerp(smoothed, want, 1f - Mathf.Exp(-14f * dt)), across);
        smoothed = smoothed.sqrMagnitude > 1e-6f ? smoothed.normalized : want;
        // If the result turns too far from outward, it resets to the target so the loop does not
        // point back into the gun.
        if (Vector3.Dot(smoothed, outward) < 0.2f) smoothed = want;
        return smoothed;
    }

    // Which way the loop faces across the barrel: a little round the gun from wherever
    // it last was, so it winds with the strap rather than jumping.
    static Vector3 LoopAcross(Vector3 outward, Vector3 strap, Vector3 fallback, ref Vector3 smoothed, float dt) {
        var nrm = Vector3.ProjectOnPlane(strap, outward);
        Vector3 wanted = nrm.sqrMagnitude > 1e-6f ? Vector3.Cross(outward, nrm.normalized) : fallback;
        if (wanted.sqrMagnitude < 1e-6f) wanted = fallback;
        wanted.Normalize();
        if (smoothed.sqrMagnitude < 0.5f) smoothed = wanted;
        // A Slerp between the two runs the long way round when they sit on opposite
        // sides of the arc, flipping the direction through 180 degrees for a frame or
        // two; turning the wanted vector onto the existing one's side avoids that.
        if (Vector3.Dot(wanted, smoothed) < 0f) wanted = -wanted;
        smoothed = Vector3.ProjectOnPlane(Vector3.Slerp(smoothed, wanted, 1f - Mathf.Exp(-14f * dt)), outward).normalized;
        if (smoothed.sqrMagnitude < 0.5f) smoothed = wanted;
        return smoothed;
    }

    // Which way the sling faces now, and how it is twisted about the barrel.
    Vector3 loopF, loopB, swingF, swingB;
    internal Vector3 hangF, hangB; // where the loops hang from now
    const float CupH = 0.0110f, LoopLength = 0.017f;
    float lastTwist;
    const float Wire = 0.0019f;
    const float PadLength = 0.42f, PadHalfThick = 0.0045f, StitchInset = 0.0055f;
    int padLod;
    internal static bool? ForceFarPad;
    internal Vector3 PadMid, PadFace;

    void Frames(Vector3[] c, Vector3 front, Vector3 back, float dt) {
        int n = c.Length;
        if (sides.Length != n) sides = new Vector3[n];
        if (flatW.Length != n) flatW = new float[n];

        // 1. Parallel transport along the curve, seeded with the gun's own across-axis
        //    so the transition into the wrap is continuous.
        Vector3 seed = front;
        for (int i = 0; i < n; i++) {
            Vector3 t = Tangent(c, i);
            seed = Vector3.ProjectOnPlane(seed, t);
            // When the seed becomes parallel to the tangent it is reseeded from world up, so it
            // never normalizes a zero vector.
            if (seed.sqrMagnitude < 1e-6f) seed = Vector3.Cross(t, Vector3.up);
            sides[i] = seed.normalized;
        }

        // 2. Spread the accumulated twist over the free length, choosing the branch
        //    (twist +k*360) that turns the end most nearly to the back eye.
        Vector3 tail = Tangent(c, n - 1);
        var wantTail = Vector3.ProjectOnPlane(back, tail);
        if (wantTail.sqrMagnitude > 1e-6f) {
            float raw = Vector3.SignedAngle(sides[n - 1], wantTail.normalized, tail);
            float best = raw;
            // The candidate branches include plus and minus 180 degrees because a flat strap looks
            // the same flipped over. The pick is whichever sits nearest the last twist, within 300
            // degrees.
            float[] cand = { raw - 360f, raw - 180f, raw + 180f, raw + 360f };
            foreach (float cd in cand)
                if (Mathf.Abs(cd - lastTwist) < Mathf.Abs(best - lastTwist) && Mathf.Abs(cd) <= 300f)
                    best = cd;
            // Low-pass the turn so the strap slides around rather than jumping.
            float tgt = Mathf.Lerp(lastTwist, best, 1f - Mathf.Exp(-12f * dt));
            // Limits the change in twist to 540 degrees per second on top of the low-pass.
            lastTwist = Mathf.MoveTowards(lastTwist, tgt, 540f * dt);
            for (int i = 0; i < n; i++)
                sides[i] = Quaternion.AngleAxis(lastTwist * i / (n - 1), Tangent(c, i)) * sides[i];
        }

        // 3. Where the strap is held down, the plane follows the surface under it,
        //    eased in and out so there is no pop when it lands or lifts.
        for (int i = 0; i < Sling.N; i++) {
            // The end points are never flattened, because they follow their attachments.
            float target = (i > 0 && i < Sling.N - 1 && s.Touching(i)) ? 1f : 0f;
            flat[i] = Mathf.MoveTowards(flat[i], target, dt * 5f);
            if (flat[i] != target) Dirty();
        }
        for (int i = 1; i < n - 1; i++) {
            // Converts a sample index back to simulation points. With Sub = 2, sample 5 lies
            // halfway between points 2 and 3.
            float tt = i / (float)Sub;
            int a = Mathf.Clamp(Mathf.FloorToInt(tt), 0, Sling.N - 1);
            int b = Mathf.Min(a + 1, Sling.N - 1);
            float f = Mathf.Lerp(flat[a], flat[b], tt - a);
            if (f <= 0.01f) continue;
            Vector3 want = Vector3.Lerp(s.ContactNormal[a], s.ContactNormal[b], tt - a);
            Vector3 tan = Tangent(c, i);
            Vector3 proj = Vector3.Cross(want, tan); // perpendicular to along and normal
            if (proj.sqrMagnitude < 1e-6f) continue;
            proj.Normalize();
            // The sign is flipped to match the current side, so the blend never turns through a
            // half turn.
            if (Vector3.Dot(proj, sides[i]) < 0f) proj = -proj;
            sides[i] = Vector3.Slerp(sides[i], proj, f * 0.9f).normalized;
        }
    }

    // The place where each end curls back onto the body of the strap.
    void Wrap(Vector3[] c, Vector3[] normals, int end, int dir, float foldLength, float foldRadius, float width) {
        int n = c.Length;
        Vector3 gunSide = (c[end + dir] - c[end]).normalized, nrm = normals[end], planeSide = sides[end];
        var loop = new List<Vector3>();
        var across = new List<Vector3>();
        for (int k = 0; k <= 7; k++) {
            float a = Mathf.PI * k / 7f;
            // A half circle of radius foldRadius from the tip around to the underside, which makes
            // the fold.
            loop.Add(c[end] + (nrm * Mathf.Cos(a) - gunSide * Mathf.Sin(a)) * foldRadius);
            across.Add(planeSide);
        }
        for (int i = end + dir; i >= 0 && i < n; i += dir) {
            float d = Mathf.Abs(along[i] - along[end]);
            if (d > foldLength) break;
            float lift = Mathf.Lerp(foldRadius, 0.00175f, d / foldLength);
            // After the half circle, the folded end runs back under the strap, pulled from
            // foldRadius toward the strip thickness. It starts one sample in: the tip's own point is
            // where the half circle ended.
            loop.Add(c[i] - normals[i] * lift);
            across.Add(sides[i]);
        }
        Strip(loop.ToArray(), across.ToArray(), 0, loop.Count, width);
    }

    // Thread across the width at both ends of the fold, along its edges and crossing
    // between them.
    void Stitches(Vector3[] c, Vector3[] normals, int end, int dir, float foldLength, float foldRadius, float width) {
        int n = c.Length;
        int i0 = end, i1 = end; float d;
        for (int i = end; i >= 0 && i < n; i += dir) {
            d = Mathf.Abs(along[i] - along[end]);
            // i0 is the last sample within 30% of the fold and i1 the first beyond 90%, so the
            // stitch box covers the middle of the fold.
            if (d <= foldLength * 0.3f) i0 = i;
            i1 = i;
            if (d >= foldLength * 0.9f) break;
        }
        if (i0 == i1) return;
        float u = width * 0.38f;
        const float lift = 0.00205f;
        Num.Vector3 P(int i, float x) => V(c[i]) + V(sides[i]) * x + V(normals[i]) * lift;

        var nrm = V(normals[(i0 + i1) / 2]);
        var a0 = P(i0, -u); var a1 = P(i0, u);
        var b0 = P(i1, u); var b1 = P(i1, -u);
        // The outline, then two crossing runs.
        ThreadLine(a0, a1, nrm);
        ThreadLine(a1, b0, nrm);
        ThreadLine(b0, b1, nrm);
        ThreadLine(b1, a0, nrm);
        ThreadLine(a0, b0, nrm); // the cross
        ThreadLine(a1, b1, nrm);
    }

    void ThreadLine(Num.Vector3 from, Num.Vector3 to, Num.Vector3 nrm) {
        var d = to - from;
        float len = d.Length();
        if (len < 1e-4f) return;
        var dn = d / len;
        var side = Num.Vector3.Normalize(Num.Vector3.Cross(nrm, dn)) * 0.00055f;
        // One dash per 3.2 mm. Each dash fills 78% of its step, which leaves gaps between dashes.
        int segs = Math.Max(1, (int)(len / 0.0032f));
        for (int k = 0; k < segs; k++) {
            var a = from + d * ((float)k / segs);
            var b = from + d * ((k + 0.78f) / segs);
            int i = verts.Count;
            Add(a - side, nrm, 0f, 0f); Add(a + side, nrm, 0f, 1f);
            Add(b + side, nrm, 1f, 1f); Add(b - side, nrm, 1f, 0f);
            Tri(verts, norms, threadTris, i, i + 1, i + 2);
            Tri(verts, norms, threadTris, i, i + 2, i + 3);
        }
    }

    // A rounded metal loop lying on the strap with a bar beneath it.
    void TriGlide(Vector3[] c, int idx, float width) {
        idx = Mathf.Clamp(idx, 1, c.Length - 2);
        var fwd = V((c[idx + 1] - c[idx - 1]).normalized);
        var side = V(sides[idx]);
        var up = Num.Vector3.Normalize(Num.Vector3.Cross(fwd, side));
        var ctr = V(c[idx]) + up * 0.00385f;
        float w = width + 0.008f, len = 0.022f, r = 0.0018f;
        const float rc = 0.003f;
        void Arc(Num.Vector3 o, Num.Vector3 u, Num.Vector3 v) {
            for (int k = 0; k <= 3; k++) {
                float a = MathF.PI * 0.5f * k / 3f;
                loopPath.Add(o + u * (MathF.Cos(a) * rc) + v * (MathF.Sin(a) * rc));
            }
        }
        loopPath.Clear();
        Arc(ctr + side * (w * 0.5f - rc) + fwd * (len * 0.5f - rc), side, fwd);
        Arc(ctr - side * (w * 0.5f - rc) + fwd * (len * 0.5f - rc), fwd, -side);
        Arc(ctr - side * (w * 0.5f - rc) - fwd * (len * 0.5f - rc), -side, -fwd);
        Arc(ctr + side * (w * 0.5f - rc) - fwd * (len * 0.5f - rc), -fwd, side);
        Tube(loopPath, up, r, 6);
        // The bar sits under the loop, lowered 2.1 mm, and its ends are pulled in 1 mm from the
        // loop's sides.
        Cylinder(ctr - side * (w * 0.5f - 0.001f) - up * 0.0021f, ctr + side * (w * 0.5f - 0.001f) - up * 0.0021f, r * 1.1f, 8);
    }

    // A wire loop on the pivot, a rounded frame at the eye and the hook's arm
    // curling back round from the frame to the pivot.
    void Hook(Vector3 pivotU, Vector3 eyeU, Vector3 outwardU, Vector3 acrossU, Vector3 alongGunU, float width) {
        var pivot = V(pivotU); var eye = V(eyeU); var outward = V(outwardU); var gun = V(alongGunU);
        var axis = eye - pivot;
        float len = axis.Length();
        if (len < 1e-4f) return;
        axis /= len;
        // Removes the axis component from across, so across is perpendicular to axis.
        var across = V(acrossU) - axis * Num.Vector3.Dot(V(acrossU), axis);
        across = across.LengthSquared() > 1e-8f ? Num.Vector3.Normalize(across) : Num.Vector3.Normalize(Num.Vector3.Cross(axis, Num.Vector3.UnitY));
        var face = Num.Vector3.Normalize(Num.Vector3.Cross(across, axis));
        var run = gun - outward * Num.Vector3.Dot(gun, outward);
        run = run.LengthSquared() > 1e-8f ? Num.Vector3.Normalize(run) : Num.Vector3.Normalize(Num.Vector3.Cross(outward, Num.Vector3.UnitY));

        loopPath.Clear();
        for (int z = 0; z < 12; z++) {
            float a = MathF.PI * 2f * z / 12f;
            // An upright ring standing on the pivot: 0.0039 * (1 + sin) raises it 0 to 7.8 mm
            // outward, and it spans plus or minus 6.5 mm along the gun.
            loopPath.Add(pivot + outward * (0.0005f + 0.0039f * (1f + MathF.Sin(a))) + run * (MathF.Cos(a) * 0.0065f));
        }
        Tube(loopPath, Num.Vector3.Normalize(Num.Vector3.Cross(outward, run)), Wire, 6);

        float w = width + 0.007f, depth = 0.012f;
        const float rc = 0.003f;
        void Arc(Num.Vector3 o, Num.Vector3 u, Num.Vector3 v) {
            for (int k = 0; k <= 3; k++) {
                float a = MathF.PI * 0.5f * k / 3f;
                loopPath.Add(o + u * (MathF.Cos(a) * rc) + v * (MathF.Sin(a) * rc));
            }
        }
        var rear = eye - axis * depth;
        loopPath.Clear();
        Arc(rear + across * (w * 0.5f - rc) + axis * rc, -axis, across);
        Arc(eye + across * (w * 0.5f - rc) - axis * rc, across, axis);
        Arc(eye - across * (w * 0.5f - rc) - axis * rc, axis, -across);
        Arc(rear - across * (w * 0.5f - rc) + axis * rc, -across, -axis);
        Tube(loopPath, face, 0.0029f, 7);

        float ins = StitchInset;
        var s0 = rear - across * (w * 0.5f - 0.003f);
        var s1 = pivot + axis * 0.018f - across * 0.0042f;
        var s2 = pivot + axis * 0.006f - across * ins;
        Cylinder(s0, s1, 0.0037f, 8);
        Cylinder(s1, s2, 0.0034f, 8);
        var prev = s2;
        for (int k = 1; k <= 6; k++) {
            float a = MathF.PI * k / 6f;
            var q = pivot + axis * 0.006f + (-across * MathF.Cos(a) - axis * MathF.Sin(a)) * ins;
            Cylinder(prev, q, 0.0031f, 8);
            prev = q;
        }
        var tip = prev + axis * Thick;
        Cylinder(prev, tip, 0.0029f, 8);
        var g0 = rear + across * (w * 0.5f - 0.003f);
        var g1 = tip + axis * 0.0025f + across * 0.0006f;
        Cylinder(g0, g1, 0.0021f, 8);
        Cylinder(g0 - across * Thick, g0 + across * 0.001f, 0.0018f, 8);
    }

    static Vector3 Tangent(Vector3[] c, int i) {
        // The last sample has no next neighbour, so it uses the backward difference.
        Vector3 d = i < c.Length - 1 ? c[i + 1] - c[i] : c[i] - c[i - 1];
        return d.sqrMagnitude < 1e-10f ? Vector3.forward : d.normalized;
    }

    // A flat strip with thickness: top, bottom and both edges, eight vertices a frame.
    void Strip(Vector3[] c, Vector3[] side, int start, int count, float width) {
        if (count < 2) return;
        int baseV = verts.Count;
        float u = 0f, perM = 1f / Mathf.Max(0.001f, uvLength);
        // Strips that start partway along continue the UV from their arc length, so the texture
        // lines up with the main strap.
        float u0 = start == 0 ? 0f : along[Mathf.Min(start, along.Length - 1)] * perM;
        var lastSide = Num.Vector3.Zero;
        for (int k = 0; k < count; k++) {
            int i = start + k;
            var at = V(c[i]);
            if (k > 0) u += Num.Vector3.Distance(V(c[i - 1]), at) * perM;
            var tan = TangentN(c, i);
            var sd = V(side[i]);
            var across = sd - tan * Num.Vector3.Dot(sd, tan);
            if (across.LengthSquared() < 1e-6f) across = sd;
            across = Num.Vector3.Normalize(across);
            // The side is kept on the same side as the previous frame, so the strip cannot flip
            // and twist into a bow tie.
            if (k > 0 && Num.Vector3.Dot(across, lastSide) < 0f) across = -across;
            lastSide = across;
            var nrm = Num.Vector3.Normalize(Num.Vector3.Cross(tan, across));
            var hw = across * (width * 0.5f);
            var ht = nrm * 0.00175f;
            float uu = u0 + u;
            Add(at + hw + ht, nrm, uu, 1f);
            Add(at - hw + ht, nrm, uu, 0f);
            Add(at + hw - ht, -nrm, uu, 1f);
            Add(at - hw - ht, -nrm, uu, 0f);
            // The edge vertices are separate from the top and bottom ones so they can have their
            // own sideways normals, which gives hard edges. Their V is slightly inside 0 and 1 for
            // the same reason.
            Add(at + hw + ht, across, uu, 0.99f);
            Add(at + hw - ht, across, uu, 0.97f);
            Add(at - hw + ht, -across, uu, 0.01f);
            Add(at - hw - ht, -across, uu, 0.03f);
        }
        for (int k = 0; k < count - 1; k++) {
            // Uses the 8-vertex layout above: 0-1 top, 2-3 bottom, 4-5 one edge, 6-7 the other.
            int a = baseV + k * 8, b = a + 8;
            Quad(a, a + 1, b + 1, b);
            Quad(a + 3, a + 2, b + 2, b + 3);
            Quad(a + 5, a + 4, b + 4, b + 5);
            Quad(a + 6, a + 7, b + 7, b + 6);
        }
    }

    static Num.Vector3 TangentN(Vector3[] c, int i) {
        var d = i < c.Length - 1 ? V(c[i + 1]) - V(c[i]) : V(c[i]) - V(c[i - 1]);
        float len = d.Length();
        return len < 1e-5f ? Num.Vector3.UnitZ : d / len;
    }

    void Add(Num.Vector3 v, Num.Vector3 n, float u, float vv) {
        Put(verts, v);
        Put(norms, n);
        uvs.Add(new Vector2(u, vv));
    }

    void Quad(int a, int b, int c, int d) {
        Tri(verts, norms, tris, a, b, c);
        Tri(verts, norms, tris, a, c, d);
    }

    // Each triangle is wound so its face points the way its vertex normals do.
    static void Tri(List<Vector3> v, List<Vector3> n, List<int> t, int a, int b, int c) {
        Vector3 pa = v[a], pb = v[b], pc = v[c];
        Vector3 na = n[a], nb = n[b], nc = n[c];
        float e1x = pb.x - pa.x, e1y = pb.y - pa.y, e1z = pb.z - pa.z;
        float e2x = pc.x - pa.x, e2y = pc.y - pa.y, e2z = pc.z - pa.z;
        float cx = e1y * e2z - e1z * e2y;
        float cy = e1z * e2x - e1x * e2z;
        float cz = e1x * e2y - e1y * e2x;
        // The sum of the vertex normals is compared with the face normal. If they point apart, the
        // winding is swapped.
        if (cx * (na.x + nb.x + nc.x) + cy * (na.y + nb.y + nc.y) + cz * (na.z + nb.z + nc.z) >= 0f) {
            t.Add(a); t.Add(b); t.Add(c);
            return;
        }
        t.Add(a); t.Add(c); t.Add(b);
    }

    void Box(Vector3 center, Quaternion rot, Vector3 size) {
        var q = new Num.Quaternion(rot.x, rot.y, rot.z, rot.w);
        var ctr = V(center);
        void Face(Num.Vector3 n, Num.Vector3 u, Num.Vector3 v) {
            int i0 = mv.Count;
            var f = ctr + n;
            Put(mv, f - u - v); Put(mv, f + u - v); Put(mv, f + u + v); Put(mv, f - u + v);
            var fn = Num.Vector3.Normalize(n);
            for (int k = 0; k < 4; k++) Put(mn, fn);
            MQuad(i0, i0 + 1, i0 + 2, i0 + 3);
        }
        var x = Num.Vector3.Transform(new Num.Vector3(size.x * 0.5f, 0f, 0f), q);
        var y = Num.Vector3.Transform(new Num.Vector3(0f, size.y * 0.5f, 0f), q);
        var z = Num.Vector3.Transform(new Num.Vector3(0f, 0f, size.z * 0.5f), q);
        Face(x, y, z); Face(-x, y, z);
        Face(y, x, z); Face(-y, x, z);
        Face(z, x, y); Face(-z, x, y);
    }

    // The cup in the gun's socket, its release button, the post and the wire loop
    // hanging from it.
    void Swivel(Vector3 socketU, Vector3 downU, Vector3 hangU, Vector3 acrossU, Vector3 buttonSideU, float width) {
        var socket = V(socketU); var down = V(downU); var across = V(acrossU); var hang = V(hangU); var btn = V(buttonSideU);
        Cylinder(socket - down * 0.002f, socket + down * CupH, 0.0085f, 14);
        var side = btn - down * Num.Vector3.Dot(btn, down);
        side = side.LengthSquared() > 1e-8f ? Num.Vector3.Normalize(side) : Num.Vector3.UnitX;
        Cylinder(socket + down * 0.00605f + side * 0.0075f, socket + down * 0.00605f + side * 0.0113f, 0.0027f, 10);
        Cylinder(socket + down * CupH, socket + down * 0.0135f, 0.0028f, 8);
        float w = width + 0.007f, len = LoopLength;
        float rc = Mathf.Min(0.006f, len * 0.45f);
        void Arc(Num.Vector3 o, Num.Vector3 u, Num.Vector3 v, int steps) {
            for (int k = 0; k <= steps; k++) {
                float a = MathF.PI * 0.5f * k / steps;
                loopPath.Add(o + u * (MathF.Cos(a) * rc) + v * (MathF.Sin(a) * rc));
            }
        }
        var top = socket + down * 0.013f;
        loopPath.Clear();
        Arc(top + across * (w * 0.5f - rc) + hang * rc, -hang, across, 4);
        Arc(top + across * (w * 0.5f - rc) + hang * (len - rc), across, hang, 4);
        Arc(top - across * (w * 0.5f - rc) + hang * (len - rc), hang, -across, 4);
        Arc(top - across * (w * 0.5f - rc) + hang * rc, -across, -hang, 4);
        Tube(loopPath, Num.Vector3.Normalize(Num.Vector3.Cross(across, hang)), Wire, 6);
    }

    // A closed tube of radius r along a path lying in a plane.
    void Tube(List<Num.Vector3> path, Num.Vector3 planeNormal, float r, int sides) {
        int n = path.Count, baseV = mv.Count;
        for (int i = 0; i < n; i++) {
            var tan = Num.Vector3.Normalize(path[(i + 1) % n] - path[(i - 1 + n) % n]);
            var outw = Num.Vector3.Normalize(Num.Vector3.Cross(tan, planeNormal));
            for (int k = 0; k < sides; k++) {
                float a = MathF.PI * 2f * k / sides;
                var dir = planeNormal * MathF.Cos(a) + outw * MathF.Sin(a);
                Put(mv, path[i] + dir * r);
                Put(mn, dir);
            }
        }
        for (int i = 0; i < n; i++) {
            int i1 = (i + 1) % n;
            for (int k = 0; k < sides; k++) {
                int k1 = (k + 1) % sides;
                MQuad(baseV + i * sides + k, baseV + i * sides + k1, baseV + i1 * sides + k1, baseV + i1 * sides + k);
            }
        }
    }

    void Cylinder(Num.Vector3 from, Num.Vector3 to, float r, int sides) {
        var d = to - from;
        if (d.LengthSquared() < 1e-10f) return;
        var ax = Num.Vector3.Normalize(d);
        var u = Num.Vector3.Normalize(Num.Vector3.Cross(ax, MathF.Abs(ax.Y) < 0.9f ? Num.Vector3.UnitY : Num.Vector3.UnitX));
        var v = Num.Vector3.Cross(ax, u);
        void Cap(Num.Vector3 at, Num.Vector3 n) {
            int ctr = mv.Count;
            Put(mv, at);
            Put(mn, n);
            for (int k = 0; k < sides; k++) {
                float a = MathF.PI * 2f * k / sides;
                Put(mv, at + (u * MathF.Cos(a) + v * MathF.Sin(a)) * r);
                Put(mn, n);
            }
            for (int k = 0; k < sides; k++)
                Tri(mv, mn, mt, ctr, ctr + 1 + k, ctr + 1 + (k + 1) % sides);
        }
        int baseV = mv.Count;
        for (int k = 0; k < sides; k++) {
            float a = MathF.PI * 2f * k / sides;
            var dir = u * MathF.Cos(a) + v * MathF.Sin(a);
            Put(mv, from + dir * r);
            Put(mn, dir);
            Put(mv, to + dir * r);
            Put(mn, dir);
        }
        for (int k = 0; k < sides; k++) {
            int k1 = (k + 1) % sides;
            MQuad(baseV + k * 2, baseV + k1 * 2, baseV + k1 * 2 + 1, baseV + k * 2 + 1);
        }
        Cap(from, -ax);
        Cap(to, ax);
    }

    void MQuad(int a, int b, int c, int d) {
        Tri(mv, mn, mt, a, b, c);
        Tri(mv, mn, mt, a, c, d);
    }

    void Buckle(Vector3[] c, int idx, float length, float width) {
        idx = Mathf.Clamp(idx, 1, c.Length - 2);
        Vector3 fwd = (c[idx + 1] - c[idx - 1]).normalized, side = sides[idx];
        Vector3 up = Vector3.Cross(fwd, side).normalized;
        Box(c[idx] + up * 0.0028f, Quaternion.LookRotation(fwd, up), new Vector3(width + 0.006f, 0.0112f, length * 0.35f));
    }

    internal float FlatScore(out int samples) {
        samples = 0;
        float cos = 0f;
        int len = pts.Length;
        if (sides.Length != len) { return 0f; }
        for (int i = 2; i < len - 2; i++) {
            int j = i / Sub;
            if (!s.Touching(j)) continue;
            var n = Vector3.Cross(Tangent(pts, i), sides[i]).normalized;
            cos += Mathf.Abs(Vector3.Dot(n, s.ContactNormal[j]));
            samples++;
        }
        return samples > 0 ? cos / samples : 0f;
    }

    int PadLod() {
        // ForceFarPad, when set, forces the level of detail instead of using distance.
        if (ForceFarPad != null) return ForceFarPad.Value ? 1 : 0;
        if (!SlingManager.HasHead) return 0;
        // Beyond 3 m from the head the far level of detail is used.
        var v = s.Front - SlingManager.HeadPos;
        // Compares squared distance with 9, which is 3 m squared, so no square root is needed.
        return v.x * v.x + v.y * v.y + v.z * v.z > 9f ? 1 : 0;
    }

    // The pad: a flattened tube around the middle of the strap, tapering to both ends,
    // with stitch lines along both edges of both faces on the near level of detail.
    void Pad(Vector3[] c, Vector3[] normals, float width) {
        pv.Clear(); pn.Clear(); puv.Clear(); pt.Clear(); ps.Clear();
        int n = c.Length;
        float total = along[n - 1];
        // The pad is at most 0.42 m and never more than half the strap. Below 5 cm it is not drawn
        // at all.
        float len = Mathf.Min(PadLength, total * 0.5f);
        PadLengthNow = len;
        if (len < 0.05f) { pad.Clear(); return; }
        float start = (total - len) * 0.5f;
        bool far = padLod > 0;
        int ringVerts = far ? 8 : 16;
        // There are at least 8 or 12 rings, plus one ring per 3 cm far or 9 mm near. For example,
        // 0.42 m near gives 47 rings.
        int rings = Math.Max(far ? 8 : 12, (int)(len / (far ? 0.03f : 0.009f)) + 1);
        float halfW = width * 1.05f;
        float offset = width * 0.3f;
        if (padCenters.Length != rings) {
            padCenters = new Num.Vector3[rings];
            padSides = new Num.Vector3[rings];
            padUps = new Num.Vector3[rings];
            padWidths = new float[rings];
            padHeights = new float[rings];
        }
        var C = padCenters; var S = padSides; var U = padUps;
        void Cap(int ring, int dir) {
            int ctr = pv.Count;
            var capN = Num.Vector3.Normalize(Num.Vector3.Cross(S[ring], U[ring])) * dir;
            Put(pv, C[ring]);
            Put(pn, capN);
            puv.Add(default);
            for (int k = 0; k < ringVerts; k++)
                Tri(pv, pn, pt, ctr, ring * ringVerts + k, ring * ringVerts + (k + 1) % ringVerts);
        }
        float[] W = padWidths, H = padHeights;
        int seg = 0;
        for (int r = 0; r < rings; r++) {
            float f = (float)r / (rings - 1);
            float at = start + f * len;
            while (seg < n - 2 && along[seg + 1] < at) seg++;
            float segLen = Math.Max(1e-5f, along[seg + 1] - along[seg]);
            float t = Math.Clamp((at - along[seg]) / segLen, 0f, 1f);
            var a = V(c[seg]); var b = V(c[seg + 1]);
            var sd = Num.Vector3.Normalize(Num.Vector3.Lerp(V(sides[seg]), V(sides[seg + 1]), t));
            var up = Num.Vector3.Normalize(Num.Vector3.Lerp(V(normals[seg]), V(normals[seg + 1]), t));
            float bulge = MathF.Sin(MathF.PI * f);
            // sin(pi f) is 0 at both ends. The 0.42 power keeps the pad full for most of its
            // length, and the 1.5 mm minimum keeps the end rings from collapsing.
            W[r] = Math.Max(0.0015f, halfW * MathF.Pow(bulge, 0.42f));
            H[r] = PadHalfThick * Math.Min(1f, W[r] / halfW * 1.7f);
            C[r] = Num.Vector3.Lerp(a, b, t) + sd * (offset * bulge);
            S[r] = sd;
            U[r] = up;
        }
        var mid = C[rings / 2];
        var midUp = U[rings / 2];
        PadMid = new Vector3(mid.X, mid.Y, mid.Z);
        PadFace = new Vector3(midUp.X, midUp.Y, midUp.Z);
        for (int r = 0; r < rings; r++) {
            float w = W[r], h = H[r];
            float u = (start + (float)r / (rings - 1) * len) / 0.06f;
            for (int k = 0; k < ringVerts; k++) {
                float a = MathF.PI * 2f * k / ringVerts;
                float cs = MathF.Cos(a), sn = MathF.Sin(a);
                var pos = C[r] + S[r] * (w * cs) + U[r] * (h * sn);
                // The normal of an ellipse with radii w and h is the gradient, so it is scaled by
                // 1/w and 1/h.
                var nrm = Num.Vector3.Normalize(S[r] * (cs / w) + U[r] * (sn / h));
                Put(pv, pos);
                Put(pn, nrm);
                puv.Add(new Vector2(u, (cs * w / halfW + 1f) * 0.5f));
            }
        }
        for (int r = 0; r < rings - 1; r++) {
            for (int k = 0; k < ringVerts; k++) {
                int k1 = (k + 1) % ringVerts;
                int a = r * ringVerts + k, b = r * ringVerts + k1;
                int c2 = (r + 1) * ringVerts + k1, d = (r + 1) * ringVerts + k;
                Tri(pv, pn, pt, a, b, c2);
                Tri(pv, pn, pt, a, c2, d);
            }
        }
        Cap(0, -1);
        Cap(rings - 1, 1);
        for (int face = -1; face <= 1 && !far; face += 2) {
            for (int edge = -1; edge <= 1; edge += 2) {
                float run = 0f;
                Num.Vector3 prev = default;
                for (int r = 0; r < rings; r++) {
                    float w = W[r], h = H[r];
                    float x = Math.Max(0f, w - StitchInset);
                    // The point on the ellipse at inset x, raised 0.4 mm so the thread sits above
                    // the surface.
                    float y = h * MathF.Sqrt(Math.Max(0f, 1f - x / w * (x / w))) + 0.0004f;
                    var q = C[r] + S[r] * (x * edge) + U[r] * (y * face);
                    if (r > 0) {
                        float dist = Num.Vector3.Distance(prev, q);
                        // Stitches are drawn only in the first 4 mm of each 6.5 mm of run, which
                        // gives dashes.
                        if (dist > 1e-5f && run % 0.0065f < 0.004f) {
                            var step = (q - prev) / dist;
                            var nrm = U[r] * face;
                            var hw = Num.Vector3.Normalize(Num.Vector3.Cross(step, nrm)) * 0.00045f;
                            int i0 = pv.Count;
                            Put(pv, prev - hw); Put(pv, prev + hw);
                            Put(pv, q + hw); Put(pv, q - hw);
                            for (int k = 0; k < 4; k++) {
                                Put(pn, nrm);
                                puv.Add(default);
                            }
                            Tri(pv, pn, ps, i0, i0 + 1, i0 + 2);
                            Tri(pv, pn, ps, i0, i0 + 2, i0 + 3);
                        }
                        run += dist;
                    }
                    prev = q;
                }
            }
        }
        padBuf.Upload(pad, pv, pn, puv, pt, ps);
        PadVerts = pv.Count;
    }

    static Num.Vector3 V(Vector3 v) => new Num.Vector3(v.x, v.y, v.z);
    static void Put(List<Vector3> l, Num.Vector3 v) => l.Add(new Vector3(v.X, v.Y, v.Z));

    void Markers(bool on) {
        if (on && markF == null) {
            markF = Marker(new Color(0.10f, 0.90f, 0.20f));
            markB = Marker(new Color(0.95f, 0.15f, 0.10f));
        }
        if (markF == null || markB == null) return;
        // Both markers are always created and toggled together, so checking one of them is enough.
        if (markF.activeSelf != on) { markF.SetActive(on); markB.SetActive(on); }
        if (!on) return;
        markF.transform.position = s.Front;
        markB.transform.position = s.Back;
    }

    GameObject Marker(Color color) {
        var o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var col = o.GetComponent<Collider>();
        // The collider is removed at once so the marker cannot collide with anything, even in the
        // frame it is created.
        if (col != null) UnityEngine.Object.DestroyImmediate(col);
        o.name = "OpenSling_Marker";
        o.transform.SetParent(Root.transform, false);
        o.transform.localScale = Vector3.one * 0.025f;
        var r = o.GetComponent<MeshRenderer>();
        r.sharedMaterial = Materials.Solid(color);
        r.shadowCastingMode = ShadowCastingMode.Off;
        return o;
    }

    // ----------------------------------------------------------------------------
    internal static double PadUs; // what the last rebuilt pad cost, microseconds

    // Arrays kept from one upload to the next, reallocated only when a size changes.
    sealed class MeshBuf {
        Il2CppStructArray<Vector3> v, n;
        Il2CppStructArray<Vector2> uv;
        Il2CppStructArray<int> t, t2;

        internal void Upload(Mesh mesh, List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, List<int> tris2 = null) {
            Fill(ref v, verts);
            Fill(ref n, norms);
            if (uvs != null) Fill(ref uv, uvs);
            Fill(ref t, tris);
            if (tris2 != null) Fill(ref t2, tris2);
            // Clear comes first, so the new vertex count is never checked against the old
            // triangles.
            mesh.Clear();
            mesh.vertices = v;
            mesh.normals = n;
            if (uvs != null) mesh.uv = uv;
            if (tris2 == null) {
                mesh.triangles = t;
            } else {
                // The second submesh needs its own material. SetStyle assigns two materials to the
                // strap and the pad.
                mesh.subMeshCount = 2;
                mesh.SetTriangles(t, 0);
                mesh.SetTriangles(t2, 1);
            }
            mesh.RecalculateBounds();
        }

        static void Fill(ref Il2CppStructArray<Vector3> a, List<Vector3> l) {
            // The array is reused when the count matches and reallocated only when it changes.
            if (a is null || a.Length != l.Count) a = new Il2CppStructArray<Vector3>(l.Count);
            CollectionsMarshal.AsSpan(l).CopyTo(a.AsSpan());
        }

        static void Fill(ref Il2CppStructArray<Vector2> a, List<Vector2> l) {
            if (a is null || a.Length != l.Count) a = new Il2CppStructArray<Vector2>(l.Count);
            CollectionsMarshal.AsSpan(l).CopyTo(a.AsSpan());
        }

        static void Fill(ref Il2CppStructArray<int> a, List<int> l) {
            if (a is null || a.Length != l.Count) a = new Il2CppStructArray<int>(l.Count);
            CollectionsMarshal.AsSpan(l).CopyTo(a.AsSpan());
        }
    }
}
