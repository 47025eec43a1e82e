namespace ScreenshotTool;

public partial class MainWindow
{
    // The "don't show again" keys of the hiding toasts; the hide settings window can bring them back.
    public const string MuteBrowser = "hide-browser";
    public const string MuteFound = "hide-found";
    public const string MuteOffer = "hide-offer";
    public const string MuteTemplates = "hide-templates";
}
