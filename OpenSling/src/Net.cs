using UnityEngine;

namespace OpenSling;

/// <summary>
/// The thin layer between the sling and the network. Everything here asks the
/// network layer and quietly does nothing when it isn't there.
/// </summary>
internal static class Net
{
    private static readonly Dictionary<ushort, GunConfig> RemoteConfigs = new();
    private static float _nextConfigResend;

    /// <summary>What the owner of this gun said about its sling.</summary>
    internal static GunConfig RemoteConfig(ushort id)
        => RemoteConfigs.TryGetValue(id, out var c) ? c : null;

    private static ISlingNetwork Link => SlingNet.Network;

    /// <summary>A networking module has registered.</summary>
    internal static bool FusionAvailable => Link != null;

    internal static bool InServer
    {
        get { try { return Link != null && Link.InServer; } catch { return false; } }
    }

    /// <summary>Give the gun an id, or let go of one that's gone.</summary>
    internal static void Attach(Sling s) => Refresh(s);

    internal static void Refresh(Sling s)
    {
        var link = Link;
        // With no network layer every sling is local and owned here.
        if (link == null) { s.Networked = false; s.IsOwner = true; return; }
        bool wasOwner = s.IsOwner, wasNet = s.Networked;
        ushort oldId = s.EntityId;
        ushort id = 0;
        bool owner = true;
        bool found;
        try { found = link.TryEntity(s.Gun, out id, out owner); }
        catch { found = false; }
        if (!found) { s.Networked = false; s.IsOwner = true; return; }
        s.Networked = true;
        s.EntityId = id;
        s.IsOwner = owner;
        // Owning it later (a pickup transferred ownership) means this copy was
        // never sent; send it once rather than waiting for the next edit.
        if (owner && (!wasOwner || !wasNet || oldId != id)) ConfigChanged(s);
        // A non-owner takes the owner's last sent setup, applied only if it differs, to avoid
        // needless rebuilds.
        if (!owner && RemoteConfigs.TryGetValue(id, out var c) && !Same(c, s.Config))
            s.Apply(c);
    }

    /// <summary>
    /// Exact float comparison is fine here: both sides went through Sanitize, and any difference
    /// just means one more Apply.
    /// </summary>
    private static bool Same(GunConfig a, GunConfig b)
        => a.Mode == b.Mode && a.Style == b.Style
        && a.FrontForward == b.FrontForward && a.FrontUp == b.FrontUp
        && a.BackForward == b.BackForward && a.BackUp == b.BackUp
        && a.Length == b.Length && a.Width == b.Width && a.RollFront == b.RollFront && a.RollBack == b.RollBack
        && a.Swivels == b.Swivels && a.HideFront == b.HideFront && a.HideBack == b.HideBack
        && a.Attach == b.Attach;

    // --- sending ----------------------------------------------------------

    internal static void ConfigChanged(Sling s)
    {
        if (!InServer || !s.Networked || !s.IsOwner) return;
        // Sends the stored setup for the barcode, not the sling's own copy, so the saved file is
        // what others see.
        try { Link.SendConfig(s.EntityId, SlingSettings.From(GunStore.Get(s.Barcode))); }
        catch (Exception e) { Main.LogOnce("send-config", e); }
    }

    /// <summary>Ten times a second at the most, and only when it moved: a sling
    /// that's still doesn't cost anything.</summary>
    internal static void SendRope(Sling s)
    {
        if (!s.Networked || !s.IsOwner || Time.time < s.NextSend || !InServer) return;
        // The send slot is used up even when nothing moved, keeping the check itself to ten times
        // a second.
        s.NextSend = Time.time + 0.1f;
        bool moved = false;
        var local = new Vector3[Sling.N];
        for (int i = 0; i < Sling.N; i++)
        {
            // Points go out relative to the gun, so receivers place them on their own copy of it
            // wherever it is.
            local[i] = s.T.InverseTransformPoint(s.P[i]);
            // A point counts as moved past 2 mm, compared as squared distances to skip a square
            // root.
            if ((local[i] - s.SentLocal[i]).sqrMagnitude > 0.002f * 0.002f) moved = true;
        }
        if (!moved) return;
        // The baseline changes only when sent, so a slow drift still goes out once it totals 2 mm.
        Array.Copy(local, s.SentLocal, Sling.N);
        try { Link.SendRope(s.EntityId, local); }
        catch (Exception e) { Main.LogOnce("send-rope", e); }
    }

    // --- receiving --------------------------------------------------------

    internal static void Tick()
    {
        if (Link == null) return;
        if (!InServer)
        {
            // Leaving a server forgets other players' setups so they can't apply in a later
            // session.
            if (RemoteConfigs.Count > 0) RemoteConfigs.Clear();
            return;
        }
        SlingNet.Drain();
        // Our guns' settings go out again every ten seconds.
        if (Time.unscaledTime >= _nextConfigResend)
        {
            _nextConfigResend = Time.unscaledTime + 10f;
            // The periodic resend covers players who missed a config message.
            foreach (var s in SlingManager.All) ConfigChanged(s);
        }
    }

    /// <summary>
    /// Zero makes the next Tick resend every owned setup at once, so a joining player gets them.
    /// </summary>
    internal static void PlayerJoined() => _nextConfigResend = 0f;

    internal static void OnConfig(ushort id, GunConfig c)
    {
        // Remote data is sanitized before storing or applying, like a config file.
        c.Sanitize();
        // Stored even with no matching sling yet, so Refresh can apply it once the gun gets an id.
        RemoteConfigs[id] = c;
        var s = SlingManager.FindByEntity(id);
        if (s != null && !s.IsOwner)
        {
            // Off on the owner's copy: a rescan takes the sling away.
            if (c.Mode == SlingMode.Never) { SlingManager.Rescan(); return; }
            s.Apply(c);
        }
    }

    internal static void OnRope(ushort id, Vector3[] local)
    {
        var s = SlingManager.FindByEntity(id);
        if (s == null || s.IsOwner) return;
        // A short array is dropped whole; extra points past Sling.N are ignored.
        if (local.Length < Sling.N) return;
        for (int i = 0; i < Sling.N; i++)
        {
            var v = local[i];
            if (!float.IsFinite(v.x) || !float.IsFinite(v.y) || !float.IsFinite(v.z)
                || v.sqrMagnitude > 25f) return;
        }
        Array.Copy(local, s.RemoteLocal, Sling.N);
        s.RemoteTime = Time.time;
    }
}
