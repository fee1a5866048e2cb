using static SlidePress.Core.PdfEngine;

namespace SlidePress.Core;

public sealed class ExportSettings
{
    public OutputFormat Format { get; set; }
    public QualityPreset Preset { get; set; } = QualityPreset.High;
    public double CustomPpi { get; set; } = 150;
    public double CustomQuality { get; set; } = 0.75;
    public double TargetSizeMb { get; set; } = 10;
    public bool RestoreOriginalImages { get; set; } = true;
    public bool NeverLarger { get; set; } = true;
    public bool Grayscale { get; set; }
    public bool StripMetadata { get; set; }
    public string PageRange { get; set; } = "";
    public double ImageDpi { get; set; } = 200;
    public double ImageQuality { get; set; } = 0.9;
    public bool TransparentBackground { get; set; }
    public bool SaveNextToOriginal { get; set; } = true;
    public string OutputFolderPath { get; set; } = "";
    public string FileSuffix { get; set; } = "";
    public ExistingFilePolicy ExistingFilePolicy { get; set; }
    public bool RevealWhenDone { get; set; } = true;
}

public enum OutputFormat { Pdf, Png, Jpeg, Tiff, Heic, Pptx, Txt }

public static class OutputFormats
{
    public static OutputFormat? FromId(string id) => FromId<OutputFormat>(id, 7);

    // as pdftocairo names its files
    public static string Extension(this OutputFormat format) =>
        format switch { OutputFormat.Jpeg => "jpg", OutputFormat.Tiff => "tif", _ => Id(format) };

    internal static string Id(Enum value) => value.ToString().ToLowerInvariant();

    internal static T? FromId<T>(string id, int count) where T : struct, Enum =>
        Enum.GetValues(typeof(T)).Cast<T?>().Take(count).FirstOrDefault(v => Id(v!) == id);
}

public enum QualityPreset { Original, Print, High, Balanced, Screen, Minimum, Custom, TargetSize }

public static class QualityPresets
{
    public static QualityPreset? FromId(string id) => OutputFormats.FromId<QualityPreset>(id, 6);

    public static IEnumerable<QualityPreset> Named => Enum.GetValues(typeof(QualityPreset)).Cast<QualityPreset>().Take(6);

    public static ImagePolicy Policy(this QualityPreset preset, ExportSettings settings) => preset switch
    {
        QualityPreset.Original => new ImagePolicy.Untouched(),
        QualityPreset.Print => new ImagePolicy.Lossless(null),
        QualityPreset.High => new ImagePolicy.Lossless(300),
        QualityPreset.Balanced => new ImagePolicy.Lossy(new(150, 0.75)),
        QualityPreset.Screen => new ImagePolicy.Lossy(new(96, 0.60)),
        QualityPreset.Minimum => new ImagePolicy.Lossy(new(72, 0.40)),
        _ => new ImagePolicy.Lossy(new(settings.CustomPpi, settings.CustomQuality)),
    };
}

public sealed record ImageCompression(double Ppi, double Quality);

public enum ExistingFilePolicy { KeepBoth, Replace }

public sealed class ConversionException(string message) : Exception(message);

public static class FileSize
{
    public static string Format(long bytes) =>
        bytes < 1048576 ? $"{(bytes + 512) / 1024} KB" : (bytes / 1048576.0).ToString("0.0 MB", System.Globalization.CultureInfo.InvariantCulture);
}
