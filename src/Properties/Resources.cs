using System.Drawing;

namespace SlidePress.Properties;

internal static class Resources
{
    /// <summary>The window icon, a blank placeholder embedded in the assembly.</summary>
    internal static Icon AppIcon => new(typeof(Resources).Assembly.GetManifestResourceStream("SlidePress.AppIcon.ico")!);
}
