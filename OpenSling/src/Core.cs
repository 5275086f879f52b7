/*
 * Keeps one sling per gun found in the scene and drives their per-frame work. Update runs a scan
 * at most once a second that builds slings for wanted guns, and it prunes slings whose gun was
 * collected. FixedUpdate steps each sling's physics and hides slings left unused, and LateUpdate
 * renders them with an interpolation fraction. Guns judged unwanted go into a skip set and are not
 * examined again until Rescan, Ensure or Clear empties it. A wire struct copies configs for
 * networking, and SlingNet queues incoming network calls under a lock until Drain runs them.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace OpenSling;

internal static class SlingManager
{
    /// <summary>
    /// Keyed by Key(gun), so several Gun components under one rigidbody share a single entry.
    /// </summary>
    private static readonly Dictionary<nint, Sling> Slings = new();

    /// <summary>
    /// Keys already rejected, so Scan passes over them without calling Describe again; cleared by
    /// Rescan, Clear, and by Prune once it holds more than 2000 entries.
    /// </summary>
    private static readonly HashSet<nint> Skipped = new();
    /// <summary>
    /// Unscaled time of the next scan; setting it to 0 makes the next Update scan at once.
    /// </summary>
    private static float _nextScan;

    /// <summary>Time spent per fixed step on all slings, summed this run.</summary>
    internal static double StepMs, StepMsMax;

    /// <summary>
    /// Count of FixedUpdate passes added into StepMs, so StepMs / StepSamples is the mean cost per
    /// pass.
    /// </summary>
    internal static int StepSamples;

    /// <summary>Where the player's head is right now.</summary>
    internal static Vector3 HeadPos;

    /// <summary>False when there is no head to measure to.</summary>
    internal static bool HasHead;

    internal static int Count => Slings.Count;
    internal static IEnumerable<Sling> All => Slings.Values;

    /// <summary>Reads the barcode, title and tags of the gun's crate.</summary>
    internal static bool Describe(Gun gun, out string barcode, out string title, out List<string> tags)
    {
        // The outs are set first, so every false return, including the catch, leaves empty strings
        // and an empty list.
        barcode = title = "";
        tags = new List<string>();
        try
        {
            Poolee p = gun.GetComponentInParent<Poolee>();
            SpawnableCrate crate = p != null ? p.SpawnableCrate : null;
            // A gun with no Poolee parent, or a Poolee without a crate, gets false here.
            if (crate == null) return false;
            barcode = crate.Barcode.ID;
            title = crate.Title;
            Il2CppSystem.Collections.Generic.List<string> raw = crate.Tags;
            // Null tags become empty strings so Protected can lowercase each one without a null
            // check.
            if (raw != null)
                for (int i = 0; i < raw.Count; i++) tags.Add(raw[i] ?? "");
            // A crate with an empty barcode still counts as a failure, even though title and tags
            // were filled.
            return !string.IsNullOrEmpty(barcode);
        }
        catch { return false; }
    }

    /// <summary>
    /// Guns a sling should not touch, separately from the user's choice:
    /// handguns, tools, and the game's own core items and spawner.
    /// </summary>
    internal static bool Protected(string barcode, List<string> tags)
    {
        foreach (string t in tags)
        {
            // Tags match by case-insensitive substring, so "Heavy Pistol" is caught; only "tool"
            // must equal the whole tag.
            string tag = t.ToLowerInvariant();

            // Handguns stay holstered the normal way. The strap would pull out a
            // holstered spawn gun and drag it around.
            if (tag.Contains("pistol") || tag.Contains("handgun") || tag.Contains("revolver") ||
                tag.Contains("utility") || tag.Contains("devtool") || tag.Contains("dev tool") ||
                tag.Contains("gadget") || tag == "tool")
                return true;
        }

        // Barcodes also match by substring, and any barcode starting with slz.bonelab.core is
        // protected.
        string id = barcode.ToLowerInvariant();
        return id.Contains("spawngun") || id.Contains("nimbus") ||
               id.Contains("devmanipulator") || id.Contains("constrainer") ||
               id.StartsWith("slz.bonelab.core");
    }

    /// <summary>
    /// Order matters: the global switch and Protected come first, so protection beats even Always.
    /// With auto-sling on, a new gun (existing null) passes and its length is tested later in Scan,
    /// while a sling already measured too short is refused.
    /// </summary>
    private static bool Wants(Gun gun, string barcode, List<string> tags, Sling existing)
    {
        if (!Settings.Enabled.Value || Protected(barcode, tags)) return false;

        GunConfig cfg = GunStore.Get(barcode);
        if (cfg.Mode == SlingMode.Never) return false;
        if (cfg.Mode == SlingMode.Always) return true;

        if (!Settings.AutoSling.Value) return false;
        // The fit decides once.
        return existing == null || !existing.TooShort;
    }

    private static void Scan()
    {
        try
        {
            Gun[] guns = UnityEngine.Object.FindObjectsOfType<Gun>();
            for (int n = 0; n < guns.Length; n++)
            {
                Gun gun = guns[n];
                // Guns with no fire point are neither listed nor skipped, so every scan looks at
                // them again.
                if (gun == null || Sling.FirePoint(gun) == null) continue;
                nint key = Key(gun);
                if (Slings.ContainsKey(key) || Skipped.Contains(key)) continue;

                if (!Describe(gun, out string barcode, out string title, out List<string> tags))
                {
                    Skipped.Add(key);
                    continue;
                }

                if (!Wants(gun, barcode, tags, null))
                {
                    Skipped.Add(key);
                    continue;
                }

                Rigidbody body = gun.GetComponentInParent<Rigidbody>();
                // The sling must be built before the length test because TooShort comes from
                // measuring it.
                var s = new Sling(gun, barcode, title, body);

                // Too short to hang: skip it unless the user wants it always.
                if (s.TooShort && GunStore.Get(barcode).Mode != SlingMode.Always)
                {
                    s.Destroy();
                    Skipped.Add(key);
                    continue;
                }

                // The config is applied before the sling is attached to the network and before it
                // enters the dictionary.
                s.Apply(GunStore.Get(barcode));
                Net.Attach(s);
                Slings[key] = s;
            }
        }
        catch (Exception e) { Main.LogOnce("scan", e); }
    }

    internal static void Rescan()
    {
        // Config changed in the menu: re-read settings and drop slings now unwanted.
        foreach (var kv in new List<KeyValuePair<nint, Sling>>(Slings))
        {
            Sling s = kv.Value;
            // The result is ignored; if Describe fails, tags is empty and Wants runs on the stored
            // barcode with no tags.
            Describe(s.Gun, out string barcode, out _, out List<string> tags);
            // An inactive sling whose gun is still alive is left as it is, neither removed nor
            // reconfigured.
            if (s.Active || s.Gun == null || s.Gun.WasCollected)
            {
                if (s.Gun == null || s.Gun.WasCollected ||
                    (!Wants(s.Gun, s.Barcode, tags, s) && !RemoteWants(s)))
                {
                    s.Destroy();
                    Slings.Remove(kv.Key);
                }
                else
                {
                    s.Apply(EffectiveConfig(s));
                }
            }
        }
        // With the skip set empty and the timer at zero, the next Update re-judges every gun under
        // the new settings.
        Skipped.Clear();
        _nextScan = 0f;
    }

    /// <summary>
    /// Only a networked sling owned by someone else can qualify, and only once that owner's config
    /// has arrived.
    /// </summary>
    private static bool RemoteWants(Sling s)
    {
        if (s.Networked && !s.IsOwner)
        {
            GunConfig c = Net.RemoteConfig(s.EntityId);
            if (c != null) return c.Mode != SlingMode.Never;
        }
        return false;
    }

    /// <summary>
    /// The config to show. On your own gun it is yours; on someone else's
    /// networked gun it is theirs once it has been heard.
    /// </summary>
    internal static GunConfig EffectiveConfig(Sling s)
    {
        if (s.Networked && !s.IsOwner)
        {
            GunConfig net = Net.RemoteConfig(s.EntityId);
            if (net != null) return net;
        }
        return GunStore.Get(s.Barcode);
    }

    internal static void Update()
    {
        // Unscaled time keeps scanning going while the time scale is zero.
        float now = Time.unscaledTime;
        if (now >= _nextScan)
        {
            _nextScan = now + 1.0f;
            if (Settings.Enabled.Value) Scan();
            // Prune runs even when slings are disabled, so slings of collected guns are still
            // destroyed.
            Prune();
        }

        EditMode.Update();
        try { StrapGrab.Update(); }
        catch (Exception e) { Main.LogOnce("strap-grab", e); }
    }

    private static void Prune()
    {
        List<nint> gone = null;
        foreach (var kv in Slings)
        {
            if (kv.Value.Gun == null || kv.Value.Gun.WasCollected)
            {
                // The list is created only when something has gone, so a normal pass allocates
                // nothing.
                gone ??= new List<nint>();
                gone.Add(kv.Key);
            }
        }
        if (gone != null)
            foreach (nint k in gone) { Slings[k].Destroy(); Slings.Remove(k); }

        // Pooled guns get recycled; drop the skip cache occasionally
        // so a gun that comes back under the same key gets a fresh look.
        if (Skipped.Count > 2000) Skipped.Clear();
    }

    internal static void FixedUpdate()
    {
        if (Slings.Count == 0 || !Settings.Enabled.Value) return;

        var clock = System.Diagnostics.Stopwatch.StartNew();
        float dt = Time.fixedDeltaTime;
        Transform head = BoneLib.Player.Head;
        Vector3 headPos = head != null ? head.position : Vector3.zero;

        // Measured once, before any sling steps.
        WornOn.Scan();

        float now = Time.time;
        float hideAfter = Settings.HideAfter;

        foreach (Sling s in Slings.Values)
        {
            try
            {
                s.Worn = WornOn.For(s);

                // A dormant sling is checked every 0.25 s and wakes when it is worn, held or
                // pulling; waking resets LastUsedAt and calls Place.
                if (s.Dormant)
                {
                    if (now < s.NextDormantCheck) continue;
                    s.NextDormantCheck = now + 0.25f;
                    if (s.Worn == null && !s.Held && !s.Pulling) continue; // still away; keep checking slowly
                    s.Dormant = false;
                    s.LastUsedAt = now;
                    s.Place();
                }
                else if (s.Worn != null || s.Held)
                {
                    s.LastUsedAt = now;
                }
                else if (hideAfter > 0f && now - s.LastUsedAt > hideAfter)
                {
                    // Nobody has used this one for a while, so it is hidden.
                    s.Dormant = true;
                    // A HideAfter of zero or less turns hiding off. Example: HideAfter 30 and
                    // LastUsedAt 100 make the sling dormant at time 130.1, after which it skips
                    // Refresh, Step and SendRope.
                    s.Hide();
                    continue;
                }

                Net.Refresh(s);

                // 625 is 25 squared, so near means within 25 units of the head; with no head every
                // sling counts as near.
                bool near = head == null || (s.T.position - headPos).sqrMagnitude < 625f;
                s.Step(dt, near);

                Net.SendRope(s);
            }
            catch (Exception e) { Main.LogOnce("step", e); }
        }

        clock.Stop();
        // The elapsed time covers the whole pass over all slings, including WornOn.Scan.
        double ms = clock.Elapsed.TotalMilliseconds;
        StepMs += ms; StepSamples++;
        if (ms > StepMsMax) StepMsMax = ms;
    }

    internal static void LateUpdate()
    {
        if (Slings.Count == 0) return;
        // Fraction of a fixed step elapsed since the last physics tick, clamped to 0..1; with
        // fixedDeltaTime 0.02 and time 0.015 past fixedTime it is 0.75. The Max keeps the divisor
        // above zero.
        float a = Mathf.Clamp01((Time.time - Time.fixedTime) / Mathf.Max(0.0001f, Time.fixedDeltaTime));

        // Read once here and shared with every sling.
        try
        {
            Transform head = BoneLib.Player.Head;
            HeadPos = head != null ? head.position : Vector3.zero;
            // If reading the head throws, HasHead becomes false and HeadPos keeps its last value.
            HasHead = head != null;
        }
        catch { HasHead = false; }

        // Only in edit mode is one sling rendered as held.
        Sling held = EditMode.On ? EditMode.Held : null;
        foreach (Sling s in Slings.Values)
        {
            try { s.Render(a, ReferenceEquals(held, s)); }
            catch (Exception e) { Main.LogOnce("render", e); }
        }
    }

    /// <summary>Why this gun does or does not get a sling, for the overlay.</summary>
    internal static string Explain(Gun gun)
    {
        try
        {
            if (Sling.FirePoint(gun) == null) return "no fire point";
            if (!Describe(gun, out string barcode, out string title, out List<string> tags))
                return "no crate (Poolee " + (gun.GetComponentInParent<Poolee>() != null) + ")";
            GunConfig cfg = GunStore.Get(barcode);
            Rigidbody body = gun.GetComponentInParent<Rigidbody>();
            // A throwaway sling is built only to report GunLength and TooShort, then destroyed.
            var probe = new Sling(gun, barcode, title, body);
            string hint =
                $"{title} [{string.Join(",", tags)}] protected={Protected(barcode, tags)} mode={cfg.Mode} auto={Settings.AutoSling.Value} " +
                $"enabled={Settings.Enabled.Value} length={probe.GunLength:0.00} tooShort={probe.TooShort} " +
                $"listed={Slings.ContainsKey(Key(gun))} skipped={Skipped.Contains(Key(gun))}";
            probe.Destroy();
            return hint;
        }
        catch (Exception e) { return "explain failed: " + e; }
    }

    internal static Sling Find(Gun gun)
    {
        return gun != null && Slings.TryGetValue(Key(gun), out Sling s) ? s : null;
    }

    /// <summary>
    /// Pointer of the nearest parent rigidbody, or of the gun itself when there is none.
    /// </summary>
    private static nint Key(Gun gun)
    {
        Rigidbody body = gun.GetComponentInParent<Rigidbody>();
        return body != null ? body.Pointer : gun.Pointer;
    }

    // ---------- network ----------

    internal static Sling FindByEntity(ushort id)
    {
        // Linear search, so the cost grows with the number of slings.
        foreach (Sling s in Slings.Values)
            if (s.Networked && s.EntityId == id) return s;
        return null;
    }

    /// <summary>Re-check a gun now, even one added before it was networked.</summary>
    internal static Sling Ensure(Gun gun)
    {
        // Dropping the skip entry and scanning now lets a gun rejected earlier be judged again;
        // the result is null if it is still unwanted.
        Skipped.Remove(Key(gun));
        _nextScan = 0f;
        Scan();
        return Find(gun);
    }

    internal static void Clear()
    {
        // Resets every shared collection and the timing counters.
        Materials.Forget();
        foreach (Sling s in Slings.Values) s.Destroy();
        Slings.Clear(); Skipped.Clear();
        WornOn.Clear();
        StepMs = StepMsMax = 0;
        StepSamples = 0;
    }
}

// The wire shape of a gun's whole setting.
public struct SlingSettings
{
    /// <summary>
    /// SlingMode stored as a byte.
    /// </summary>
    public byte Mode;
    /// <summary>
    /// SlingStyle stored as a signed byte.
    /// </summary>
    public sbyte Style;
    public float FrontForward, FrontUp, BackForward, BackUp;
    public float Length, Width, RollFront, RollBack;
    public bool Swivels, HideFront, HideBack;
    /// <summary>
    /// SlingAttach stored as a byte.
    /// </summary>
    public byte Attach;

    /// <summary>
    /// From and ToConfig copy the same fields in both directions, narrowing the enums for the wire
    /// and casting them back.
    /// </summary>
    internal static SlingSettings From(GunConfig c) => new()
    {
        Mode = (byte)c.Mode, Style = (sbyte)c.Style,
        FrontForward = c.FrontForward, FrontUp = c.FrontUp,
        BackForward = c.BackForward, BackUp = c.BackUp,
        Length = c.Length, Width = c.Width,
        RollFront = c.RollFront, RollBack = c.RollBack,
        Swivels = c.Swivels, HideFront = c.HideFront, HideBack = c.HideBack,
        Attach = (byte)c.Attach
    };

    internal GunConfig ToConfig() => new()
    {
        Mode = (SlingMode)Mode, Style = (SlingStyle)Style,
        FrontForward = FrontForward, FrontUp = FrontUp,
        BackForward = BackForward, BackUp = BackUp,
        Length = Length, Width = Width,
        RollFront = RollFront, RollBack = RollBack,
        Swivels = Swivels, HideFront = HideFront, HideBack = HideBack,
        Attach = (SlingAttach)Attach
    };
}

/// <summary>
/// The entry point a networking mod calls. Incoming data is queued and
/// handled later on the game's side.
/// </summary>
public static class SlingNet
{
    public const int RopePoints = 16;

    /// <summary>Register a networking mod here.</summary>
    public static ISlingNetwork Network { get; set; }

    public static void ReceiveConfig(ushort id, SlingSettings settings)
    {
        // The conversion runs on the caller's thread; only the handling waits in the queue.
        GunConfig c = settings.ToConfig();
        Post(() => Net.OnConfig(id, c));
    }

    public static void ReceiveRope(ushort id, Vector3[] local)
    {
        // Null arrays are dropped before queuing; the array is queued by reference, not copied.
        if (local == null) return;
        Post(() => Net.OnRope(id, local));
    }

    public static void PlayerJoined() => Post(Net.PlayerJoined);

    private static readonly object Gate = new();
    private static readonly Queue<Action> Inbox = new();

    // Keeps a burst from stacking up without bound.
    private static void Post(Action a)
    {
        // Once 512 actions are waiting, further posts are dropped until Drain empties the queue.
        lock (Gate) { if (Inbox.Count < 512) Inbox.Enqueue(a); }
    }

    /// <summary>
    /// Each action is dequeued under the lock but run outside it, so a handler can Post without
    /// blocking. Anything posted during draining runs in the same call, and an exception is logged
    /// without stopping the rest.
    /// </summary>
    internal static void Drain()
    {
        while (true)
        {
            Action a;
            lock (Gate) a = Inbox.Count > 0 ? Inbox.Dequeue() : null;
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Main.LogOnce("net-inbox", e); }
        }
    }
}
