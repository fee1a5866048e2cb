using SlidePress.Core;
using Xunit;
using static SlidePress.Tests.TestPdf;

namespace SlidePress.Tests;

public class OptionsTests
{
    [Theory]
    [InlineData(0.1, "3 pictures resized")] // high is the first preset that fits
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
        var output = Convert(Pages(10), s => s.PageRange = "1-3, 5, 8-").Outputs[0];
        Assert.Equal("Page 1Page 2Page 3Page 5Page 8Page 9Page 10", Qpdf.Run([output, "-"], Folder, "pdftotext").Replace("\n", "").Replace("\f", ""));
        Assert.Throws<ConversionException>(() => Convert(output, s => s.PageRange = "9"));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("2", "1")]
    [InlineData("5-3, 4 -", "3 4")]
    [InlineData("3-9", "2 3 4")]
    [InlineData("1,,2", "!")]
    [InlineData("5-3", "!")]
    public void PageRanges(string range, string? pages)
    {
        try { Assert.Equal(pages, Converter.ParsePages(range, 5) is { } p ? string.Join(" ", p) : null); }
        catch (ConversionException) { Assert.Equal("!", pages); }
    }
}
