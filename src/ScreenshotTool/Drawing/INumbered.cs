namespace ScreenshotTool.Drawing;

/// <summary>An annotation that can carry a step number (a numbered note or callout).</summary>
public interface INumbered
{
    bool IsNumbered { get; }
    int Number { get; set; }
}

/// <summary>Where the number badge sits on a numbered shape's box; None = no badge spot saved.</summary>
public enum BadgeSpot
{
    None,
    Auto,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}

/// <summary>What "create from paragraphs" makes of each paragraph.</summary>
public enum ParagraphAnnotationType
{
    Text,
    Callout,
}
