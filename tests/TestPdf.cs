using System.Text.Json.Nodes;
using SlidePress.App;
using SlidePress.Core;

namespace SlidePress.Tests;

// The PDFs in data/: sample.pdf holds photos in RGB (one with a soft mask) and CMYK shown at 600 ppi,
// gray at 300 ppi, a flat graphic at 150 ppi; near.pdf two pictures at 321 and 330 ppi; placed.pdf
// pictures drawn through nested matrices and a form; codec.pdf 2 x 1 pictures in several spaces.
internal static class TestPdf
{
    internal static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slidepress-tests", Guid.NewGuid().ToString())).FullName;

    internal static string Data(string name) => Path.GetFullPath("data/" + name);

    internal static string Pages(int count)
    {
        var pdf = Path.Combine(Folder, $"pages{count}.pdf");
        Qpdf.Run(["-q", "-sDEVICE=pdfwrite", "-sPAPERSIZE=letter", "-o", pdf, "-c", $"/Helvetica 24 selectfont 1 1 {count} {{ 72 720 moveto (Page ) show 3 string cvs show showpage }} for"], Folder, "gs");
        return pdf;
    }

    internal static ConversionResult Convert(string input, Action<ExportSettings> set, string password = "")
    {
        var settings = new ExportSettings { RevealWhenDone = false, SaveNextToOriginal = false, OutputFolderPath = Path.Combine(Folder, Guid.NewGuid().ToString()) };
        set(settings);
        return new Converter(settings, new WinPlatform(), password).Convert(input, _ => { });
    }

    internal static List<(JsonObject Dict, byte[] Data)> Images(string pdf, string decodeLevel = "all")
    {
        var graph = PdfGraph.Load(pdf, Folder);
        return graph.DumpStreams(graph.ImageRefs, pdf, Folder, decodeLevel).Values.Select(s => (s.Dict, File.ReadAllBytes(s.DataFile))).ToList();
    }

    internal static string Filter(string pdf) => Images(pdf, "none")[0].Dict["/Filter"]!.ToString();
}
