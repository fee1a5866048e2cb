using SlidePress.Core;
using Xunit;
using static SlidePress.Tests.TestPdf;

namespace SlidePress.Tests;

public class OptionsTests
{
    [Theory]
    [InlineData(0.5, "4 pictures resized to 300 ppi")] // high is the first preset that fits
    [InlineData(0.001, "The target of 1 KB was not reached")]
    public void TargetSizeKeepsTheBestPresetThatFits(double megabytes, string note)
    {
        var result = Convert(Sample(), s => { s.Preset = QualityPreset.TargetSize; s.TargetSizeMb = megabytes; });
        Assert.StartsWith(note, result.Notes[0]);
    }

    [Fact]
    public void NeverLargerKeepsTheOriginal()
    {
        // Uncompressed noise only grows when qpdf packs it.
        var input = Write("noise.pdf", 1, null, Image("/DeviceRGB", 600, Noise(1080000), 72));
        var kept = Convert(input, s => s.Preset = QualityPreset.Original);
        Assert.Equal(kept.InputBytes, kept.OutputBytes);
        Assert.Contains("original content was kept", kept.Notes[0]);
        Assert.True(Convert(input, s => { s.Preset = QualityPreset.Original; s.NeverLarger = false; }).Reduction < 0);
    }

    [Fact]
    public void StripAndPassword()
    {
        var output = Convert(Sample(), s => s.StripMetadata = true, "pw").Outputs[0];
        Assert.Throws<ConversionException>(() => Qpdf.Run(["--check", output], Folder));
        Assert.DoesNotContain("/Title", Qpdf.Run(["--password=pw", "--json=2", "--json-key=qpdf", output], Folder));
    }

    [Fact]
    public void PagesAreSelectedInOrder()
    {
        var output = Convert(Write("ten.pdf", 10, null), s => s.PageRange = "1-3, 5, 8-").Outputs[0];
        Assert.Equal("Page 1 Page 2 Page 3 Page 5 Page 8 Page 9 Page 10", string.Join(" ", Qpdf.Run([output, "-"], Folder, "pdftotext").Split(['\n', '\f'], StringSplitOptions.RemoveEmptyEntries)));
        Assert.Throws<ConversionException>(() => Convert(output, s => s.PageRange = "9"));
    }

    [Theory]
    [InlineData("", 5, null)]
    [InlineData("2", 5, new[] { 1 })]
    [InlineData("4-", 5, new[] { 3, 4 })]
    [InlineData(" 5 - 3 , 1-2", 5, new[] { 0, 1 })]
    [InlineData("3-9", 4, new[] { 2, 3 })]
    public void PageRanges(string range, int count, int[]? pages) => Assert.Equal(pages, Converter.ParsePages(range, count));

    [Theory]
    [InlineData("5-3")]
    [InlineData("1,,2")]
    [InlineData("a")]
    [InlineData("6")]
    public void BadPageRanges(string range) => Assert.Throws<ConversionException>(() => Converter.ParsePages(range, 5));
}
