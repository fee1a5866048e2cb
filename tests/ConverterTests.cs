using System.Drawing;
using SlidePress.App;
using SlidePress.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Lang.Arabic is shared

namespace SlidePress.Tests;

// data/sample.pdf: 100 x 100 photos shown at 600 ppi (RGB, one with a soft mask, CMYK, Indexed, 16-bit
// gray, CalRGB, gray through a form), 1-bit at 576 ppi, gray at 300, 321 and 330 ppi, a flat graphic at
// 150 ppi. deck.pptx and report.docx hold a PNG photo; Office is the stand-in in stubs/.
public class ConverterTests
{
    internal static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slidepress-tests", Guid.NewGuid().ToString())).FullName;

    internal static string Data(string name) => Path.GetFullPath("data/" + name);

    internal static string Pages(int count)
    {
        var pdf = $"{Folder}/pages{count}.pdf";
        Qpdf.Run(["-q", "-sDEVICE=pdfwrite", "-sPAPERSIZE=letter", "-o", pdf, "-c", $"/Helvetica 24 selectfont 1 1 {count} {{ 72 720 moveto (Page ) show 3 string cvs show showpage }} for"], Folder, "gs");
        return pdf;
    }

    private static ConversionResult Convert(string input, Action<ExportSettings> set, string password = "")
    {
        var settings = new ExportSettings { RevealWhenDone = false, SaveNextToOriginal = false, OutputFolderPath = $"{Folder}/{Guid.NewGuid()}" };
        set(settings);
        return new Converter(settings, new WinPlatform(), password).Convert(input, _ => { });
    }

    private static string Text(ConversionResult result) => Qpdf.Run([result.Outputs[0], "-"], Folder, "pdftotext");

    private static List<(string Dict, byte[] Data)> Images(string pdf, string decodeLevel = "all")
    {
        var graph = PdfGraph.Load(pdf, Folder);
        return graph.DumpStreams(graph.ImageRefs, pdf, Folder, decodeLevel).Values
            .Select(s => ($"{s.Dict["/ColorSpace"]}{s.Dict["/SMask"]}{s.Dict["/Width"]} {s.Dict["/Filter"]}", File.ReadAllBytes(s.DataFile))).ToList();
    }

    private static IEnumerable<string> Pixels(string pdf) => Images(pdf).Select(i => System.Convert.ToBase64String(i.Data)).OrderBy(x => x);

    [Theory]
    [InlineData(QualityPreset.Original, "Pictures and vector content left untouched.")]
    [InlineData(QualityPreset.Print, "All 13 pictures pixel-identical; lossless packing only.")]
    [InlineData(QualityPreset.High, "9 pictures resized to 300 ppi without JPEG, 4 pictures untouched. Vectors untouched.")]
    public void LosslessPresets(QualityPreset preset, string note)
    {
        var result = Convert(Data("sample.pdf"), s => { s.Preset = preset; s.NeverLarger = false; });
        Assert.Equal(note, result.Notes.Single());
        Assert.DoesNotContain(Images(result.Outputs[0], "none"), i => i.Dict.EndsWith("/DCTDecode"));
        if (preset != QualityPreset.High) Assert.Equal(Pixels(Data("sample.pdf")), Pixels(result.Outputs[0]));
    }

    [Fact]
    public void LossyPresetsKeepMasksAndGraphicsLossless()
    {
        var result = Convert(Data("sample.pdf"), s => s.Preset = QualityPreset.Balanced);
        var custom = Convert(Data("sample.pdf"), s => { s.Preset = QualityPreset.Custom; s.CustomPpi = 200; s.CustomQuality = 0.2; });
        Assert.Equal("11 pictures downsampled, 2 pictures left as-is. Vectors untouched.", result.Notes.Single());
        Assert.Empty(new[] { "/DeviceCMYK25 /DCTDecode", "/DeviceGray50 /DCTDecode", "/DeviceGray100 /FlateDecode", "/DeviceRGB100 /FlateDecode" }
            .Except(Images(result.Outputs[0], "none").Select(i => i.Dict)));
        Assert.Contains(Images(custom.Outputs[0], "none"), i => i.Dict == "/DeviceCMYK33 /DCTDecode");
        Assert.True(custom.OutputBytes < result.OutputBytes && result.Reduction > 0.5);
    }

    [Fact]
    public void OutputsAreNamedPlacedAndReplaced()
    {
        File.Copy(Data("sample.pdf"), Folder + "/in.pdf");
        Assert.EndsWith("in (2).pdf", Convert(Folder + "/in.pdf", s => s.SaveNextToOriginal = true).Outputs[0]);
        for (var i = 0; i < 2; i++)
            Assert.EndsWith("out/in-small.pdf", Convert(Folder + "/in.pdf", s => { s.OutputFolderPath = Folder + "/out"; s.FileSuffix = "-small"; s.ExistingFilePolicy = ExistingFilePolicy.Replace; }).Outputs[0]);
        Assert.Single(Directory.GetFiles(Folder + "/out"));
    }

    [Theory]
    [InlineData(0.1, "9 pictures resized")] // high is the first preset that fits
    [InlineData(0.001, "The target of 1 KB was not reached")]
    public void TargetSize(double megabytes, string note) =>
        Assert.StartsWith(note, Convert(Data("sample.pdf"), s => { s.Preset = QualityPreset.TargetSize; s.TargetSizeMb = megabytes; }).Notes[0]);

    [Fact]
    public void NeverLarger()
    {
        // A JPEG-only file that qpdf already packed cannot get smaller.
        var jpeg = Convert(Data("sample.pdf"), s => s.Preset = QualityPreset.Minimum).Outputs[0];
        var kept = Convert(jpeg, s => s.Preset = QualityPreset.Print);
        Assert.Equal((kept.InputBytes, "Compression would not make this file smaller; the original content was kept."), (kept.OutputBytes, kept.Notes[0]));
        Assert.Contains("pixel-identical", Convert(jpeg, s => { s.Preset = QualityPreset.Print; s.NeverLarger = false; }).Notes[0]);
    }

    [Fact]
    public void StripAndPassword()
    {
        var output = Convert(Data("sample.pdf"), s => s.StripMetadata = true, "pw").Outputs[0];
        Assert.Throws<ConversionException>(() => Qpdf.Run(["--check", output], Folder));
        Assert.DoesNotContain("/Title", Qpdf.Run(["--password=pw", "--json=2", "--json-key=qpdf", output], Folder));
    }

    [Fact]
    public void PageSelection()
    {
        var result = Convert(Pages(10), s => s.PageRange = "1-3, 5, 8-");
        Assert.Equal("Page 1Page 2Page 3Page 5Page 8Page 9Page 10", Text(result).Replace("\n", "").Replace("\f", ""));
        Assert.Throws<ConversionException>(() => Convert(result.Outputs[0], s => s.PageRange = "9"));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("5-3, 4 -", "3 4")]
    [InlineData("1,,2", "!")]
    [InlineData("5-3", "!")]
    public void PageRanges(string range, string? pages)
    {
        try { Assert.Equal(pages, Converter.ParsePages(range, 5) is { } p ? string.Join(" ", p) : null); }
        catch (ConversionException) { Assert.Equal("!", pages); }
    }

    [Fact]
    public void PresentationWithOriginalsRestored()
    {
        var result = Convert(Data("deck.pptx"), s => s.Preset = QualityPreset.Print);
        Assert.Equal(("1 picture restored from the originals.", "/DeviceRGB160 /FlateDecode"), (result.Notes[0], Images(result.Outputs[0], "none")[0].Dict));
        Assert.Equal("First slide text\n\n\fSecond slide text\n\n\f", Text(result));
        Assert.EndsWith("/DCTDecode", Images(Convert(Data("deck.pptx"), s => { s.Preset = QualityPreset.Print; s.RestoreOriginalImages = false; }).Outputs[0], "none")[0].Dict);
        Assert.StartsWith("/DeviceGray", Images(Convert(Data("deck.pptx"), s => s.Grayscale = true).Outputs[0])[0].Dict);
    }

    [Fact]
    public void DocumentAndPptx()
    {
        Assert.StartsWith("Report heading", Text(Convert(Data("report.docx"), s => { })));
        Assert.EndsWith("deck.pptx", Convert(Data("deck.pptx"), s => s.Format = OutputFormat.Pptx).Outputs[0]);
        Assert.Throws<ConversionException>(() => Convert(Data("sample.pdf"), s => s.Format = OutputFormat.Pptx));
        Assert.Throws<ConversionException>(() => Convert(Folder + "/notes.xyz", s => { }));
    }

    [Fact]
    public void PngPerPage()
    {
        var outputs = Convert(Pages(3), s => s.Format = OutputFormat.Png).Outputs;
        Assert.Equal(["pages3-1.png", "pages3-2.png", "pages3-3.png"], outputs.Select(Path.GetFileName));
        Assert.Equal(new Size(1700, 2200), new Bitmap(outputs[0]).Size);
        Assert.Equal(new Size(612, 792), new Bitmap(Convert(Data("sample.pdf"), s => { s.Format = OutputFormat.Png; s.ImageDpi = 72; }).Outputs.Single()).Size);
    }

    [Theory]
    [InlineData(OutputFormat.Jpeg)]
    [InlineData(OutputFormat.Heic)]
    public void Quality(OutputFormat format)
    {
        var files = new[] { 0.2, 0.9 }.Select(q => File.ReadAllBytes(Convert(Data("sample.pdf"), s => { s.Format = format; s.ImageQuality = q; s.ImageDpi = 50; }).Outputs.Single())).ToList();
        Assert.True(files[0].Length < files[1].Length);
        if (format == OutputFormat.Heic) Assert.Equal("ftypheic", System.Text.Encoding.ASCII.GetString(files[0], 4, 8));
    }

    [Theory]
    [InlineData(OutputFormat.Png)]
    [InlineData(OutputFormat.Tiff)]
    public void Transparent(OutputFormat format)
    {
        var page = new Bitmap(Convert(Data("sample.pdf"), s => { s.Format = format; s.TransparentBackground = true; }).Outputs.Single());
        Assert.Equal((0, 255), (page.GetPixel(1000, 1000).A, page.GetPixel(10, 2190).A));
    }

    [Fact]
    public void TextAndPresentationPages()
    {
        Assert.Equal("Page 2\n\n\f", File.ReadAllText(Convert(Pages(3), s => { s.Format = OutputFormat.Txt; s.PageRange = "2"; }).Outputs.Single()));
        Assert.Equal(["deck-1.jpg", "deck-2.jpg"], Convert(Data("deck.pptx"), s => s.Format = OutputFormat.Jpeg).Outputs.Select(Path.GetFileName));
    }
}
