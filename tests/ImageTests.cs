using System.Drawing;
using SlidePress.Core;
using Xunit;
using static SlidePress.Tests.TestPdf;

namespace SlidePress.Tests;

public class ImageTests
{
    private static List<string> Export(string input, OutputFormat format, Action<ExportSettings>? set = null) =>
        Convert(input, s => { s.Format = format; set?.Invoke(s); }).Outputs;

    [Fact]
    public void PngPerPage()
    {
        var outputs = Export(Pages(3), OutputFormat.Png);
        Assert.Equal(["pages3-1.png", "pages3-2.png", "pages3-3.png"], outputs.Select(Path.GetFileName));
        Assert.Equal(new Size(1700, 2200), new Bitmap(outputs[0]).Size);
        Assert.Equal(new Size(612, 792), new Bitmap(Export(Data("near.pdf"), OutputFormat.Png, s => s.ImageDpi = 72).Single()).Size);
    }

    [Theory]
    [InlineData(OutputFormat.Jpeg)]
    [InlineData(OutputFormat.Heic)]
    public void Quality(OutputFormat format)
    {
        var files = new[] { 0.2, 0.9 }.Select(q => File.ReadAllBytes(Export(Data("sample.pdf"), format, s => s.ImageQuality = q).Single())).ToList();
        Assert.True(files[0].Length < files[1].Length);
        if (format == OutputFormat.Heic) Assert.Equal("ftypheic", System.Text.Encoding.ASCII.GetString(files[0], 4, 8));
    }

    [Theory]
    [InlineData(OutputFormat.Png)]
    [InlineData(OutputFormat.Tiff)]
    public void Transparent(OutputFormat format)
    {
        var page = new Bitmap(Export(Data("sample.pdf"), format, s => s.TransparentBackground = true).Single());
        Assert.Equal((0, 255), (page.GetPixel(1000, 1000).A, page.GetPixel(10, 2190).A));
    }

    [Fact]
    public void Text() => Assert.Equal("Page 2\n\n\f", File.ReadAllText(Export(Pages(3), OutputFormat.Txt, s => s.PageRange = "2").Single()));

    [Fact]
    public void PresentationPages() => Assert.Equal(["deck-1.jpg", "deck-2.jpg"], Export(Data("deck.pptx"), OutputFormat.Jpeg).Select(Path.GetFileName));
}
