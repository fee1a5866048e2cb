using SlidePress.App;
using SlidePress.Core;
using Xunit;
using static SlidePress.Tests.TestPdf;

namespace SlidePress.Tests;

// Office is the stand-in in stubs/, which hands the work to LibreOffice.
public class OfficeTests
{
    [Fact]
    public void PresentationWithOriginalsRestored()
    {
        var result = Convert(Data("deck.pptx"), s => s.Preset = QualityPreset.Print);
        Assert.Equal(("1 picture restored from the originals.", "/FlateDecode"), (result.Notes[0], Filter(result.Outputs[0])));
        Assert.Equal("First slide text\n\n\fSecond slide text\n\n\f", Qpdf.Run([result.Outputs[0], "-"], Folder, "pdftotext"));
        Assert.Equal("/DCTDecode", Filter(Convert(Data("deck.pptx"), s => { s.Preset = QualityPreset.Print; s.RestoreOriginalImages = false; }).Outputs[0]));
    }

    [Fact]
    public void GrayPresentation() => Assert.Equal("/DeviceGray", Images(Convert(Data("deck.pptx"), s => s.Grayscale = true).Outputs[0])[0].Dict["/ColorSpace"]!.ToString());

    [Fact]
    public void Document() => Assert.StartsWith("Report heading", Qpdf.Run([Convert(Data("report.docx"), s => { }).Outputs[0], "-"], Folder, "pdftotext"));

    [Fact]
    public void PptxNeedsAPresentation()
    {
        Assert.EndsWith("deck.pptx", Convert(Data("deck.pptx"), s => s.Format = OutputFormat.Pptx).Outputs[0]);
        Assert.Throws<ConversionException>(() => Convert(Data("near.pdf"), s => s.Format = OutputFormat.Pptx));
    }

    [Fact]
    public void UnknownType()
    {
        File.WriteAllText(Folder + "/notes.xyz", "");
        Assert.Equal(1, Cli.Run([Folder + "/notes.xyz"]));
    }
}
