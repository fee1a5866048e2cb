using System.IO.Compression;
using System.Text.Json.Nodes;
using static SlidePress.Core.PdfGraph;

namespace SlidePress.Core;

public sealed record DecodedImage(PixelImage Image, JsonNode? ColorSpace);

public static class ImageCodec
{
    public static string? PaletteStreamRef(JsonNode? colorSpace, PdfGraph graph) =>
        graph.Resolve(colorSpace) is JsonArray { Count: 4 } cs && Str(cs[0]) == "/Indexed"
        && Str(cs[3]) is { } lookup && graph.StreamDict(lookup) != null ? lookup : null;

    // Null for what is left as it is: image masks, /Decode arrays, other colour spaces.
    public static DecodedImage? Decode(JsonObject dict, string dataFile, PdfGraph graph, IPixelCodec codec,
        IReadOnlyDictionary<string, string> paletteFiles)
    {
        var data = File.ReadAllBytes(dataFile);
        if (dict["/Filter"] != null)
            return codec.Decode(data) is { } rgb ? new DecodedImage(rgb, JsonValue.Create("/DeviceRGB")) : null;
        if (dict["/Decode"] != null || Int(dict["/Width"]) is not { } width || Int(dict["/Height"]) is not { } height
            || Int(dict["/BitsPerComponent"]) is not ((1 or 2 or 4 or 8 or 16) and int bits) || Space(dict["/ColorSpace"], graph, paletteFiles) is not (> 0 and var n, var baseSpace, var palette))
            return null;
        int max = (1 << bits) - 1;
        int samples = palette == null ? n : 1, stride = (width * samples * bits + 7) / 8;
        if (data.Length < stride * height) return null;
        var pixels = new byte[width * height * n];
        for (int y = 0, o = 0; y < height; y++)
            for (int x = 0; x < width * samples; x++)
            {
                int value = bits == 16 ? data[y * stride + x * 2] : data[y * stride + x * bits / 8] >> (8 - bits - x * bits % 8) & max;
                if (palette == null) pixels[o++] = (byte)(bits >= 8 ? value : value * 255 / max);
                else for (int c = 0; c < n; c++, o++) pixels[o] = value * n + c < palette.Length ? palette[value * n + c] : (byte)0;
            }
        return new DecodedImage(new PixelImage(width, height, n, pixels), baseSpace);
    }

    // Components (0: not handled); /Indexed also gives its base and palette.
    private static (int, JsonNode?, byte[]?) Space(JsonNode? node, PdfGraph graph, IReadOnlyDictionary<string, string> paletteFiles)
    {
        var array = graph.Resolve(node) as JsonArray;
        return Str(array?.FirstOrDefault() ?? graph.Resolve(node)) switch
        {
            "/DeviceGray" or "/CalGray" => (1, null, null),
            "/DeviceRGB" or "/CalRGB" => (3, null, null),
            "/DeviceCMYK" => (4, null, null),
            "/ICCBased" when Int(graph.Dictionary(array![1])?["/N"]) is (1 or 3 or 4) and int n => (n, null, null),
            "/Indexed" when array!.Count == 4 && Space(array[1], graph, paletteFiles) is (> 0 and var n, null, _)
                && (Str(array[3]) is { } lookup && paletteFiles.TryGetValue(lookup, out var file) ? File.ReadAllBytes(file)
                    : Str(graph.Resolve(array[3])) is ['b', ':', .. var hex]
                    ? Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray() : null) is { } palette
                => (n, array[1], palette),
            _ => (0, null, null),
        };
    }

    public static PixelImage? Resample(PixelImage image, int width, int height)
    {
        if (width < 1 || height < 1 || width > image.Width || height > image.Height) return null;
        int n = image.Components;
        var data = new byte[width * height * n];
        for (int i = 0; i < data.Length; i++)
        {
            int x = i / n % width, y = i / n / width, sum = 0, count = 0;
            for (int sy = y * image.Height / height; sy < (y + 1) * image.Height / height; sy++)
                for (int sx = x * image.Width / width; sx < (x + 1) * image.Width / width; sx++, count++)
                    sum += image.Data[(sy * image.Width + sx) * n + i % n];
            data[i] = (byte)(sum / count);
        }
        return new PixelImage(width, height, n, data);
    }

    public static bool LooksLikeGraphic(PixelImage image)
    {
        var colors = new HashSet<int>();
        for (int i = 0; i < image.Data.Length && colors.Count <= 64; i += image.Components)
            colors.Add(BitConverter.ToInt32([.. image.Data.AsSpan(i, image.Components), 0, 0, 0], 0));
        return colors.Count <= 64;
    }

    public static byte[] Flate(byte[] data)
    {
        using var output = new MemoryStream();
        output.Write([0x78, 0xDA], 0, 2);
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true)) deflate.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (var value in data) { a = (a + value) % 65521; b = (b + a) % 65521; }
        output.Write(BitConverter.GetBytes(b << 16 | a).Reverse().ToArray(), 0, 4);
        return output.ToArray();
    }
}
