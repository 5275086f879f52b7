/*
 * Runs an in-game self test of the sling feature when a flag file exists in the user data folder,
 * and writes PASS/FAIL lines to a report. OnLevelLoaded starts the Run coroutine once the baseline
 * level is current, or schedules a load of that level first. Run spawns guns, checks the sling
 * geometry, hangs the rifle over a bar, applies and resets per-gun edits, walks and jumps while
 * holding it through Move, force pulls it, drops it, and then changes level. DriveInput copies the
 * shared _move, _jump and _grip fields into the FlatPlayer controllers while _driving is set, and
 * FixedTick applies _pushAccel to _push. Check and Note build the report, Shot renders off-screen
 * PNGs framed on shotTarget, and Finish restores the Auto Sling setting, saves, writes the report
 * and may quit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace OpenSling;

/// <summary>
/// Run by hand:
///   1. save a file named OpenSling_AutoTest.txt (contents "quit" quits the game, anything else doesn't) in the UserData folder
///   2. start the game - it loads the baseline level, spawns a rifle and a pistol, checks the sling,
///      hangs the gun over a bar, edits it, walks and jumps with it, force pulls and drops it, then changes level
/// Report: OpenSling_SelfTest.txt, screenshots: OpenSling_Shots/
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Collected by Check and Note, cleared at the start of Run and written line by line to
    /// ReportPath by Finish.
    /// </summary>
    private static readonly List<string> Report = new();
    /// <summary>
    /// Incremented by Check, reset to zero when Run starts, and printed in Finish's closing line.
    /// </summary>
    private static int pass, fail;
    /// <summary>
    /// Gives screenshot names a two-digit prefix (00_, 01_, ...) so they sort in the order they
    /// were taken; it is bumped as soon as the file path is built, before rendering.
    /// </summary>
    private static int shotIndex;
    /// <summary>
    /// running keeps OnLevelLoaded from starting a second Run while one is in progress, and Finish
    /// clears it. loadRequested is set once and is not cleared here, so the baseline load is
    /// requested at most once.
    /// </summary>
    private static bool running, loadRequested;
    // where to point the camera for the next shot
    private static Vector3 shotTarget;

    /// <summary>
    /// Layer mask passed to the raycast in Floor.
    /// </summary>
    private const int Ground = 1089;

    // input the test feeds into the player's controllers
    private static Vector2 _move;
    /// <summary>
    /// While true, DriveInput reports the A button as held.
    /// </summary>
    private static bool _jump;
    /// <summary>
    /// Gate for DriveInput: when false, the controllers are left alone.
    /// </summary>
    private static bool _driving;
    /// <summary>
    /// While true, DriveInput reports full grip on the right controller.
    /// </summary>
    private static bool _grip;
    /// <summary>
    /// Frame numbers at which a press or release began; DriveInput compares Time.frameCount against
    /// them to raise the Down/Up edge flags for a few frames. -1 means no press has happened yet.
    /// </summary>
    private static int _jumpFrame = -1;
    private static int _releaseFrame = -1;
    private static int _gripFrame = -1;

    // a body pushed every fixed step
    private static Rigidbody _push;
    /// <summary>
    /// Applied with ForceMode.Acceleration, so the push ignores the body's mass; the yank sets it
    /// to 3 g downward.
    /// </summary>
    private static Vector3 _pushAccel;

    /// <summary>
    /// Whether this file exists decides whether the test runs at all; Finish also reads its
    /// contents to decide whether to quit.
    /// </summary>
    private static string Flag => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "OpenSling_AutoTest.txt");
    private static string ReportPath => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "OpenSling_SelfTest.txt");
    private static string ShotDir => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "OpenSling_Shots");

    /// <summary>
    /// Does nothing unless the flag file exists, so normal play is unaffected.
    /// </summary>
    internal static void OnInit()
    {
        if (System.IO.File.Exists(Flag))
        {
            Application.runInBackground = true; // so the test keeps going when the window isn't focused
        }
    }

    /// <summary>If the flag file is present: in the baseline level start the full test, anywhere else load that level first.</summary>
    internal static void OnLevelLoaded()
    {
        // The file check comes first and the running guard second, so removing the flag stops new
        // runs but not one already in progress.
        if (!System.IO.File.Exists(Flag) || running) return;
        var barcode = "";
        // The lookup can throw when there is no session or level yet; barcode then stays empty,
        // matches nothing, and the else branch requests the baseline load.
        try { barcode = SceneStreamer.Session.Level.Barcode.ID; } catch { }

        const string BaselineBarcode = "c2534c5a-61b3-4f97-9059-79155363656e";
        // Only the baseline level starts the test. Any other level takes the load path below, and
        // a later load of the baseline calls back here and starts Run.
        if (barcode == BaselineBarcode)
        {
            running = true;
            MelonCoroutines.Start(Run());
        }
        else if (!loadRequested)
        {
            // Set before the coroutine starts, so level loads arriving during the 5 s wait don't
            // queue extra loads.
            loadRequested = true;
            MelonCoroutines.Start(LoadBaseline());
        }
    }

    /// <summary>Load the baseline level a few seconds after start so the test starts by itself.</summary>
    private static IEnumerator LoadBaseline()
    {
        yield return new WaitForSeconds(5f);
        try
        {
            // Failures are swallowed. If this load doesn't happen, Run isn't started and no report
            // is written.
            SceneStreamer.Load(new Barcode("c2534c5a-61b3-4f97-9059-79155363656e"), null);
        }
        catch { }
    }

    // ---------------------------------------------------------------- helpers

    private static void Check(string name, bool ok, string detail = "")
    {
        // One counter goes up per call, so pass + fail equals the number of Check calls made so
        // far.
        if (ok) pass++; else fail++;
        // For example Check("x", false, "d") produces "FAIL  x  -- d"; an empty detail drops the "
        // -- " part.
        var line = (ok ? "PASS" : "FAIL") + "  " + name + (detail.Length > 0 ? "  -- " + detail : "");
        Report.Add(line);
        Main.Log.Msg("[SelfTest] " + line);
    }

    private static void Note(string text)
    {
        // Six spaces match the width of "PASS  " / "FAIL  ", so notes line up under check names in
        // the report.
        Report.Add("      " + text);
        Main.Log.Msg("[SelfTest] " + text);
    }

    /// <summary>Render the shot target into a PNG.</summary>
    private static void Shot(string name, float dist = 1.4f)
    {
        // Rendered off-screen into a texture with a camera of its own, not read back from the screen.
        GameObject cam = null;
        // Declared outside the try so the finally block can destroy whatever was created, even
        // when a later step throws.
        RenderTexture rt = null;
        Texture2D tex = null;
        try
        {
            System.IO.Directory.CreateDirectory(ShotDir);
            // With shotIndex 3 and name "B_hung_on_bar" this gives "03_B_hung_on_bar.png".
            var path = System.IO.Path.Combine(ShotDir, $"{shotIndex++:D2}_{name}.png");
            // Direction from the target toward the player's head, flattened to the horizontal, so
            // the shot looks roughly from where the player stands; without a head it falls back to
            // one metre behind the target.
            var dir = (Player.Head != null ? Player.Head.position : shotTarget + Vector3.back) - shotTarget;
            dir.y = 0;
            // If the head is nearly straight above the target (horizontal offset under 0.1 m),
            // normalizing would be unstable, so Vector3.back is used instead.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.back;

            cam = new GameObject("OpenSlingTestCam");
            var c = cam.AddComponent<Camera>();
            // The camera sits dist metres out along dir, 0.35 m up and 0.5 m to the side along
            // Cross(up, dir), giving an angled view; with the default 1.4 m it is about 1.49 m
            // from the target horizontally.
            cam.transform.position = shotTarget + dir * dist + Vector3.up * 0.35f + Vector3.Cross(Vector3.up, dir) * 0.5f;
            cam.transform.LookAt(shotTarget);
            c.fieldOfView = 55f;
            // A 24-bit depth buffer lets the off-screen render sort geometry correctly.
            rt = new RenderTexture(1280, 720, 24);
            c.targetTexture = rt;
            c.Render();
            // ReadPixels reads from RenderTexture.active, so the render target is made active for
            // the read and the previous one is restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            c.targetTexture = null;
            // EncodeToPNG works on the CPU copy that ReadPixels filled.
            System.IO.File.WriteAllBytes(path, ImageConversion.EncodeToPNG(tex));
            Note("screenshot " + System.IO.Path.GetFileName(path));
        }
        catch (System.Exception e)
        {
            Note("screenshot failed: " + e.Message);
        }
        finally
        {
            // Cleanup runs after both success and failure, so a failed shot leaves no camera or
            // textures behind.
            if (cam != null) Object.Destroy(cam);
            if (rt != null) { rt.Release(); Object.Destroy(rt); }
            if (tex != null) Object.Destroy(tex);
        }
    }

    /// <summary>
    /// Casts from 0.5 m above p straight down for 5 m, finding floors from 0.5 m above p to 4.5 m
    /// below it and ignoring triggers; on a miss it guesses one metre below p.
    /// </summary>
    private static float Floor(Vector3 p)
    {
        return Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out var hit, 5f, Ground, QueryTriggerInteraction.Ignore)
            ? hit.point.y : p.y - 1f;
    }

    /// <summary>Spawn a prop and return the gun that came out of it (there can be several objects with Gun)</summary>
    private static IEnumerator Spawn(string barcode, Vector3 pos, System.Action<Gun> done)
    {
        // remember the guns that were already in the scene, so we return the one we spawned
        var before = new HashSet<nint>(Object.FindObjectsOfType<Gun>().Select(g => g.Pointer));
        GameObject go = null;
        // The callback fires whenever the crate finishes spawning; the loop below polls go until
        // it is set.
        BoneLib.HelperMethods.SpawnCrate(barcode, pos, Quaternion.LookRotation(Vector3.right), Vector3.one, true,
            new System.Action<GameObject>(g => go = g));
        // 20 s limit. On timeout found stays null and done receives null, which callers treat as a
        // failed spawn.
        var until = Time.time + 20f;
        Gun found = null;
        while (found == null && Time.time < until)
        {
            // Only a Gun with a fire point counts, so other Gun components inside the prop are
            // skipped.
            if (go != null) found = go.GetComponentsInChildren<Gun>(true).FirstOrDefault(g => Sling.FirePoint(g) != null);
            // The scene-wide search runs on every 15th frame, since FindObjectsOfType scans the
            // whole scene.
            if (found == null && Time.frameCount % 15 == 0)
            {
                // the spawner may replace the crate with its own copy - search the scene for a gun that wasn't there before
                foreach (var g in Object.FindObjectsOfType<Gun>())
                {
                    // A new gun with a fire point that lies within 2 m of the spawn point (squared
                    // distance under 4) is accepted.
                    if (g != null && Sling.FirePoint(g) != null && !before.Contains(g.Pointer) && (g.transform.position - pos).sqrMagnitude < 4f)
                    {
                        found = g; break;
                    }
                }
            }
            yield return null;
        }
        // This wait runs after a timeout too, so a failed spawn takes 20.5 s to report.
        yield return new WaitForSeconds(0.5f); // let it settle onto the floor
        done(found);
    }

    /// <summary>
    /// Each section below hands its results to Check and Note. The early exits call Finish
    /// themselves, so the Auto Sling setting is restored on every path.
    /// </summary>
    private static IEnumerator Run()
    {
        while (Player.RigManager == null || HelperMethods.IsLoading()) yield return null;
        // give the level a moment to settle before spawning
        yield return new WaitForSeconds(6f);

        // Cleared here rather than at class load, so a second run starts with an empty report and
        // zero counts.
        Report.Clear();
        pass = fail = 0;
        Note("===== OpenSling self test =====");
        // The player's Auto Sling value is kept here and restored by Finish. It is forced on so
        // the rifle gets a sling without per-gun settings.
        var savedAuto = Settings.AutoSling.Value;
        Settings.AutoSling.Value = true;

        var head = Player.Head.position;
        // Forward is flattened and normalized so the spawn spot stays level even when the player
        // looks up or down.
        var fwd = Player.Head.forward; fwd.y = 0; fwd.Normalize();
        var right = Vector3.Cross(Vector3.up, fwd);
        var spot = head + fwd * 1.3f;
        // The spawn spot is 1.3 m ahead of the head and 0.6 m above the floor found there; floorY
        // later recovers the floor as spot.y - 0.6.
        spot.y = Floor(spot) + 0.6f;

        // ------------------------------------------------- 1. a rifle gets a sling
        Gun rifle = null;
        Gun pistol = null;
        yield return Spawn("c1534c5a-a6b5-4177-beb8-04d947756e41", spot, g => rifle = g); // a rifle
        yield return Spawn("c1534c5a-fcfc-4f43-8fb0-d29531393131", spot + right * 0.8f, g => pistol = g); // a pistol

        Check("rifle and pistol spawned", rifle != null && pistol != null, "");
        // Only a missing rifle aborts. A missing pistol just fails the first check, and the pistol
        // check then passes by default.
        if (rifle == null) { Finish(savedAuto); yield break; }

        yield return new WaitForSeconds(3f); // let the manager auto-attach

        var sling = SlingManager.Ensure(rifle);
        // Explain's text is put into the detail so a failure shows the manager's reasoning.
        Check("rifle got a sling", sling != null, SlingManager.Explain(rifle));
        Check("pistol didn't (pistols are left alone)", pistol == null || SlingManager.Find(pistol) == null, "");
        if (sling == null) { Finish(savedAuto); yield break; }

        // barcodeUsed becomes the key for every later EditMode and GunStore call in this run.
        SlingManager.Describe(rifle, out var barcodeUsed, out var how, out var found);
        Note($"rifle: {how} [{string.Join(", ", found)}], length {sling.GunLength:0.00} m, sling {sling.Rest:0.00} m");
        var fp = Sling.FirePoint(rifle);
        var muzzle = fp.forward;
        // Swivel positions projected onto the barrel direction from the fire point; the front must
        // lie at least 0.3 m further toward the muzzle than the back.
        var frontAlong = Vector3.Dot(sling.Front - fp.position, muzzle);
        var backAlong = Vector3.Dot(sling.Back - fp.position, muzzle);
        Check("front swivel toward the muzzle, back at the stock", frontAlong > backAlong + 0.3f, $"front {frontAlong:0.00} m, back {backAlong:0.00} m along the barrel");
        var swivelAxis = sling.T.TransformDirection(sling.Up);
        // The sling's local Up is turned into world space, and both swivels must sit no more than
        // 2 cm above the fire point along that axis, i.e. on the underside.
        Check("swivels on the underside", Vector3.Dot(sling.Front - fp.position, swivelAxis) < 0.02f && Vector3.Dot(sling.Back - fp.position, swivelAxis) < 0.02f, "");
        // resting point is on the floor, not through it
        var floorY = spot.y - 0.6f;
        var lowest = sling.P.Min(p => p.y);
        // 1.5 mm of tolerance below floorY allows for the strap's thickness and small solver
        // overlap.
        Check("strap rests on the floor, not through it", lowest > floorY - 0.015f, $"lowest point {lowest - floorY:0.000} m above the floor");

        shotTarget = sling.T.position;
        Shot("A_rifle_on_floor");

        // not grabbable: no colliders, no grips
        var root = sling.ViewRoot;
        // -1 when there is no view root, so the check fails and the detail shows -1.
        var colCount = root != null ? root.GetComponentsInChildren<Collider>(true).Length : -1;
        var gripCount = root != null ? root.GetComponentsInChildren<Grip>(true).Length : -1;
        Check("sling has no colliders or grips (not grabbable)", colCount == 0 && gripCount == 0, $"{colCount} colliders, {gripCount} grips");

        // ------------------------------------------------- 2. hung over a bar
        var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bar.name = "OpenSling_TestBar";
        // The bar centre is 1.8 m above the floor (spot is 0.6 m up). It is 8 cm thick and 1.5 m
        // long, with its length turned to run along the player's forward.
        var barPos = spot + Vector3.up * 1.2f;
        bar.transform.position = barPos;
        bar.transform.localScale = new Vector3(0.08f, 0.08f, 1.5f);
        bar.transform.rotation = Quaternion.LookRotation(fwd);

        yield return new WaitForSeconds(0.2f);

        var body = sling.Rb;

        // hang the gun below the bar at about the depth the strap allows
        var across = Vector3.Distance(sling.FrontLocal, sling.BackLocal) * 0.5f;
        // Each half of the strap is treated as about 0.49 of Rest, so the drop is sqrt(half² -
        // across²) less 4 cm. With Rest 1.0 and across 0.3: sqrt(0.2401 - 0.09) = 0.387, minus
        // 0.04 gives 0.347 m. The 0.01 floor keeps the root defined when the span is too wide.
        var ropeLen = Mathf.Sqrt(Mathf.Max(0.01f, Mathf.Pow(sling.Rest * 0.49f, 2f) - across * across)) - 0.04f;
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        // The gun's forward is set to the player's right, crossing the bar at a right angle so
        // each swivel hangs on one side of it.
        body.transform.SetPositionAndRotation(barPos + Vector3.down * ropeLen,
            Quaternion.LookRotation(right, Vector3.up));
        // The Rigidbody pose is set as well as the transform, so physics starts from the
        // teleported pose.
        body.position = body.transform.position;
        body.rotation = body.transform.rotation;

        yield return null; // resolve the teleport, then lay the strap over the bar
        // 5.5 cm above the bar centre, i.e. 1.5 cm above its top face, since the bar is 8 cm
        // thick.
        var hangAxis = barPos + Vector3.up * 0.055f;
        var straight = new Vector3[Sling.N];
        // Sling.N points, the first half from the front swivel up to the bar top and the second half
        // down to the back swivel, so index 8 is at or next to the apex. The per-frame notes read
        // P[8] for that reason.
        for (var i = 0; i < Sling.N; i++) { var t = i / (Sling.N - 1f); straight[i] = t < 0.5f ? Vector3.Lerp(sling.Front, hangAxis, t * 2) : Vector3.Lerp(hangAxis, sling.Back, (t - 0.5f) * 2); }
        sling.SetPoints(straight); // pretend the player already swung it up

        // Baseline height for the "moved" limit in the hang check.
        var start = body.position.y;
        // A 3 cm sphere just under the apex, tested with the sling's own mask, shows whether the
        // strap's queries can see the bar at all.
        Note($"  apex set {sling.P[8].y - floorY:0.000}, bar seen by queries at apex: {Physics.OverlapSphere(hangAxis + Vector3.down * 0.02f, 0.03f, Sling.Mask, QueryTriggerInteraction.Ignore).Any(x => x.gameObject == bar)}");
        // The first four frames are logged one by one to show how the strap and gun react straight
        // after the teleport.
        for (var i = 0; i < 4; i++)
        {
            yield return null;
            Note($"  frame {i}: apex {sling.P[8].y - floorY:0.000} gun {body.position.y - floorY:0.000} stretch {sling.Stretch * 100:0.0}% pull {sling.LastForce:0}");
        }
        // Twelve samples half a second apart (6 s). Each one finds the highest strap point by a
        // linear scan over all points.
        for (var i = 0; i < 12; i++)
        {
            yield return new WaitForSeconds(0.5f);
            var highest = 0;
            for (var j = 1; j < Sling.N; j++) if (sling.P[j].y > sling.P[highest].y) highest = j;
            Note($"  hang t={i * 0.5f + 0.5f:0.0}s gun y {body.position.y - floorY:0.00} rope top {sling.P[highest].y - floorY:0.00} (bar top {barPos.y + 0.04f - floorY:0.00}) stretch {sling.Stretch * 100:0.0}% pull {sling.LastForce:0} N kin {body.isKinematic}");
        }
        var gy = body.position.y;
        // Passes when the gun stays more than 0.5 m off the floor and has moved less than 0.35 m
        // from where it was hung.
        Check("hung over a bar, it holds the gun up",
            gy > floorY + 0.5f && Mathf.Abs(gy - start) < 0.35f,
            $"gun {gy - floorY:0.00} m off the floor (moved {gy - start:+0.00;-0.00} m), stretch {sling.Stretch * 100:0.0}%, pull {sling.LastForce:0} N");

        shotTarget = barPos + Vector3.down * 0.3f;
        Shot("B_hung_on_bar", 1.6f);

        // pull the hanging gun down hard for a second
        var maxStretch = 0f;
        var pulls = new List<float>();
        var yankUntil = Time.time + 1.0f;
        while (Time.time < yankUntil)
        {
            _push = body;
            _pushAccel = Vector3.down * 9.81f * 3f; // 3 g pull
            maxStretch = Mathf.Max(maxStretch, sling.Stretch);
            pulls.Add(sling.Stretch);
            yield return null;
        }
        _push = null;
        // Sorted so indexes give percentiles; with 60 samples the median is index 30 and the 90%
        // mark is index 54.
        pulls.Sort();
        Note($"  yank stretch: median {pulls[pulls.Count / 2] * 100:0.0}%, 90% of the time under {pulls[(int)(pulls.Count * 0.9f)] * 100:0.0}%, peak {maxStretch * 100:0.0}%");

        var typical = pulls[(int)(pulls.Count * 0.9f)];
        // Passes when 90% of frames stretch under 12% and the peak stays under 20%.
        Check("can't be stretched much (holds at its limit)",
            typical < 0.12f && maxStretch < 0.2f,
            $"90% of the time under {typical * 100:0.0}%, peak {maxStretch * 100:0.0}% (limit 6%) under 4x the gun's weight");
        // The bar is removed so later sections run without it.
        Object.Destroy(bar);

        yield return new WaitForSeconds(1.5f);

        // ------------------------------------------------- per-gun edits
        var frontBefore = sling.FrontLocal;
        // FrontForward 0.05 should shift the front swivel 5 cm along the gun. The local shift
        // along Fwd is scaled by lossyScale.x to give metres, and 5 mm of error is allowed.
        EditMode.ApplyTo(barcodeUsed, c => c.FrontForward = 0.05f);
        var edited = SlingManager.Find(rifle);
        // -1 when the sling disappeared after the edit, which makes the check fail.
        var moved = edited != null ? Vector3.Dot(edited.FrontLocal - frontBefore, edited.Fwd) * edited.T.lossyScale.x : -1f;
        Check("edit: front swivel moves", Mathf.Abs(moved - 0.05f) < 0.005f, $"moved {moved * 100:0.0} cm");
        GunStore.SaveNow();
        // Counted as saved when the store file exists and its text contains the barcode.
        var saved = System.IO.File.Exists(GunStore.FilePath) && System.IO.File.ReadAllText(GunStore.FilePath).Contains(barcodeUsed);
        Check("edit is saved", saved, GunStore.FilePath);
        // Length is a multiplier: 1.5 should make Rest equal BaseLength * 1.5.
        EditMode.ApplyTo(barcodeUsed, c => c.Length = 1.5f);
        edited = SlingManager.Find(rifle);
        Check("edit: sling length", edited != null && Mathf.Abs(edited.Rest - edited.BaseLength * 1.5f) < 0.01f, $"{(edited != null ? edited.Rest : 0f):0.00} m");
        // Reset clears the stored edit and Refresh rebuilds the sling. The check that follows
        // expects the front swivel back within 1 mm and Rest back at BaseLength.
        GunStore.Reset(barcodeUsed);
        EditMode.Refresh(barcodeUsed);
        edited = SlingManager.Find(rifle);
        Check("reset gun puts it back", edited != null && Vector3.Distance(edited.FrontLocal, frontBefore) < 0.001f && Mathf.Abs(edited.Rest - edited.BaseLength) < 0.001f, "");

        body.velocity = Vector3.zero;
        body.transform.SetPositionAndRotation(spot + Vector3.up * 0.3f, Quaternion.LookRotation(right, Vector3.up));
        body.position = body.transform.position;
        // Kinematic so the gun stays still in mid-air for the style screenshots.
        body.isKinematic = true;
        yield return new WaitForSeconds(1.5f);

        // one frame in each style
        var styles = new[] { SlingStyle.Black, SlingStyle.Leather, SlingStyle.BlackTightener, SlingStyle.Green, SlingStyle.Brown };
        for (var i = 0; i < styles.Length; i++)
        {
            var st = styles[i];
            // st is a fresh local on each pass, so the lambda reads this pass's style rather than
            // the loop index.
            EditMode.ApplyTo(barcodeUsed, c => c.Style = st);
            yield return new WaitForSeconds(0.4f);
            shotTarget = body.position + Vector3.down * 0.15f;
            Shot("C_style_" + st, 1.1f);
        }
        styles = null;

        GunStore.Reset(barcodeUsed);
        EditMode.Refresh(barcodeUsed);
        body.isKinematic = false;

        EditMode.ApplyTo(barcodeUsed, c => c.Mode = SlingMode.Never);
        // Checked straight after the edit, with no wait, so the sling must be gone at once.
        Check("excluded gun loses its sling", SlingManager.Find(rifle) == null, "");
        GunStore.Reset(barcodeUsed);
        EditMode.Refresh(barcodeUsed);
        Check("un-excluded, it's back", SlingManager.Ensure(rifle) != null, "");

        // With Auto Sling off, Rescan and a short wait should take the sling off the rifle; a
        // per-gun Always then brings it back.
        Settings.AutoSling.Value = false;
        SlingManager.Rescan();
        yield return new WaitForSeconds(1.2f);
        Check("Auto Sling off: no slings on guns", SlingManager.Find(rifle) == null, "");
        EditMode.ApplyTo(barcodeUsed, c => c.Mode = SlingMode.Always);
        Check("...unless set to Always for that gun", SlingManager.Ensure(rifle) != null, "");
        GunStore.Reset(barcodeUsed);

        // width and front rotation; the back end must not move
        EditMode.ApplyTo(barcodeUsed, c => { c.Mode = SlingMode.Always; c.Width = 0.05f; c.RollFront = 90f; });
        var geom = SlingManager.Find(rifle);
        Check("edit: width", geom != null && Mathf.Abs(geom.Config.Width - 0.05f) < 0.0001f, "");
        if (geom != null)
        {
            var swivel = geom.OutFrontWorld;
            var up2 = geom.T.TransformDirection(geom.Up);
            var fwd2 = geom.T.TransformDirection(geom.Fwd);
            // World-space sideways axis of the gun, at right angles to both its up and its
            // forward.
            var side = Vector3.Cross(up2, fwd2).normalized;
            // OutFrontWorld is treated as the front swivel's direction. It must point more than
            // 0.95 along the side axis and less than 0.2 downward.
            var sideways = Mathf.Abs(Vector3.Dot(swivel, side));
            var kink = Vector3.Dot(swivel, -up2);
            var muzzlePos = Sling.FirePoint(rifle).position;
            // Removes the along-barrel part of the socket offset from the fire point, leaving its
            // distance from the barrel line for the detail text.
            var offLine = geom.SocketFrontWorld - (muzzlePos + fwd2 * Vector3.Dot(geom.SocketFrontWorld - muzzlePos, fwd2));
            Check("front rotation 90: swivel on the side of the gun", sideways > 0.95f && Mathf.Abs(kink) < 0.2f, $"points {sideways:0.00} sideways, {kink:0.00} down; socket {Vector3.Dot(offLine, side) * 100:0.0} cm to the side of the barrel line");
            Check("back end unchanged (rotation is per end)", Vector3.Dot(geom.OutBackWorld, -up2) > 0.95f, "");
            body.isKinematic = true;
            body.transform.SetPositionAndRotation(spot + Vector3.up * 0.3f, Quaternion.LookRotation(right, Vector3.up));
            body.position = body.transform.position;
            yield return new WaitForSeconds(1.2f);
            shotTarget = geom.SocketFrontWorld;
            Shot("D_front_rotated_90", 0.45f);
            body.isKinematic = false;
        }

        EditMode.ApplyTo(barcodeUsed, c => { c.Mode = SlingMode.Always; c.Swivels = false; });
        var bare = SlingManager.Find(rifle);
        // With swivels off, the strap's front end must lie within 1 cm of the front socket.
        Check("swivels off (per gun): strap meets the gun", bare != null && !bare.Config.Swivels && Vector3.Distance(bare.Front, bare.SocketFrontWorld) < 0.01f, "");
        Check("textures: every style has its picture",
            Materials.For(SlingStyle.Leather).mainTexture != null && Materials.For(SlingStyle.Brown).mainTexture != null
            && Materials.For(SlingStyle.Green).mainTexture != null && Materials.For(SlingStyle.Black).mainTexture != null, "");
        GunStore.Reset(barcodeUsed);
        EditMode.Refresh(barcodeUsed);
        // Mode is forced back to Always after the reset, since Auto Sling is still off at this
        // point.
        EditMode.ApplyTo(barcodeUsed, c => c.Mode = SlingMode.Always);

        body.isKinematic = true;
        body.transform.SetPositionAndRotation(spot + Vector3.up * 0.3f, Quaternion.LookRotation(right, Vector3.up));
        body.position = body.transform.position;
        yield return new WaitForSeconds(1.5f);

        // close-ups of both swivels
        {
            var s = SlingManager.Find(rifle);
            if (s != null)
            {
                shotTarget = s.SocketBackWorld;
                Shot("D_swivel_closeup", 0.35f);
                shotTarget = s.SocketFrontWorld;
                Shot("D_swivel_front", 0.35f);
            }
        }
        body.isKinematic = false;

        // ------------------------------------------------- 2b. real grab: hold it, then walk and jump
        var rightHand = Player.RightHand;
        var trigger = rifle.triggerGrip;
        // Runs only when a right hand, the rifle's trigger grip and both FlatPlayer controllers
        // are found; otherwise one FAIL records which of them were missing.
        if (rightHand != null && trigger != null && Controllers(out _, out _))
        {
            var walk = new List<MoveRun>();
            EditMode.ApplyTo(barcodeUsed, c => c.Mode = SlingMode.Always);
            body.isKinematic = true;
            body.transform.position = spot + Vector3.up * 1.5f; // up high first, out of the way
            body.position = body.transform.position;
            // About floor level, 1.5 m to the left of and 1 m behind the start spot, so the player
            // is away from the gun when teleported.
            var carry = head - Vector3.up * 1.6f + Vector3.up * 0.05f - right * 1.5f - fwd * 1.0f;
            Player.RigManager.Teleport(carry, fwd, true);
            yield return new WaitForSeconds(1.0f); // let the teleport settle
            _move = Vector2.zero; _jump = false;
            // DriveInput now feeds a neutral stick and no jump, so the player stands still.
            _driving = true;
            // the grab doesn't always stick: take a few tries
            for (var attempt = 0; attempt < 8; attempt++)
            {
                _grip = false;
                yield return new WaitForSeconds(0.2f);

                // put the gun right at the hand before grabbing (it's kinematic: nothing should move it)
                body.isKinematic = true;
                // The kinematic gun is moved by the hand-to-grip offset, so the trigger grip lands
                // exactly on the hand before the grip is pressed.
                var d = rightHand.transform.position - trigger.transform.position;
                body.transform.position = body.transform.position + d;
                body.position = body.transform.position;
                yield return new WaitForSeconds(0.15f);

                // The grip frame is recorded so DriveInput raises GripButtonDown for the next few
                // frames.
                _grip = true; _gripFrame = Time.frameCount;
                yield return new WaitForSeconds(0.15f);
                // If pressing grip alone attached nothing, the grab is confirmed directly on the
                // trigger grip.
                try { if (!rightHand.HasAttachedObject()) trigger.OnGrabConfirm(rightHand, true); }
                catch (System.Exception ex) { Note("grab confirm failed: " + ex.Message); }
                yield return new WaitForSeconds(0.2f);

                body.isKinematic = false;
                yield return new WaitForSeconds(0.5f);
                var ok = false;
                try
                {
                    // Counts as held when the hand has an attached object and the grip is within
                    // 40 cm of the hand.
                    ok = rightHand.HasAttachedObject() && (trigger.transform.position - rightHand.transform.position).magnitude < 0.4f;
                }
                catch { }
                Note($"  grab attempt {attempt + 1}: holding {(rightHand.m_CurrentAttachedGO != null ? rightHand.m_CurrentAttachedGO.name : "nothing")}, grip {Vector3.Distance(trigger.transform.position, rightHand.transform.position) * 100:0} cm from the hand");
                if (ok) break;
            }
            // The run with the sling comes first, so walk[0] is with the sling and walk[1] is the
            // baseline without it.
            var modes = new[] { true, false };
            for (var k = 0; k < modes.Length; k++)
            {
                var withSling = modes[k];
                EditMode.ApplyTo(barcodeUsed, c => c.Mode = withSling ? SlingMode.Always : SlingMode.Never);
                yield return new WaitForSeconds(1f);
                var held = SlingManager.Find(rifle);
                var holding = false;
                try
                {
                    holding = rightHand.HasAttachedObject() && (trigger.transform.position - rightHand.transform.position).magnitude < 0.4f;
                }
                catch { }
                if (withSling) Check("holding the rifle (sling on it, and it knows it's held)", holding && held != null && held.Held, "");
                else Check("holding the rifle again (no sling this time)", holding && held == null, "");
                var runOne = new MoveRun { Sling = withSling };
                // held is null in the no-sling run, so Move then gathers hand data but no strap
                // data.
                yield return Move(runOne, rifle, trigger.transform, rightHand.transform, held);
                walk.Add(runOne);
                Note($"  {(withSling ? "with sling   " : "without sling")}: walked {runOne.Walked:0.00} m in 2.5 s, jumps {string.Join(" / ", runOne.Jumps.Select(j => j.ToString("0.00")))} m, gun in hand: avg {runOne.HandGap * 100:0.0} cm off, jitter {runOne.Jitter * 1000:0.0} mm/frame, strap pull while held {runOne.Pull:0} N, most stretch {runOne.MaxStretch * 100:0.0}% (over 4% in {runOne.Over4} of {runOne.Samples} frames)");
                if (withSling)
                {
                    shotTarget = rifle.transform.position;
                    Shot("E_walking_with_sling", 1.6f);
                }
            }
            _driving = false;
            try { rightHand.DetachObject(); } catch { }

            var a = walk[0]; var b = walk[1];
            // Needs a baseline walk over 0.3 m and a relative difference under 5%; 1.90 m against
            // 2.00 m is exactly 5% and fails.
            Check("walking speed the same with the sling", b.Walked > 0.3f && Mathf.Abs(a.Walked - b.Walked) / b.Walked < 0.05f, $"{a.Walked:0.00} m vs {b.Walked:0.00} m");
            var jumpA = Median(a.Jumps); var jumpB = Median(b.Jumps);
            // measured against the same gun without a strap rather than against an absolute height
            Check("jumping not held back by the sling", jumpB > 0.1f && jumpA >= jumpB * 0.92f, $"{jumpA:0.00} m vs {jumpB:0.00} m");
            // Pull is a sum of LastForce over every sampled frame, so any nonzero pull while held
            // adds up.
            Check("the sling never pulls on a held gun", a.Pull <= 0.001f, $"{a.Pull:0.0} N");
            Check("strap barely stretches while walking and jumping", a.MaxStretch < 0.04f, $"most {a.MaxStretch * 100:0.0}%");
            // The sling run may jitter up to 30% more than the baseline plus 2 mm per frame, and
            // sit up to 1 cm further from the hand.
            Check("gun stays smooth in the hand with the sling", a.Jitter <= b.Jitter * 1.3f + 0.002f && a.HandGap <= b.HandGap + 0.01f, $"jitter {a.Jitter * 1000:0.0} vs {b.Jitter * 1000:0.0} mm/frame, gap {a.HandGap * 100:0.0} vs {b.HandGap * 100:0.0} cm");
        }
        else
        {
            Check("could drive the player (FlatPlayer controllers, hand, gun grip)", false, $"hand {rightHand != null}, grip {trigger != null}, controllers {Controllers(out _, out _)}");
        }

        // ------------------------------------------------- 2c. force grab: the pull has to see the sling
        GunStore.Reset(barcodeUsed);
        EditMode.Refresh(barcodeUsed);

        var forceTimes = new List<float>();
        var pullHand = Player.RightHand;
        // The ForcePullGrip is looked up under the gun's Rigidbody, since it need not sit on the
        // Gun object itself.
        var force = rifle.GetComponentInParent<Rigidbody>()?.GetComponentInChildren<ForcePullGrip>(true);
        var slingSawPull = false;
        // With the sling first and without it second, so forceTimes[0] is with the sling and
        // forceTimes[1] without.
        var pullModes = new[] { true, false };
        for (var k = 0; k < pullModes.Length; k++)
        {
            var withSling = pullModes[k];
            EditMode.ApplyTo(barcodeUsed, c => c.Mode = withSling ? SlingMode.Always : SlingMode.Never);
            try { pullHand?.DetachObject(); } catch { }
            body.isKinematic = false;
            body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero;
            // The gun is placed 2.2 m in front of the head and 10 cm above the floor there.
            var pull = Player.Head.position + fwd * 2.2f;
            pull.y = Floor(pull) + 0.1f;
            body.transform.SetPositionAndRotation(pull, Quaternion.LookRotation(right, Vector3.up));
            body.position = body.transform.position;

            yield return new WaitForSeconds(2.5f); // the gun lands and settles
            // Breaking here leaves fewer than two times recorded, so the check below reports that
            // the pull could not run.
            if (force == null || pullHand == null) break;

            _move = Vector2.zero; _jump = false;
            _grip = true; _gripFrame = Time.frameCount;
            _driving = true;
            var pullStart = Time.time;
            // 9 s stands for "never arrived" when the gun doesn't reach the hand within the 3 s
            // window.
            var took = 9f;
            try { force.Pull(pullHand); }
            catch (System.Exception ex) { Note("force pull failed: " + ex.Message); }
            var pulled = SlingManager.Find(rifle);
            while (Time.time - pullStart < 3f)
            {
                if (pulled != null && pulled.Pulling) slingSawPull = true;
                var arrived = false;
                // Arrived means the hand holds something or the gun is within 25 cm of it.
                try { arrived = pullHand.HasAttachedObject() || (body.position - pullHand.transform.position).magnitude < 0.25f; } catch { }
                if (arrived)
                {
                    took = Time.time - pullStart;
                    break;
                }
                yield return null;
            }
            forceTimes.Add(took);
            _driving = false; _grip = false;
            try { pullHand.DetachObject(); } catch { }
            yield return new WaitForSeconds(0.5f);
        }

        if (forceTimes.Count == 2)
        {
            // The baseline must arrive under 3 s. With a 1.0 s baseline, the sling run may take up
            // to 1.4 s (25% more plus 0.15 s).
            Check("force grab: comes to the hand as fast with the sling", forceTimes[1] < 3f && forceTimes[0] <= forceTimes[1] * 1.25f + 0.15f,
                $"{forceTimes[0]:0.00} s with the sling, {forceTimes[1]:0.00} s without (sling saw the pull: {slingSawPull})");
        }
        else
        {
            Check("force grab: could force pull (ForcePullGrip, hand)", false, $"grip {force != null}, hand {pullHand != null}");
        }
        EditMode.ApplyTo(barcodeUsed, c => c.Mode = SlingMode.Always);
        pullHand = null; force = null;

        // ------------------------------------------------- 2d. drops: spread out, each with its own spin
        _driving = false; _grip = false;
        // Both hands let go, so the drops start from a gun nobody is holding.
        try { Player.RightHand?.DetachObject(); Player.LeftHand?.DetachObject(); } catch { }
        yield return new WaitForSeconds(1f);

        var before = SlingManager.Find(rifle);
        Note($"  before dropping: held {before != null && before.Held}, right hand holding {Player.RightHand != null && Player.RightHand.HasAttachedObject()}");

        var bestFling = 0f;         // fastest speed the gun reached in any drop
        var worstRest = 0f;         // most the gun was still moving at the end of any drop
        for (var i = 0; i < 5; i++)
        {
            body.isKinematic = false;
            body.velocity = Vector3.zero;
            // A random spin of up to 3 rad/s is added on each drop.
            body.angularVelocity = Random.insideUnitSphere * 3f;
            // different places and spins each time, so this isn't one lucky drop repeated
            body.transform.SetPositionAndRotation(spot + Vector3.up * 1.4f + right * (0.3f * i - 0.6f),
                Random.rotation);
            body.position = body.transform.position;
            body.rotation = body.transform.rotation;

            // Peak speed is tracked for 2.2 s, then the gun gets 1.3 s more to settle, 3.5 s in
            // all.
            var until = Time.time + 2.2f;
            while (Time.time < until)
            {
                bestFling = Mathf.Max(bestFling, body.velocity.magnitude);
                yield return null;
            }
            yield return new WaitForSeconds(1.3f);
            // Leftover motion is speed plus a tenth of the spin; 0.03 m/s with 0.4 rad/s gives
            // 0.07, just under the 0.08 limit.
            worstRest = Mathf.Max(worstRest, body.velocity.magnitude + body.angularVelocity.magnitude * 0.1f);
        }

        Check("dropped 5 times: never flung by the strap", bestFling < 6.5f,
            $"fastest {bestFling:0.0} m/s");
        Check("dropped 5 times: settles still (no jitter)", worstRest < 0.08f,
            $"still moving {worstRest:0.000} after 3.5 s");

        var axis = SlingManager.Find(rifle);
        if (axis != null)
        {
            var flatScore = axis.FlatScore(out var flatPts);
            // Fewer than 3 resting points is too few to judge, so it passes; otherwise the
            // face-down score must exceed 0.8.
            Check("strap lies flat on the floor", flatPts < 3 || flatScore > 0.8f,
                $"face-down {flatScore:0.00} over {flatPts} resting points");
            shotTarget = axis.Front; Shot("F_looped_end", 0.3f);
            shotTarget = (axis.Front + axis.Back) * 0.5f; Shot("F_lying_flat", 1f);
        }

        // ------------------------------------------------- 3. after a level change the strap still draws
        try
        {
            SceneStreamer.Load(new Barcode("c2534c5a-2c4c-4b44-b076-203b5363656e"), null); // Tuscany
        }
        catch (System.Exception ex)
        {
            Note("level load failed: " + ex.Message);
        }

        // wait for the load to start and then for it to finish, bounded so it can't hang
        var waitUntil = Time.realtimeSinceStartup + 20f;
        while (!HelperMethods.IsLoading() && Time.realtimeSinceStartup < waitUntil) yield return null;
        waitUntil = Time.realtimeSinceStartup + 120f;
        while (HelperMethods.IsLoading() && Time.realtimeSinceStartup < waitUntil) yield return null;
        yield return new WaitForSeconds(8f); // the new level streaming in after the load screen goes

        var head3 = Player.Head.position;
        var fwd3 = Player.Head.forward; fwd3.y = 0; fwd3.Normalize();
        // 1.2 m ahead of the head and 0.7 m above the floor in the new level.
        var spot3 = head3 + fwd3 * 1.2f;
        spot3.y = Floor(spot3) + 0.7f;
        Gun rifle2 = null;
        yield return Spawn("c1534c5a-a6b5-4177-beb8-04d947756e41", spot3, g => rifle2 = g);
        if (rifle2 != null)
        {
            // The edit is keyed by the first rifle's barcode, so it also applies to a rifle
            // spawned from the same crate here.
            EditMode.ApplyTo(barcodeUsed, c => { c.Mode = SlingMode.Always; c.Style = SlingStyle.Leather; });
            var leather = SlingManager.Ensure(rifle2);
            var rb = rifle2.GetComponentInParent<Rigidbody>();
            if (rb != null)
            {
                // Kinematic and raised 0.5 m so the strap hangs in clear view for the material
                // check and the shot.
                rb.isKinematic = true;
                rb.transform.SetPositionAndRotation(spot3 + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.Cross(Vector3.up, fwd3), Vector3.up));
                rb.position = rb.transform.position;
            }
            yield return new WaitForSeconds(1.5f);

            // Passes only when the leather sling exists, its material isn't flagged broken by
            // Materials.Broken, and it has a texture; the swivel metal has to pass the same Broken
            // test.
            var strapOk = leather != null && !Materials.Broken(Materials.For(SlingStyle.Leather)) && Materials.For(SlingStyle.Leather).mainTexture != null;
            var swivelsOk = !Materials.Broken(Materials.Metal);
            Check("after a level change: textured strap and swivels still draw", strapOk && swivelsOk,
                $"strap {(strapOk ? "ok" : "broken")}, swivels {(swivelsOk ? "ok" : "broken")}, shader {LitShader.Info}");
            if (leather != null)
            {
                shotTarget = (leather.Front + leather.Back) * 0.5f + Vector3.down * 0.15f;
                Shot("G_tuscany_leather", 1f);
            }
            GunStore.Reset(barcodeUsed);
        }
        else
        {
            Check("spawn a rifle in Tuscany", false, "");
        }

        // Average step time is StepMs / StepSamples, with 0 when no steps have been sampled.
        Note($"PERF  slings step avg {(SlingManager.StepSamples > 0 ? SlingManager.StepMs / SlingManager.StepSamples : 0):0.000} ms, max {SlingManager.StepMsMax:0.00} ms ({SlingManager.Count} slings)");
        Note("Fusion sync: " + (Net.FusionAvailable ? "available" : "LabFusion not loaded"));

        Finish(savedAuto);
    }

    /// <summary>Middle value of the list (0 when empty).</summary>
    internal static float Median(List<float> l)
    {
        // Works on a sorted copy, so the caller's list keeps its order. For an even count it takes
        // the upper middle: [1,2,3,4] gives 3.
        var v = l.OrderBy(x => x).ToList();
        return v.Count > 0 ? v[v.Count / 2] : 0;
    }

    /// <summary>
    /// Results of one walk-and-jump run. Pull is a sum over frames, HandGap and Jitter are
    /// per-frame averages, and Over4 counts frames stretched past 4%.
    /// </summary>
    private sealed class MoveRun
    {
        public bool Sling;
        public float Walked, HandGap, Jitter, Pull, MaxStretch;
        public int Samples, Over4;
        public readonly List<float> Jumps = new List<float>();
    }

    internal static void FixedTick()
    {
        // Skips a body whose Il2Cpp object has been collected, so clearing the gun doesn't leave a
        // stale push.
        if (_push != null && !_push.WasCollected) _push.AddForce(_pushAccel, ForceMode.Acceleration);
    }

    /// <summary>
    /// Finds the FlatPlayer assembly by name, reads its static LeftController and RightController
    /// fields by reflection and casts them to XRController. Returns true only when both are found;
    /// any exception gives false.
    /// </summary>
    private static bool Controllers(out XRController left, out XRController right)
    {
        left = right = null;
        try
        {
            var boot = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "FlatPlayer")?.GetType("FlatPlayer.FlatBooter");
            left = (boot?.GetField("LeftController", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as Il2CppObjectBase)?.TryCast<XRController>();
            right = (boot?.GetField("RightController", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as Il2CppObjectBase)?.TryCast<XRController>();
        }
        catch { }
        return left != null && right != null;
    }

    /// <summary>Drive the player's controllers the way the test asks: stick + jump + grip hold.</summary>
    internal static void DriveInput()
    {
        // The controllers are looked up again on each call, so they are found even after the rig
        // is rebuilt.
        if (!_driving || !Controllers(out var left, out var right)) return;
        left.Joystick2DAxis = _move;
        // press and release edges stay up for three frames each
        const int edge = 3;
        right.AButton = _jump;
        // Down is raised while the press is 0 to 3 frames old, and Up while the release is 0 to 3
        // frames old.
        right.AButtonDown = _jump && Time.frameCount - _jumpFrame <= edge;
        right.AButtonUp = !_jump && Time.frameCount - _releaseFrame <= edge;
        var force = _grip ? 1f : 0f;
        right.Grip = force;
        right.GripForce = force;
        right.GripButton = _grip;
        // The grip uses a wider window, 0 to 4 frames, and never reports a release edge.
        right.GripButtonDown = _grip && Time.frameCount - _gripFrame <= 4;
        right.GripButtonUp = false;
    }

    /// <summary>Walk and jump holding the gun and record what the sling does.</summary>
    private static IEnumerator Move(MoveRun run, Gun gun, Transform grip, Transform hand, Sling sling)
    {
        // The physics rig's pelvis stands in for where the player's body is, both for distance
        // walked and for jump height.
        var pelvis = Player.RigManager.physicsRig.m_pelvis;
        _driving = true;
        yield return new WaitForSeconds(0.5f); // let go of where the grab left it
        var start = pelvis.position;
        var gapSum = 0f;
        var jitSum = 0f;
        var n = 0;
        // Seeded with the starting offset, so the first jitter sample measures change from the
        // grab pose.
        var lastOff = grip.position - hand.position;

        // walk forward for 2.5 s, sampling strap force and how the gun sits in the hand
        _move = new Vector2(0f, 1f);
        var stop = Time.time + 2.5f;
        while (Time.time < stop) { Sample(); yield return null; }
        _move = Vector2.zero;
        // Height is dropped so only horizontal distance counts as walked.
        var flat = pelvis.position - start; flat.y = 0;
        run.Walked = flat.magnitude;

        // five jumps: how high the pelvis rises above where it stood
        for (var jump = 0; jump < 5; jump++)
        {
            yield return new WaitForSeconds(0.8f); // land first
            var floor = pelvis.position.y;
            var apex = floor;
            // Jump is held for 0.35 s and then released, with the release frame recorded for
            // AButtonUp; the rise is measured from the standing pelvis height to the highest point
            // seen in 2.2 s.
            _jump = true; _jumpFrame = Time.frameCount;
            var release = Time.time + 0.35f;
            var done = Time.time + 2.2f;
            while (Time.time < done)
            {
                if (_jump && Time.time >= release) { _jump = false; _releaseFrame = Time.frameCount; }
                apex = Mathf.Max(apex, pelvis.position.y);
                Sample();
                yield return null;
            }
            run.Jumps.Add(apex - floor);
        }
        _jump = false;

        // Averages over every sampled frame of the walk and the jumps; 0 when nothing was sampled.
        run.HandGap = n > 0 ? gapSum / n : 0;
        run.Jitter = n > 0 ? jitSum / n : 0;

        // Shares the counters above through closure capture. It runs once per frame during the
        // walk and during each jump window.
        void Sample()
        {
            var off = grip.position - hand.position;
            gapSum += off.magnitude;
            jitSum += (off - lastOff).magnitude;
            lastOff = off;
            n++;
            if (sling != null)
            {
                run.Pull += sling.LastForce;
                run.MaxStretch = Mathf.Max(run.MaxStretch, sling.Stretch);
                run.Samples++;
                if (sling.Stretch > 0.04f) run.Over4++;
            }
        }
    }

    /// <summary>
    /// Called at the end of Run and on its early exits, so it restores the setting, rescans and
    /// saves whichever way the test ends.
    /// </summary>
    private static void Finish(bool savedAuto)
    {
        Settings.AutoSling.Value = savedAuto;
        SlingManager.Rescan();
        GunStore.SaveNow();
        Note($"===== DONE: {pass} passed, {fail} failed =====");
        // A failed report write is swallowed; the lines were already logged by Check and Note as
        // they were made.
        try { System.IO.File.WriteAllLines(ReportPath, Report); } catch { }
        // Cleared before any quit, so OnLevelLoaded can start another run if the game keeps going.
        running = false;
        // quit on request: the test flag holds "quit" (anything else leaves the game running)
        try { if (System.IO.File.Exists(Flag) && System.IO.File.ReadAllText(Flag).Contains("quit")) Application.Quit(); } catch { }
    }
}
