using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static SlidePress.Core.PdfGraph;

namespace SlidePress.Core;

public static class Placement
{
    // Strings, comments and inline images come as single tokens, which no operator here reads.
    private static readonly Regex Token = new(@"BI\s.*?\sEI(?=\s)|\((?:\\.|[^\\)])*\)|%[^\r\n]*|<[^<>]*>|/?[^\s()<>\[\]{}/%]+", RegexOptions.Singleline);

    public static Dictionary<string, double> Scan(PdfGraph graph, string pdf, string work)
    {
        var found = new Dictionary<string, double>();
        var pages = graph.PageRefs.Select(p => graph.Dictionary(JsonValue.Create(p))!).ToList();
        var streams = graph.DumpStreams([.. pages.SelectMany(p => Refs(p["/Contents"])), .. graph.StreamRefs("/Form")], pdf, work, "generalized");

        void Run(JsonNode? content, JsonObject? resources, double[] ctm, int depth)
        {
            var saved = new Stack<double[]>();
            var operands = new List<string>();
            foreach (var part in Refs(content).Where(streams.ContainsKey))
                foreach (Match match in Token.Matches(Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(streams[part].DataFile))))
                {
                    var token = match.Value;
                    if (token == "q") saved.Push(ctm);
                    else if (token == "Q" && saved.Count > 0) ctm = saved.Pop();
                    else if (token == "cm" && operands.Count >= 6)
                        ctm = Multiply(operands.Skip(operands.Count - 6).Select(n => double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0).ToArray(), ctm);
                    else if (token == "Do" && operands.Count > 0 && Str(graph.Dictionary(resources?["/XObject"])?[operands[^1]]) is { } xref
                        && graph.StreamDict(xref) is { } dict)
                    {
                        if (Str(dict["/Subtype"]) == "/Form" && depth < 16)
                            Run(JsonValue.Create(xref), graph.Dictionary(dict["/Resources"]) ?? resources, Multiply(graph.Resolve(dict["/Matrix"]) is JsonArray { Count: 6 } m
                                ? m.Select(n => Num(graph.Resolve(n)) ?? 0).ToArray() : [1, 0, 0, 1], ctm), depth + 1);
                        else if (Int(dict["/Width"]) is { } w && Int(dict["/Height"]) is { } h
                            && Math.Min(w * 72 / Math.Sqrt(ctm[0] * ctm[0] + ctm[1] * ctm[1]), h * 72 / Math.Sqrt(ctm[2] * ctm[2] + ctm[3] * ctm[3])) is var ppi and < double.PositiveInfinity)
                            found[xref] = Math.Min(ppi, found.TryGetValue(xref, out var seen) ? seen : ppi);
                    }
                    if (char.IsLetter(token[0]) || token is "'" or "\"") operands.Clear();
                    else operands.Add(token);
                }
        }

        foreach (var page in pages)
        {
            // Resources may be inherited from the page tree.
            var holder = page;
            while (holder != null && holder["/Resources"] == null) holder = graph.Dictionary(holder["/Parent"]);
            Run(page["/Contents"], graph.Dictionary(holder?["/Resources"]), [1, 0, 0, 1], 0);
        }
        return found;
    }

    private static IEnumerable<string> Refs(JsonNode? node) =>
        node is JsonArray array ? array.Select(PdfGraph.Str).OfType<string>() : Str(node) is { } single ? [single] : [];

    // m × c, without the translation that sizes do not need.
    private static double[] Multiply(double[] m, double[] c) =>
        [m[0] * c[0] + m[1] * c[2], m[0] * c[1] + m[1] * c[3], m[2] * c[0] + m[3] * c[2], m[2] * c[1] + m[3] * c[3]];
}
