/*
 * Lets the player fit the sling of whichever gun they hold, using a BoneMenu page of controls that
 * edit that gun's stored setup. Update polls the hands at most every 0.25 s of unscaled time; when
 * the held gun changes it records the gun's barcode and loads its stored setup into the controls.
 * Each control's callback runs Change, then ApplyTo: the stored setup is cloned, edited, written
 * back through GunStore.Set, and Refresh rescans slings and sends the change for every sling with
 * that barcode. Edits are ignored while Edit Mode is off or no barcode is known.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace OpenSling;

/// <summary>
/// Fitting a sling to the held gun with menu sliders. Length is the strap's
/// length; the rest are offsets for swivels that don't line up with the model.
/// </summary>
internal static class EditMode
{
    /// <summary>
    /// Set only by the Edit Mode toggle; Change refuses every edit while it is false.
    /// </summary>
    internal static bool On;
    /// <summary>
    /// The sling on the held gun, or null; looked up again on every poll, even when the gun is
    /// unchanged.
    /// </summary>
    internal static Sling Held;

    /// <summary>
    /// Last gun seen in a hand; compared by Pointer so that holding the same gun does not reload
    /// the controls.
    /// </summary>
    private static Gun _heldGun;
    /// <summary>
    /// Unscaled time of the next hand check; setting it to 0 makes the next Update check at once.
    /// </summary>
    private static float _nextCheck;
    private static FunctionElement _label;
    private static EnumElement _mode, _style, _swivels, _attach;
    private static FloatElement _frontForward, _frontUp, _backForward, _backUp, _length, _width, _rollF, _rollB;
    /// <summary>
    /// Empty means there is no gun to edit, so Change and ResetHeld return without doing anything.
    /// </summary>
    private static string _heldBarcode = "";

    internal static void Build(Page root)
    {
        root.CreateBool("Edit Mode", Color.cyan, false, v =>
        {
            On = v;
            // Forces a hand check on the next Update instead of waiting up to 0.25 s, so the label
            // and controls catch up as soon as the mode is turned on.
            _nextCheck = 0f;
        });
        var page = root.CreatePage("Edit Held Gun", Color.cyan);
        // Pressing the label also forces an immediate recheck.
        _label = page.CreateFunction("Gun: (hold one)", Color.white, () => _nextCheck = 0f);
        _mode = page.CreateEnum("Sling On This Gun", Color.green, SlingMode.Auto,
            v => Change(c => c.Mode = (SlingMode)v));
        _style = page.CreateEnum("Style", Color.yellow, SlingStyle.Default,
            v => Change(c => c.Style = (SlingStyle)v));
        // The arguments are start value, step, minimum and maximum; the ranges here match the
        // clamps in GunConfig.Sanitize, so a slider value is never clamped again when it is
        // stored.
        _frontForward = page.CreateFloat("Front Forward/Back", Color.green, 0f, 0.01f, -0.5f, 0.5f,
            v => Change(c => c.FrontForward = v));
        _frontUp = page.CreateFloat("Front Up/Down", Color.green, 0f, 0.005f, -0.3f, 0.3f,
            v => Change(c => c.FrontUp = v));
        _backForward = page.CreateFloat("Back Forward/Back", Color.red, 0f, 0.01f, -0.5f, 0.5f,
            v => Change(c => c.BackForward = v));
        _backUp = page.CreateFloat("Back Up/Down", Color.red, 0f, 0.005f, -0.3f, 0.3f,
            v => Change(c => c.BackUp = v));
        _length = page.CreateFloat("Sling Length", Color.magenta, 1f, 0.05f, 0.3f, 4f,
            v => Change(c => c.Length = v));
        _width = page.CreateFloat("Sling Width (m)", Color.magenta, GunConfig.DefaultWidth, 0.002f, 0.012f, 0.07f,
            v => Change(c => c.Width = v));
        _swivels = page.CreateEnum("Swivels Shown", Color.gray, SwivelShow.Both,
            v => Change(c => c.Show = (SwivelShow)v));
        _attach = page.CreateEnum("Tied To", Color.gray, SlingAttach.Both,
            v => Change(c => c.Attach = (SlingAttach)v));
        // Steps of 15 degrees across -180 to 180, the same range that Sanitize allows.
        _rollF = page.CreateFloat("Front Rotation (deg)", Color.green, 0f, 15f, -180f, 180f,
            v => Change(c => c.RollFront = v));
        _rollB = page.CreateFloat("Back Rotation (deg)", Color.red, 0f, 15f, -180f, 180f,
            v => Change(c => c.RollBack = v));
        page.CreateFunction("Reset This Gun", Color.red, ResetHeld);
    }

    private static Gun HeldGun()
    {
        try
        {
            // The right hand is checked first, so when both hands hold guns the right-hand gun is
            // the one edited.
            var g = Player.GetComponentInHand<Gun>(Player.RightHand);
            return g != null ? g : Player.GetComponentInHand<Gun>(Player.LeftHand);
        }
        catch { return null; }
    }

    internal static void Update()
    {
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 0.25f;
        var g = HeldGun();
        // Same gun as last time: only Held is refreshed, and the controls keep their current
        // values.
        if (g != null && _heldGun != null && g.Pointer == _heldGun.Pointer) { Held = SlingManager.Find(g); return; }
        _heldGun = g;
        Held = g != null ? SlingManager.Find(g) : null;
        // Cleared before Describe runs, so if Describe fails the controls stop editing the
        // previous gun.
        _heldBarcode = "";
        if (g != null && SlingManager.Describe(g, out var barcode, out var name, out _))
        {
            _heldBarcode = barcode;
            SetLabel("Gun: " + name);
            // GunStore.Get returns a fresh default GunConfig for a barcode with nothing saved, so
            // an unsaved gun shows default values.
            Show(GunStore.Get(barcode));
        }
        else SetLabel("Gun: (hold one)");
    }

    private static void SetLabel(string text)
    {
        try { if (_label != null) _label.ElementName = text; } catch { }
    }

    private static void Show(GunConfig c)
    {
        try
        {
            if (_mode != null) _mode.Value = c.Mode;
            if (_style != null) _style.Value = c.Style;
            if (_frontForward != null) _frontForward.Value = c.FrontForward;
            if (_frontUp != null) _frontUp.Value = c.FrontUp;
            if (_backForward != null) _backForward.Value = c.BackForward;
            if (_backUp != null) _backUp.Value = c.BackUp;
            if (_length != null) _length.Value = c.Length;
            if (_width != null) _width.Value = c.Width;
            if (_rollF != null) _rollF.Value = c.RollFront;
            if (_swivels != null) _swivels.Value = c.Show;
            if (_attach != null) _attach.Value = c.Attach;
            if (_rollB != null) _rollB.Value = c.RollBack;
        }
        catch (Exception e) { Main.LogOnce("edit-show", e); }
    }

    /// <summary>Only the gun you're holding, and only while Edit Mode is on.</summary>
    private static void Change(Action<GunConfig> edit)
    {
        if (!On || string.IsNullOrEmpty(_heldBarcode)) return;
        ApplyTo(_heldBarcode, edit);
    }

    /// <summary>Edit a saved setup by barcode.</summary>
    internal static void ApplyTo(string barcode, Action<GunConfig> edit)
    {
        // Edits a clone, not the stored object that Get may return. Set then sanitizes the clone
        // and removes the entry if the result equals the defaults.
        var c = GunStore.Get(barcode).Clone();
        edit(c);
        GunStore.Set(barcode, c);
        Refresh(barcode);
    }

    private static void ResetHeld()
    {
        if (string.IsNullOrEmpty(_heldBarcode)) return;
        GunStore.Reset(_heldBarcode);
        // The controls are set to a new GunConfig because that is what Get now returns for this
        // barcode.
        Show(new GunConfig());
        Refresh(_heldBarcode);
    }

    internal static void Refresh(string barcode)
    {
        // Rescan runs first so that a Mode change (for example to Always or Never) has already
        // added or removed slings before the configs go out.
        SlingManager.Rescan();
        // The change goes out from the owner of each sling with this barcode.
        foreach (var s in SlingManager.All) if (s.Barcode == barcode) Net.ConfigChanged(s);
        // Making a gun a sling gun this edit (Always) has to take effect now.
        if (_heldGun != null) SlingManager.Ensure(_heldGun);
    }
}
