namespace ScreenshotTool.Settings;

/// <summary>
/// One Beautify look: the frame line, shadow, space, rounded corners, backdrop and canvas shape
/// (the constants are BeautifyWindow's). Saved in the settings as the user's own look.
/// </summary>
public class BeautifyLook
{
    public int Line { get; set; }
    public int LineWidth { get; set; } = 1;
    public bool Shadow { get; set; }
    public int Space { get; set; }
    public double Radius { get; set; }
    public int Background { get; set; }
    public int Shape { get; set; }

    /// <summary>True when baking would leave the image exactly as it is.</summary>
    public bool IsPlain => Line == 0 && !Shadow && Space <= 0 && Radius <= 0 && Shape == 0;

    public BeautifyLook Copy() => (BeautifyLook)MemberwiseClone();
}
