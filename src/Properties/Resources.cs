/*
 * Builds a fresh Icon from the embedded resource stream on every read.
 */
using System.Drawing;

namespace SlidePress.Properties;

internal static class Resources
{
    // a blank placeholder
    internal static Icon AppIcon => new(typeof(Resources).Assembly.GetManifestResourceStream("SlidePress.AppIcon.ico")!);
}
