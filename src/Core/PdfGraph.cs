using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SlidePress.Core;

// A PDF as qpdf --json=2 shows it: references "N G R", names "/Name", streams {"dict": ...}.
public sealed class PdfGraph
{
    private readonly JsonObject objects;

    public int MaxObjectId { get; }
    public IReadOnlyList<string> PageRefs { get; }
    public IReadOnlyList<string> ImageRefs { get; }

    private PdfGraph(JsonNode json)
    {
        var qpdf = json["qpdf"]!.AsArray();
        MaxObjectId = Int(qpdf[0]!["maxobjectid"]) ?? 0;
        objects = qpdf[1]!.AsObject();
        PageRefs = json["pages"]!.AsArray().Select(p => Str(p!["object"])!).ToList();
        ImageRefs = StreamRefs("/Image").ToList();
    }

    public static PdfGraph Load(string pdf, string work) =>
        new(JsonNode.Parse(Qpdf.Run([pdf, "--json=2", "--json-key=qpdf", "--json-key=pages"], work))!);

    public JsonNode? Resolve(JsonNode? node)
    {
        for (var hops = 0; hops < 32 && Str(node) is { } text && IsRef(text); hops++)
            node = objects["obj:" + text] is { } obj ? obj["value"] ?? obj["stream"] : null;
        return node;
    }

    public JsonObject? Dictionary(JsonNode? node) =>
        Resolve(node) is JsonObject found ? found["dict"] as JsonObject ?? found : null;

    public JsonObject? StreamDict(string objectRef) => objects["obj:" + objectRef]?["stream"]?["dict"] as JsonObject;

    public IEnumerable<string> StreamRefs(string subtype) => objects
        .Where(o => Str(o.Value?["stream"]?["dict"]?["/Subtype"]) == subtype).Select(o => o.Key.Substring(4));

    public static double? Num(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    public static int? Int(JsonNode? node) => Num(node) is { } d ? (int)d : null;
    public static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static bool IsRef(string text) => Regex.IsMatch(text, @"^\d+ \d+ R$");
    public static JsonObject Copy(JsonObject dict) => (JsonObject)dict.DeepClone();

    // qpdf drops /Filter and /DecodeParms of what it decoded.
    public Dictionary<string, (JsonObject Dict, string DataFile)> DumpStreams(
        IReadOnlyList<string> refs, string pdf, string work, string decodeLevel)
    {
        var result = new Dictionary<string, (JsonObject, string)>();
        var dumped = JsonNode.Parse(Qpdf.Run([pdf, "--json=2", "--json-key=qpdf", "--json-stream-data=file", "--decode-level=" + decodeLevel,
            "--json-stream-prefix=" + Path.Combine(work, "stream-" + Guid.NewGuid()), .. refs.Select(r => "--json-object=" + string.Join(",", r.Split(' ').Take(2)))], work))!["qpdf"]![1]!;
        foreach (var r in refs)
            if (dumped["obj:" + r]?["stream"] is { } stream && Str(stream["datafile"]) is { } file)
                result[r] = ((JsonObject)stream["dict"]!, file);
        return result;
    }

    public static void WriteUpdate(JsonObject updates, int maxObjectId, string file) =>
        File.WriteAllText(file, new JsonObject
        {
            ["qpdf"] = new JsonArray(
                new JsonObject { ["jsonversion"] = 2, ["maxobjectid"] = maxObjectId },
                updates),
        }.ToJsonString());
}
