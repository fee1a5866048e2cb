using System.Text.Json.Nodes;
using SlidePress.App;
using SlidePress.Core;
using Xunit;
using static SlidePress.Tests.TestPdf;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Lang.Arabic is shared

namespace SlidePress.Tests;

public class RulesTests
{
    [Theory]
    [InlineData(321, 0)] // within 8 % of the 300 ppi ceiling: left alone
    [InlineData(330, 1)]
    public void LosslessCeilingSkipsNearTies(int size, int downsampled)
    {
        var input = Write("near.pdf", 1, null, Image("/DeviceRGB", size, Noise(size * size * 3), 72));
        var report = PdfEngine.Process(input, input + ".out", new() { Policy = new PdfEngine.ImagePolicy.Lossless(300) }, Folder, new WinPlatform());
        Assert.Equal(downsampled, report.Downsampled);
    }

    [Fact]
    public void PlacementFollowsMatricesAndForms()
    {
        var input = Write("placed.pdf", 1, "q 2 0 0 2 0 0 cm q 18 0 0 36 0 0 cm /I0 Do Q Q q 0.5 0 0 0.5 0 0 cm /I1 Do Q",
            Image("/DeviceGray", 300, Noise(90000), 0),
            ("/Subtype /Form /BBox [0 0 1000 1000] /Matrix [4 0 0 4 0 0]", Latin1.GetBytes("q 72 0 0 72 0 0 cm /I2 Do Q"), 0),
            Image("/DeviceGray", 300, Noise(90000), 0));
        var placed = Placement.Scan(PdfGraph.Load(input, Folder), input, Folder);
        Assert.Equal(new Dictionary<string, double> { ["5 0 R"] = 300, ["7 0 R"] = 150 }, placed);
    }

    [Theory]
    [InlineData("/DeviceGray", 1, new byte[] { 0b10000000 }, new byte[] { 255, 0 })]
    [InlineData("/DeviceGray", 4, new byte[] { 0xF0 }, new byte[] { 255, 0 })]
    [InlineData("/DeviceGray", 16, new byte[] { 0xAB, 0xCD, 0x12, 0x34 }, new byte[] { 0xAB, 0x12 })]
    [InlineData("[/Indexed /DeviceRGB 1 <FF000000FF00>]", 8, new byte[] { 1, 0 }, new byte[] { 0, 255, 0, 255, 0, 0 })]
    [InlineData("[/CalRGB << /WhitePoint [1 1 1] >>]", 8, new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 1, 2, 3, 4, 5, 6 })]
    [InlineData("/DeviceGray /Decode [1 0]", 8, new byte[] { 1, 2 }, null)]
    public void ImageCodecDecodesSpacesAndDepths(string space, int bits, byte[] data, byte[]? pixels)
    {
        var input = Write("codec.pdf", 1, null, ($"/Subtype /Image /Width 2 /Height 1 /ColorSpace {space} /BitsPerComponent {bits}", data, 0));
        var graph = PdfGraph.Load(input, Folder);
        var (dict, file) = graph.DumpStreams(graph.ImageRefs, input, Folder, "all").Values.Single();
        Assert.Equal(pixels, ImageCodec.Decode(dict, file, graph, new WinPlatform(), new Dictionary<string, string>())?.Image.Data);
    }

    [Fact]
    public void SummaryAndLanguage()
    {
        var report = new PdfEngine.Report { Total = 5, Downsampled = 2, KeptSmallerOriginal = 1 };
        Assert.Equal("2 pictures resized to 300 ppi without JPEG, 1 picture above 300 ppi kept as-is (lossless resizing would be larger), 2 pictures untouched. Vectors untouched.",
            report.Summary(new PdfEngine.ImagePolicy.Lossless(300)));
        Assert.Equal("No pictures. Vectors untouched.", new PdfEngine.Report().Summary(new PdfEngine.ImagePolicy.Lossy(new(72, 0.4))));
        WinWords.Add();
        Lang.Arabic = true;
        var arabic = new[] { Lang.Pictures(3), report.Summary(new PdfEngine.ImagePolicy.Lossless(null)) };
        Lang.Arabic = false;
        Assert.Equal(["3 صور", "جميع الصور (5) مطابقة بكسلاً ببكسل؛ ضغط دون فقد فقط."], arabic);
    }
}
