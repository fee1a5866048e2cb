using SlidePress.App;
using SlidePress.Core;
using Xunit;
using static SlidePress.Tests.TestPdf;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Lang.Arabic is shared

namespace SlidePress.Tests;

public class PdfTests
{
    private static List<string> Filters(string pdf) =>
        Images(pdf, "none").Select(i => $"{i.Dict["/ColorSpace"]}{i.Dict["/SMask"]}{i.Dict["/Width"]} {i.Dict["/Filter"]}").ToList();

    [Theory]
    [InlineData(QualityPreset.Original, "Pictures and vector content left untouched.")]
    [InlineData(QualityPreset.Print, "All 6 pictures pixel-identical; lossless packing only.")]
    [InlineData(QualityPreset.High, "3 pictures resized to 300 ppi without JPEG, 3 pictures untouched. Vectors untouched.")]
    public void LosslessPresets(QualityPreset preset, string note)
    {
        var result = Convert(Data("sample.pdf"), s => { s.Preset = preset; s.NeverLarger = false; });
        Assert.Equal(note, result.Notes.Single());
        Assert.DoesNotContain(Filters(result.Outputs[0]), f => f.EndsWith("/DCTDecode"));
        if (preset != QualityPreset.High)
            Assert.Equal(Images(Data("sample.pdf")).Select(i => i.Data), Images(result.Outputs[0]).Select(i => i.Data));
    }

    [Fact]
    public void LossyPresetsKeepMasksAndGraphicsLossless()
    {
        var result = Convert(Data("sample.pdf"), s => s.Preset = QualityPreset.Balanced);
        Assert.Equal("4 pictures downsampled, 2 pictures left as-is. Vectors untouched.", result.Notes.Single());
        Assert.Empty(new[] { "/DeviceCMYK25 /DCTDecode", "/DeviceGray50 /DCTDecode", "/DeviceGray100 /FlateDecode", "/DeviceRGB100 /FlateDecode" }.Except(Filters(result.Outputs[0])));
        var custom = Convert(Data("sample.pdf"), s => { s.Preset = QualityPreset.Custom; s.CustomPpi = 200; s.CustomQuality = 0.2; });
        Assert.Contains("/DeviceCMYK33 /DCTDecode", Filters(custom.Outputs[0]));
        Assert.True(custom.OutputBytes < result.OutputBytes && result.Reduction > 0.5);
    }

    [Fact]
    public void OutputsAreNamedPlacedAndReplaced()
    {
        var input = Path.Combine(Folder, "in.pdf");
        File.Copy(Data("near.pdf"), input);
        Assert.EndsWith("in (2).pdf", Convert(input, s => s.SaveNextToOriginal = true).Outputs[0]);
        for (var i = 0; i < 2; i++)
            Assert.EndsWith("out/in-small.pdf", Convert(input, s => { s.OutputFolderPath = Folder + "/out"; s.FileSuffix = "-small"; s.ExistingFilePolicy = ExistingFilePolicy.Replace; }).Outputs[0]);
        Assert.Single(Directory.GetFiles(Folder + "/out"));
    }

    [Fact]
    public void FailuresDoNotStopTheOthers()
    {
        File.WriteAllText(Folder + "/broken.pdf", "");
        Assert.Equal(1, Cli.Run(["-o", Folder, Folder + "/broken.pdf", Data("near.pdf")]));
        Assert.True(File.Exists(Folder + "/near.pdf"));
    }

    [Fact]
    public void CeilingSkipsPicturesWithin8Percent() => Assert.Equal(1, PdfEngine.Process(Data("near.pdf"), Folder + "/near-high.pdf",
        new() { Policy = new PdfEngine.ImagePolicy.Lossless(300) }, Folder, new WinPlatform()).Downsampled);

    [Fact]
    public void PlacementFollowsMatricesAndForms() => Assert.Equal(new Dictionary<string, double> { ["5 0 R"] = 30, ["7 0 R"] = 15 },
        Placement.Scan(PdfGraph.Load(Data("placed.pdf"), Folder), Data("placed.pdf"), Folder));

    [Fact]
    public void ImageCodecDecodesSpacesAndDepths()
    {
        var graph = PdfGraph.Load(Data("codec.pdf"), Folder);
        Assert.Equal([[255, 0], [255, 0], [0xAB, 0x12], [0, 255, 0, 255, 0, 0], [1, 2, 3, 4, 5, 6], null], graph.DumpStreams(graph.ImageRefs, Data("codec.pdf"), Folder, "all")
            .Values.Select(s => ImageCodec.Decode(s.Dict, s.DataFile, graph, new WinPlatform(), new Dictionary<string, string>())?.Image.Data));
    }
}
