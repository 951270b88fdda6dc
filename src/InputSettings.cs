/// <summary>
/// The force-feedback support of a device, filled by DeviceFilter.QueryCapabilities.
/// </summary>
internal class InputSettings {

    /// <summary>
    /// All flags start false as C# field defaults, so a device never queried reports no effect
    /// support.
    /// </summary>
    public bool SupportsSine;
    public bool SupportsConstant;
    public bool SupportsSquare;
    public bool SupportsTriangle;
    public bool SupportsSawUp;
    public bool SupportsSawDown;
    public bool SupportsFriction;
    public bool SupportsDamper;
    public bool SupportsInertia;
    public bool SupportsRamp;
    public bool SupportsSpring;
    public bool SupportsCustom;
    public bool SupportsGain;
    public bool SupportsAutocenter;
    public bool SupportsRumble;
    /// <summary>
    /// A count rather than a flag; it stays 0 until filled.
    /// </summary>
    public int MaxEffects;
}
