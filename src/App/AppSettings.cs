/*
 * Bundles the Arabic flag, the export settings and a size that defaults to 1100 by 720.
 */
using SlidePress.Core;

namespace SlidePress.App;

internal sealed class AppSettings
{
    public bool Arabic { get; set; }
    public ExportSettings Export { get; set; } = new();
    public int Width { get; set; } = 1100;
    public int Height { get; set; } = 720;
}
