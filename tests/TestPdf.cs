using System.Text;
using SlidePress.App;
using SlidePress.Core;

namespace SlidePress.Tests;

/// <summary>Builds the PDFs the tests run on, and runs the converter as the program joins it.</summary>
internal static class TestPdf
{
    internal static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
    internal static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slidepress-tests", Guid.NewGuid().ToString("N"))).FullName;

    internal static byte[] Noise(int length) { var data = new byte[length]; new Random(length).NextBytes(data); return data; }

    /// <summary>An image of size x size pixels, shown at points x points on page 1 (0: not shown).</summary>
    internal static (string, byte[], int) Image(string space, int size, byte[] data, int points, string extra = "") =>
        ($"/Subtype /Image /Width {size} /Height {size} /ColorSpace {space} /BitsPerComponent 8 {extra}", data, points);

    /// <summary>Objects: 1 catalog, 2 pages, 3 info, 4 font, 5... the XObjects, named /I0...</summary>
    internal static string Write(string name, int pages, string? content, params (string Dict, byte[] Data, int Points)[] xobjects)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Title (Test) >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var names = string.Concat(xobjects.Select((_, i) => $"/I{i} {5 + i} 0 R "));
        objects.AddRange(xobjects.Select(x => $"<< /Type /XObject {x.Dict} /Resources << /XObject << {names}>> >> /Length {x.Data.Length} >>\nstream\n{Latin1.GetString(x.Data)}\nendstream"));
        var kids = "";
        for (int p = 1; p <= pages; p++)
        {
            var text = $"BT /F1 24 Tf 72 720 Td (Page {p}) Tj ET\n" + (p > 1 ? "" : content ?? string.Concat(xobjects.Select((x, i) => x.Points > 0 ? $"q {x.Points} 0 0 {x.Points} 0 0 cm /I{i} Do Q\n" : "")));
            objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents {objects.Count} 0 R /Resources << /Font << /F1 4 0 R >> /XObject << {names}>> >> >>");
            kids += $"{objects.Count} 0 R ";
        }
        objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {pages} >>";
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = objects.Select((o, i) => { var at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return $"{at:D10} 00000 n \n"; }).ToList();
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n{string.Concat(offsets)}trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 3 0 R >>\nstartxref\n{pdf.Length}\n%%EOF\n");
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, Guid.NewGuid().ToString("N"))).FullName, name);
        File.WriteAllBytes(path, Latin1.GetBytes(pdf.ToString()));
        return path;
    }

    /// <summary>Photos in RGB, gray and CMYK at 600 ppi, one with a soft mask, a flat graphic at 150 ppi.</summary>
    internal static string Sample() => Write("sample.pdf", 1, null,
        Image("/DeviceRGB", 300, Noise(270000), 36), Image("/DeviceGray", 300, Noise(90000), 36),
        Image("/DeviceCMYK", 300, Noise(360000), 36), Image("/DeviceGray", 300, Noise(90001).Take(90000).ToArray(), 0),
        Image("/DeviceRGB", 300, Noise(270001).Take(270000).ToArray(), 36, "/SMask 8 0 R"), Image("/DeviceRGB", 300, new byte[270000], 144));

    internal static ConversionResult Convert(string input, Action<ExportSettings> set, string password = "")
    {
        var settings = new ExportSettings { RevealWhenDone = false };
        set(settings);
        return new Converter(settings, new WinPlatform(), password).Convert(input, _ => { });
    }

    /// <summary>Each image's dictionary and decoded data.</summary>
    internal static List<(System.Text.Json.Nodes.JsonObject Dict, byte[] Data)> Images(string pdf, string decodeLevel = "all")
    {
        var graph = PdfGraph.Load(pdf, Folder);
        return graph.DumpStreams(graph.ImageRefs, pdf, Folder, decodeLevel).Values.Select(s => (s.Dict, File.ReadAllBytes(s.DataFile))).ToList();
    }
}
