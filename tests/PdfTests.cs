using SlidePress.App;
using SlidePress.Core;
using Xunit;
using static SlidePress.Tests.TestPdf;

namespace SlidePress.Tests;

public class PdfTests
{
    private static List<string> Pixels(string pdf) => Images(pdf).Select(i => System.Convert.ToBase64String(i.Data)).OrderBy(x => x).ToList();

    [Theory]
    [InlineData(QualityPreset.Original, "left untouched")]
    [InlineData(QualityPreset.Print, "All 6 pictures pixel-identical")]
    public void OriginalAndPrintKeepEveryPixel(QualityPreset preset, string note)
    {
        var input = Sample();
        var result = Convert(input, s => s.Preset = preset);
        Assert.Equal(Pixels(input), Pixels(result.Outputs[0]));
        Assert.Contains(note, result.Notes[0]);
    }

    [Fact]
    public void HighResizesLosslesslyAbove300Ppi()
    {
        var result = Convert(Sample(), s => { });
        Assert.Equal("4 pictures resized to 300 ppi without JPEG, 2 pictures untouched. Vectors untouched.", result.Notes[0]);
        Assert.Equal([150, 150, 150, 150, 300, 300], Images(result.Outputs[0]).Select(i => PdfGraph.Int(i.Dict["/Width"])).OrderBy(w => w));
        Assert.DoesNotContain(Images(result.Outputs[0], "none"), i => i.Dict["/Filter"]!.ToString() == "/DCTDecode");
    }

    [Fact]
    public void LossyPresetsDownsampleToJpegButKeepMasksAndGraphicsLossless()
    {
        var input = Sample();
        var result = Convert(input, s => s.Preset = QualityPreset.Balanced);
        var images = Images(result.Outputs[0], "none").ToDictionary(i => PdfGraph.Str(i.Dict["/ColorSpace"]) + i.Dict["/SMask"] + PdfGraph.Int(i.Dict["/Width"]), i => i.Dict["/Filter"]!.ToString());
        Assert.Equal("/DCTDecode", images["/DeviceCMYK75"]);
        Assert.Equal("/DCTDecode", images["/DeviceGray75"]);
        Assert.Equal("/FlateDecode", images["/DeviceGray300"]); // the soft mask
        Assert.Equal("/FlateDecode", images["/DeviceRGB300"]); // the flat graphic
        Assert.True(result.Reduction > 0.5);
        Assert.StartsWith("4 pictures downsampled", result.Notes[0]);
    }

    [Fact]
    public void CustomPpiAndJpegQuality()
    {
        var input = Sample();
        var sizes = new[] { 0.9, 0.2 }.Select(q => Convert(input, s => { s.Preset = QualityPreset.Custom; s.CustomPpi = 200; s.CustomQuality = q; }).OutputBytes).ToList();
        Assert.True(sizes[1] < sizes[0]);
        Assert.Contains(Images(input.Replace(".pdf", " (2).pdf")), i => PdfGraph.Int(i.Dict["/Width"]) == 100);
    }

    [Fact]
    public void OutputsAreNamedPlacedAndReplaced()
    {
        var input = Sample();
        var folder = Path.Combine(Path.GetDirectoryName(input)!, "out");
        Assert.Equal(input, Convert(input, s => { }).Outputs[0].Replace(" (2)", ""));
        Assert.EndsWith("sample (2).pdf", Convert(input, s => { }).Outputs[0].Replace(" (3)", " (2)"));
        Assert.Equal(Path.Combine(folder, "sample-small.pdf"), Convert(input, s => { s.SaveNextToOriginal = false; s.OutputFolderPath = folder; s.FileSuffix = "-small"; }).Outputs[0]);
        Assert.Equal(Path.Combine(folder, "sample-small.pdf"), Convert(input, s => { s.SaveNextToOriginal = false; s.OutputFolderPath = folder; s.FileSuffix = "-small"; s.ExistingFilePolicy = ExistingFilePolicy.Replace; }).Outputs[0]);
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void SeveralFilesGoOnAfterAFailure()
    {
        var broken = Path.Combine(Folder, "broken.pdf");
        File.WriteAllText(broken, "not a pdf");
        Assert.Equal(1, Cli.Run([Sample(), broken, Sample()]));
        Assert.Throws<ConversionException>(() => Convert(broken, s => { }));
    }
}
