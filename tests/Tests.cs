/*
 * Integration tests push sample files from the data folder through Converter with per-test
 * ExportSettings. They then inspect the results with qpdf and pdftotext through Qpdf.Run, and with
 * PdfGraph image dumps. Each conversion writes to its own GUID folder under one per-run temp
 * folder, so outputs cannot collide. Image helpers reduce each picture to a signature string or to
 * decoded pixels, which lets tests tell lossy from lossless handling. The last tests drive the
 * command-line entry point and the main window, and the window test resets the saved settings and
 * language afterwards.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SlidePress.App;
using SlidePress.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Lang.Arabic is shared

namespace SlidePress.Tests;

// sample.pdf: photos at 600 ppi (RGB, soft-masked, CMYK, Indexed, 16-bit, CalRGB, through a form), 1-bit
// at 576, gray at 300, 321, 330, a flat graphic at 150.
public class Tests
{
    private static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slidepress-tests", Guid.NewGuid().ToString())).FullName;

    /// <summary>
    /// The path resolves against the current directory, so the data folder must sit under the test
    /// run's working directory.
    /// </summary>
    private static string Data(string name) => Path.GetFullPath("data/" + name);

    /// <summary>
    /// The defaults keep output away from the input and skip revealing it, and each call gets a new
    /// output folder before the caller's lambda overrides anything. Progress reports are discarded.
    /// </summary>
    private static ConversionResult Convert(string input, Action<ExportSettings> set, string password = "")
    {
        var settings = new ExportSettings { RevealWhenDone = false, SaveNextToOriginal = false, OutputFolderPath = $"{Folder}/{Guid.NewGuid()}" };
        set(settings);
        return new Converter(settings, new WinPlatform(), password).Convert(input, _ => { });
    }

    /// <summary>
    /// The "-" argument makes pdftotext write to standard output, which Qpdf.Run returns. Stripping
    /// newlines leaves only form feeds between pages.
    /// </summary>
    private static string Text(ConversionResult result) => Qpdf.Run([result.Outputs[0], "-"], Folder, "pdftotext").Replace("\n", "");

    /// <summary>
    /// Each image's key joins colour space, soft mask, width and filter, e.g. "/DeviceRGB64
    /// /FlateDecode" for a 64-wide RGB Flate image. Decode level "none" keeps the raw stream bytes.
    /// </summary>
    private static List<(string Dict, byte[] Data)> Images(string pdf, string decodeLevel = "none")
    {
        var graph = PdfGraph.Load(pdf, Folder);
        return graph.DumpStreams(graph.ImageRefs, pdf, Folder, decodeLevel).Values
            .Select(s => ($"{s.Dict["/ColorSpace"]}{s.Dict["/SMask"]}{s.Dict["/Width"]} {s.Dict["/Filter"]}", File.ReadAllBytes(s.DataFile))).ToList();
    }

    /// <summary>
    /// Fully decoded pixels are base64-encoded and sorted, so comparisons ignore the order of
    /// images in the file.
    /// </summary>
    private static IEnumerable<string> Pixels(string pdf) => Images(pdf, "all").Select(i => System.Convert.ToBase64String(i.Data)).OrderBy(x => x);

    [Theory]
    [InlineData(QualityPreset.Original, "Pictures and vector content left untouched.")]
    [InlineData(QualityPreset.Print, "All 13 pictures pixel-identical; lossless packing only.")]
    [InlineData(QualityPreset.High, "9 pictures resized to 300 ppi without JPEG, 4 pictures untouched. Vectors untouched.")]
    public void LosslessPresets(QualityPreset preset, string note)
    {
        // Turning NeverLarger off keeps the preset's own note instead of a kept-original note.
        var result = Convert(Data("sample.pdf"), s => { s.Preset = preset; s.NeverLarger = false; });
        Assert.Equal(note, result.Notes.Single());
        Assert.DoesNotContain(Images(result.Outputs[0]), i => i.Dict.EndsWith("/DCTDecode"));
        // High resizes pictures, so only the other two presets must keep every picture
        // pixel-identical.
        if (preset != QualityPreset.High) Assert.Equal(Pixels(Data("sample.pdf")), Pixels(result.Outputs[0]));
        if (preset == QualityPreset.Print) // each /Length is indirect
            Assert.Equal(["/DeviceRGB64 /FlateDecode", "/DeviceRGB65 /DCTDecode"], Images(Convert(Data("jpegs.pdf"), s => s.Preset = preset).Outputs[0]).Select(i => i.Dict));
    }

    [Fact]
    public void LossyPresetsKeepMasksAndGraphicsLossless()
    {
        var result = Convert(Data("sample.pdf"), s => s.Preset = QualityPreset.Balanced);
        // The custom run uses a lower resolution and quality than Balanced and must come out
        // smaller.
        var custom = Convert(Data("sample.pdf"), s => { s.Preset = QualityPreset.Custom; s.CustomPpi = 200; s.CustomQuality = 0.2; });
        Assert.Equal("11 pictures downsampled, 2 pictures left as-is. Vectors untouched.", result.Notes.Single());
        // Except must leave nothing, so every listed signature has to appear among the output
        // images; extra images are allowed.
        Assert.Empty(new[] { "/DeviceCMYK25 /DCTDecode", "/DeviceGray50 /DCTDecode", "/DeviceGray100 /FlateDecode", "/DeviceRGB100 /FlateDecode" }
            .Except(Images(result.Outputs[0]).Select(i => i.Dict)));
        Assert.Contains(Images(custom.Outputs[0]), i => i.Dict == "/DeviceCMYK33 /DCTDecode");
        Assert.True(custom.OutputBytes < result.OutputBytes && result.Reduction > 0.8);
    }

    [Fact]
    public void OutputsAreNamedPlacedAndReplaced()
    {
        // The input is copied into the temp folder so that an output can be written beside it.
        File.Copy(Data("pages.pdf"), Folder + "/in.pdf");
        // Saving next to the original collides with in.pdf itself, so the expected name carries "
        // (2)".
        Assert.EndsWith("in (2).pdf", Convert(Folder + "/in.pdf", s => s.SaveNextToOriginal = true).Outputs[0]);
        // Converting twice with Replace must reuse the same name and leave a single file in out.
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
        // The Minimum output is converted again with Print, and the byte count must stay exactly
        // equal.
        var kept = Convert(jpeg, s => s.Preset = QualityPreset.Print);
        Assert.Equal((kept.InputBytes, "Compression would not make this file smaller; the original content was kept."), (kept.OutputBytes, kept.Notes[0]));
    }

    [Fact]
    public void StripPasswordAndPages()
    {
        var result = Convert(Data("pages.pdf"), s => { s.StripMetadata = true; s.PageRange = "1-3, 5, 8-"; }, "pw");
        // A password-less check must fail, which shows the output is encrypted with "pw".
        Assert.Throws<ConversionException>(() => Qpdf.Run(["--check", result.Outputs[0]], Folder));
        Assert.DoesNotContain("/Producer", Qpdf.Run(["--password=pw", "--json=2", "--json-key=qpdf", result.Outputs[0]], Folder));
        // The -upw option hands pdftotext the user password. On this 10-page file, "1-3, 5, 8-"
        // yields pages 1, 2, 3, 5, 8, 9 and 10, separated by form feeds.
        Assert.Equal("Page 1\fPage 2\fPage 3\fPage 5\fPage 8\fPage 9\fPage 10\f", Qpdf.Run(["-upw", "pw", result.Outputs[0], "-"], Folder, "pdftotext").Replace("\n", ""));
        // "11-" starts past the last page, so the conversion throws.
        Assert.Throws<ConversionException>(() => Convert(Data("pages.pdf"), s => s.PageRange = "11-"));
        // Both a reversed range and an empty item appear here, and the call must throw.
        Assert.Throws<ConversionException>(() => Converter.ParsePages("5-3, 1,,2", 5));
    }

    [Fact]
    public void Presentations()
    {
        var result = Convert(Data("deck.pptx"), s => s.Preset = QualityPreset.Print);
        // With restoring on by default, the picture comes back lossless and 160 wide; the next
        // line shows JPEG when restoring is off.
        Assert.Equal(("1 picture restored from the originals.", "/DeviceRGB160 /FlateDecode"), (result.Notes[0], Images(result.Outputs[0])[0].Dict));
        Assert.Equal("First slide text\fSecond slide text\f", Text(result));
        Assert.EndsWith("/DCTDecode", Images(Convert(Data("deck.pptx"), s => { s.Preset = QualityPreset.Print; s.RestoreOriginalImages = false; }).Outputs[0])[0].Dict);
        Assert.StartsWith("/DeviceGray", Images(Convert(Data("deck.pptx"), s => s.Grayscale = true).Outputs[0])[0].Dict);
        // Pptx output keeps the input's file name.
        Assert.EndsWith("deck.pptx", Convert(Data("deck.pptx"), s => s.Format = OutputFormat.Pptx).Outputs[0]);
    }

    [Fact]
    public void DocumentsAndWrongTypes()
    {
        Assert.StartsWith("Report heading", Text(Convert(Data("report.docx"), s => { })));
        // Asking for Pptx from a PDF input is rejected.
        Assert.Throws<ConversionException>(() => Convert(Data("pages.pdf"), s => s.Format = OutputFormat.Pptx));
    }

    [Fact]
    public void PagesAsImagesAndText()
    {
        var outputs = Convert(Data("pages.pdf"), s => { s.Format = OutputFormat.Png; s.PageRange = "1-3"; }).Outputs;
        // PNG output writes one file per page, named with the page number.
        Assert.Equal(["pages-1.png", "pages-2.png", "pages-3.png"], outputs.Select(Path.GetFileName));
        var png = new Bitmap(Convert(Data("sample.pdf"), s => { s.Format = OutputFormat.Png; s.ImageDpi = 72; s.TransparentBackground = true; }).Outputs.Single());
        var tiff = new Bitmap(Convert(Data("sample.pdf"), s => { s.Format = OutputFormat.Tiff; s.TransparentBackground = true; }).Outputs[0]);
        // At 72 dpi, a 612-pixel width means an 8.5-inch page. The alpha values expect an
        // unpainted spot to be fully transparent and a painted one opaque.
        Assert.Equal((1700, 612, 0, 255, 0), (new Bitmap(outputs[0]).Width, png.Width, png.GetPixel(300, 300).A, png.GetPixel(3, 789).A, tiff.GetPixel(1000, 1000).A));
        // The Txt output keeps pdftotext's raw newlines and trailing form feed, unlike the Text
        // helper.
        Assert.Equal("Page 2\n\n\f", File.ReadAllText(Convert(Data("pages.pdf"), s => { s.Format = OutputFormat.Txt; s.PageRange = "2"; }).Outputs.Single()));
    }

    [Theory]
    [InlineData(OutputFormat.Jpeg)]
    [InlineData(OutputFormat.Heic)]
    public void ImageQuality(OutputFormat format)
    {
        // The same sample is rendered at 50 dpi with quality 0.2 and 0.9, and the lower quality
        // must give fewer bytes.
        var files = new[] { 0.2, 0.9 }.Select(q => File.ReadAllBytes(Convert(Data("sample.pdf"), s => { s.Format = format; s.ImageQuality = q; s.ImageDpi = 50; }).Outputs[0])).ToList();
        Assert.True(files[0].Length < files[1].Length);
        // Bytes 4 to 11 of a HEIF file hold the "ftyp" box type followed by its major brand.
        if (format == OutputFormat.Heic) Assert.Equal("ftypheic", System.Text.Encoding.ASCII.GetString(files[0], 4, 8));
    }

    /// <summary>
    /// The cases expect 0 for help, 2 for bad usage (unknown option, missing or invalid value, no
    /// arguments) and 1 when an input cannot be converted.
    /// </summary>
    [Theory]
    [InlineData(0, "--help")]
    [InlineData(2, "--bogus", "a.pdf")]
    [InlineData(2, "--suffix")]
    [InlineData(2, "-q", "custom", "a.pdf")]
    [InlineData(2)]
    [InlineData(1, "-o", "out", "data/pages.pdf", "data/missing.xyz")]
    public void ExitCodes(int exitCode, params string[] args) => Assert.Equal(exitCode, Cli.Run(args));

    private static string Export(MainForm form)
    {
        form.Log.Clear();
        form.Export.PerformClick();
        // The message loop is pumped for up to a minute, until Export is enabled again and the log
        // has text.
        for (var end = DateTime.Now.AddMinutes(1); (!form.Export.Enabled || form.Log.Text == "") && DateTime.Now < end;) Application.DoEvents();
        // One more pass flushes log updates still queued after the loop ends.
        Application.DoEvents();
        return form.Log.Text;
    }

    [Fact]
    public void Window()
    {
        WinWords.Add();
        Lang.AppName = Program.Product.DisplayName;
        using var form = new MainForm();
        form.Show();
        // Exporting with no files queued must only log a prompt.
        Assert.Equal(("Slide PRESS", 16, "Add files first."), (form.Text, form.Icon.Width, Export(form).Trim()));
        ((ExportSettings)form.Grid.SelectedObject).PageRange = "1";
        form.Password.Text = "pw";
        form.AddFiles([Data("pages.pdf")]);
        // The capture takes the output path printed under the OK line for pages.pdf, which must be
        // followed by a note line.
        var output = Regex.Match(Export(form), @"> pages\.pdf\r?\n  OK .*\r?\n    (.*pages.*\.pdf)\r?\n    note: ").Groups[1].Value;
        // The page range set through the grid and the password typed in the form must both reach
        // the output.
        Assert.Equal("1", Qpdf.Run(["--password=pw", "--show-npages", output], Folder).Trim());
        Assert.Throws<ConversionException>(() => Qpdf.Run(["--check", output], Folder));
        form.Arabic.Checked = true;
        Assert.Equal(("تصدير", RightToLeft.Yes), (form.Export.Text, form.RightToLeft));
        form.Width = 900;
        form.Close();
        // Closing the form must persist the language choice and the width.
        Assert.Equal((true, 900), (Program.Store.Load().Arabic, Program.Store.Load().Width));
        // Resetting the store and the shared language flag lets later tests start from defaults.
        Program.Store.Save(new());
        Lang.Arabic = false;
    }
}
