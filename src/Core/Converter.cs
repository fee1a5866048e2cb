using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SlidePress.Core;

public sealed record ConversionResult(long InputBytes, long OutputBytes, List<string> Outputs, List<string> Notes)
{
    public double Reduction => 1 - (double)OutputBytes / InputBytes;
}

public sealed class Converter(ExportSettings settings, IPlatform platform, string password)
{
    internal static readonly string[] Presentations = [".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".odp"];
    internal static readonly string[] Documents = [".doc", ".docx", ".docm", ".rtf", ".odt"];

    public ConversionResult Convert(string input, Action<string> log)
    {
        var extension = Path.GetExtension(input).ToLowerInvariant();
        bool presentation = Presentations.Contains(extension), gray = presentation && settings.Grayscale;
        if (extension != ".pdf" && !presentation && !Documents.Contains(extension))
            throw new ConversionException(Lang.T("Unsupported file type: %@", extension));
        if (settings.Format == OutputFormat.Pptx && !presentation)
            throw new ConversionException(Lang.T("PPTX output needs a presentation."));
        var work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slidepress-" + Guid.NewGuid())).FullName;
        var name = Path.Combine(Directory.CreateDirectory(work + "/out").FullName, Path.GetFileNameWithoutExtension(input) + settings.FileSuffix);
        var made = new List<string> { $"{name}.{settings.Format.Extension()}" };
        var notes = new List<string>();
        try
        {
            if (settings.Format == OutputFormat.Pptx)
                platform.SavePresentation(input, made[0]);
            else
            {
                var source = input;
                if (extension != ".pdf")
                {
                    log(Lang.T("Exporting with Office…"));
                    platform.ExportPdf(input, source = Path.Combine(work, "office.pdf"), gray);
                    // Restoring a grayscale export would bring the colour back.
                    if (settings.RestoreOriginalImages && !gray) source = RestoreOriginals(input, source, work, notes);
                }
                int count = int.Parse(Qpdf.Run(["--show-npages", source], work));
                var pages = ParsePages(settings.PageRange, count);
                if (settings.Format == OutputFormat.Pdf)
                    CompressPdf(source, made[0], pages, work, notes);
                else
                    made = RenderPages(source, pages ?? Enumerable.Range(0, count).ToList(), name, work);
            }
            var result = new ConversionResult(Size(input), made.Sum(Size), made.Select(file => Place(file, input)).ToList(), notes);
            if (settings.RevealWhenDone) platform.Reveal(result.Outputs[0]);
            return result;
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }

    private static long Size(string file) => new FileInfo(file).Length;

    internal static List<int>? ParsePages(string range, int count)
    {
        if (range.Trim() == "") return null;
        var pages = new List<int>();
        foreach (var m in range.Split(',').Select(part => Regex.Match(part, @"^\s*(\d+)\s*(-\s*(\d*))?\s*$")))
        {
            if (!m.Success) { pages.Clear(); break; }
            int first = int.Parse(m.Groups[1].Value), last = m.Groups[3].Length > 0 ? int.Parse(m.Groups[3].Value) : m.Groups[2].Success ? count : first;
            for (int page = Math.Max(first, 1); page <= Math.Min(last, count); page++) pages.Add(page - 1);
        }
        return pages.Count > 0 ? pages : throw new ConversionException(Lang.T("Invalid page range: %@", range));
    }

    // Office's JPEG copies give way to the package's originals of the same pixel size.
    private string RestoreOriginals(string input, string pdf, string work, List<string> notes)
    {
        var originals = new List<(PixelImage Pixels, byte[] Bytes)>();
        try
        {
            using var package = ZipFile.OpenRead(input);
            foreach (var entry in package.Entries.Where(e => ("/" + e.FullName).Contains("/media/")))
            {
                using var bytes = new MemoryStream();
                using (var stream = entry.Open()) stream.CopyTo(bytes);
                if (platform.Decode(bytes.ToArray()) is { } pixels) originals.Add((pixels, bytes.ToArray()));
            }
        }
        catch (InvalidDataException)
        {
            return pdf; // no package
        }
        var graph = PdfGraph.Load(pdf, work);
        var updates = new JsonObject();
        foreach (var imageRef in graph.ImageRefs)
        {
            var dict = PdfGraph.Copy(graph.StreamDict(imageRef)!);
            var (pixels, bytes) = originals.FirstOrDefault(o => o.Pixels.Width == PdfGraph.Int(dict["/Width"]) && o.Pixels.Height == PdfGraph.Int(dict["/Height"]));
            if (!$"{dict["/Filter"]}".Contains("/DCTDecode") || bytes == null) continue;
            bool jpeg = bytes is [0xFF, 0xD8, ..];
            dict.Remove("/Length"); dict.Remove("/DecodeParms");
            dict["/Filter"] = jpeg ? "/DCTDecode" : "/FlateDecode";
            if (!jpeg) (dict["/ColorSpace"], dict["/BitsPerComponent"]) = ("/DeviceRGB", 8);
            var dataFile = Path.Combine(work, $"original-{updates.Count}");
            File.WriteAllBytes(dataFile, jpeg ? bytes : ImageCodec.Flate(pixels.Data));
            updates["obj:" + imageRef] = new JsonObject { ["stream"] = new JsonObject { ["dict"] = dict, ["datafile"] = dataFile } };
        }
        if (updates.Count == 0) return pdf;
        var restored = Path.Combine(work, "restored.pdf");
        PdfGraph.WriteUpdate(updates, graph.MaxObjectId, restored + ".json");
        Qpdf.Run([pdf, "--update-from-json=" + restored + ".json", restored], work);
        notes.Add(Lang.T("%@ restored from the originals.", Lang.Pictures(updates.Count)));
        return restored;
    }

    private void CompressPdf(string source, string target, List<int>? pages, string work, List<string> notes)
    {
        PdfEngine.Options Options(PdfEngine.ImagePolicy policy) =>
            new() { Policy = policy, OptimizeStructure = true, PageIndices = pages, StripMetadata = settings.StripMetadata, Password = password };
        bool toTarget = settings.Preset == QualityPreset.TargetSize;
        long limit = (long)(settings.TargetSizeMb * 1024 * 1024);
        (string File, string Note) kept = ("", "");
        // Target size keeps the best preset that fits, else the smallest result.
        foreach (var preset in toTarget ? QualityPresets.Named : [settings.Preset])
        {
            var policy = preset.Policy(settings);
            var attempt = Path.Combine(work, $"{preset}.pdf");
            var note = PdfEngine.Process(source, attempt, Options(policy), work, platform).Summary(policy);
            bool fits = toTarget && Size(attempt) <= limit;
            if (kept.File == "" || fits || Size(attempt) < Size(kept.File)) kept = (attempt, note);
            if (fits) { toTarget = false; break; }
        }
        if (toTarget) notes.Add(Lang.T("The target of %@ was not reached; the smallest result is kept.", FileSize.Format(limit)));
        if (settings.NeverLarger && Size(kept.File) >= Size(source))
        {
            if (pages != null || settings.StripMetadata || password != "")
                PdfEngine.Process(source, kept.File, Options(new PdfEngine.ImagePolicy.Untouched()), work, platform);
            else
                File.Copy(source, kept.File, true);
            kept.Note = Lang.T("Compression would not make this file smaller; the original content was kept.");
        }
        File.Copy(kept.File, target);
        notes.Add(kept.Note);
    }

    private List<string> RenderPages(string source, List<int> pages, string name, string work)
    {
        var numbers = pages.Select(p => (p + 1).ToString(CultureInfo.InvariantCulture)).ToList();
        if (settings.Format == OutputFormat.Txt)
        {
            File.WriteAllText(name + ".txt", string.Concat(numbers.Select(n => Qpdf.Run(["-enc", "UTF-8", "-f", n, "-l", n, source, "-"], work, "pdftotext"))));
            return [name + ".txt"];
        }
        var quality = Math.Round(settings.ImageQuality * 100).ToString(CultureInfo.InvariantCulture);
        bool heic = settings.Format == OutputFormat.Heic;
        return numbers.Select(n =>
        {
            var file = numbers.Count == 1 ? name : $"{name}-{n}";
            Qpdf.Run(["-" + OutputFormats.Id(heic ? OutputFormat.Png : settings.Format), "-r", settings.ImageDpi.ToString(CultureInfo.InvariantCulture),
                "-f", n, "-l", n, "-singlefile", .. settings.Format switch
                {
                    OutputFormat.Jpeg => ["-jpegopt", "quality=" + quality],
                    OutputFormat.Png or OutputFormat.Tiff when settings.TransparentBackground => ["-transp"],
                    _ => new string[0],
                }, source, file], work, "pdftocairo");
            if (heic) Qpdf.Run(["-q", quality, "-o", file + ".heic", file + ".png"], work, "heif-enc");
            return $"{file}.{settings.Format.Extension()}";
        }).ToList();
    }

    private string Place(string file, string input)
    {
        var folder = settings.SaveNextToOriginal ? Path.GetDirectoryName(input)! : Directory.CreateDirectory(settings.OutputFolderPath).FullName;
        var target = Path.Combine(folder, Path.GetFileName(file));
        if (File.Exists(target) && settings.ExistingFilePolicy == ExistingFilePolicy.Replace) platform.Recycle(target);
        for (var n = 2; File.Exists(target); n++)
            target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(file)} ({n}){Path.GetExtension(file)}");
        File.Move(file, target);
        return target;
    }
}
