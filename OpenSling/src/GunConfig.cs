using System.Text.Json.Serialization;
using UnityEngine;

namespace OpenSling;

/// <summary>How a gun gets its sling.</summary>
public enum SlingMode
{
    /// <summary>Default: gets one only if it had one, or (with Auto Sling on) is a long gun.</summary>
    Auto = 0,
    /// <summary>Never gets one.</summary>
    Never = 1,
    /// <summary>Always gets one.</summary>
    Always = 2
}

/// <summary>
/// One gun's sling setup.
/// </summary>
internal sealed class GunConfig
{
    /// <summary>
    /// Also the fallback for a non-finite width and the default the width slider starts at.
    /// </summary>
    public const float DefaultWidth = 0.032f;

    public SlingMode Mode { get; set; } = SlingMode.Auto;
    public SlingStyle Style { get; set; } = SlingStyle.Default;

    /// <summary>Front swivel and its strap end: metres along the barrel and up off the top
    /// of it.</summary>
    public float FrontForward { get; set; }
    public float FrontUp { get; set; }

    /// <summary>Same for the back one.</summary>
    public float BackForward { get; set; }
    public float BackUp { get; set; }

    /// <summary>Strap length in metres when hanging loose.</summary>
    public float Length { get; set; } = 1.0f;

    /// <summary>Width across, metres (2-inch webbing is 0.032).</summary>
    public float Width { get; set; } = DefaultWidth;

    /// <summary>Which swivels show.</summary>
    public bool Swivels { get; set; } = true;
    public bool HideFront { get; set; }
    public bool HideBack { get; set; }

    /// <summary>Turn an end strap around its axis (degrees), for how it lies.</summary>
    public float RollFront { get; set; }
    public float RollBack { get; set; }

    /// <summary>Which end is tied on: both, or only one end (the strap hangs then,
    /// instead of winding around the gun).</summary>
    public SlingAttach Attach { get; set; } = SlingAttach.Both;

    [JsonIgnore]
    public bool ShowFront => Swivels && !HideFront && Attach != SlingAttach.BackOnly;
    [JsonIgnore]
    public bool ShowBack => Swivels && !HideBack && Attach != SlingAttach.FrontOnly;

    /// <summary>The swivel setting as one picker value instead of two checkboxes.</summary>
    [JsonIgnore]
    public SwivelShow Show
    {
        // Swivels off wins over the two hide flags; hiding both ends reads as None too, so a
        // config with both hidden shows None without changing the flags.
        get => !Swivels ? SwivelShow.None
            : HideFront && HideBack ? SwivelShow.None
            : HideFront ? SwivelShow.BackOnly
            : HideBack ? SwivelShow.FrontOnly
            : SwivelShow.Both;
        set
        {
            // Writing a value resets both hide flags, so None leaves HideFront and HideBack false
            // with Swivels false.
            Swivels = value != SwivelShow.None;
            HideFront = value == SwivelShow.BackOnly;
            HideBack = value == SwivelShow.FrontOnly;
        }
    }

    /// <summary>
    /// A shallow copy is enough: every member is a value type or enum.
    /// </summary>
    public GunConfig Clone() => (GunConfig)MemberwiseClone();

    /// <summary>
    /// Length and Width compare with a tolerance because slider steps accumulate float error; the
    /// rest must match exactly.
    /// </summary>
    public bool IsDefault => Mode == SlingMode.Auto && Style == SlingStyle.Default
        && FrontForward == 0f && FrontUp == 0f && BackForward == 0f && BackUp == 0f
        && Mathf.Abs(Length - 1f) < 0.0001f && Mathf.Abs(Width - DefaultWidth) < 0.0001f
        && RollFront == 0f && RollBack == 0f
        && Swivels && !HideFront && !HideBack && Attach == SlingAttach.Both;

    /// <summary>Clamped to sane values; a config file isn't trustworthy.</summary>
    public void Sanitize()
    {
        // Float.IsFinite rejects NaN and plus/minus infinity, and Clamp(NaN) comes back unchanged,
        // so a NaN in a config file would otherwise reach the rope and put it through the roof.
        static float C(float v, float lo, float hi, float d) =>
            float.IsFinite(v) ? Mathf.Clamp(v, lo, hi) : d;
        // These ranges match the Edit Mode slider bounds, so a sanitized config always fits back
        // into the menu.
        FrontForward = C(FrontForward, -0.5f, 0.5f, 0f);
        FrontUp = C(FrontUp, -0.3f, 0.3f, 0f);
        BackForward = C(BackForward, -0.5f, 0.5f, 0f);
        BackUp = C(BackUp, -0.3f, 0.3f, 0f);
        Length = C(Length, 0.3f, 4f, 1f);
        Width = C(Width, 0.012f, 0.07f, DefaultWidth);
        RollFront = C(RollFront, -180f, 180f, 0f);
        RollBack = C(RollBack, -180f, 180f, 0f);
        // A numeric enum from JSON is not checked by the deserializer, so an out-of-range number
        // is reset here.
        if (!System.Enum.IsDefined(typeof(SlingStyle), Style)) Style = SlingStyle.Default;
        if (!System.Enum.IsDefined(typeof(SlingMode), Mode)) Mode = SlingMode.Auto;
        if (!System.Enum.IsDefined(typeof(SlingAttach), Attach)) Attach = SlingAttach.Both;
    }
}
