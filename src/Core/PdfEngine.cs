using System.Text.Json.Nodes;

namespace SlidePress.Core;

/// <summary>Compress and rewrite PDFs. Graph surgery lives in <see cref="PdfGraph"/>; image decoding and
/// JPEG encoding go through <see cref="IPixelCodec"/> and <see cref="CmykJpeg"/>.</summary>
public static class PdfEngine
{
    public abstract record ImagePolicy
    {
        /// <summary>Leave every byte alone and let qpdf rebuild structure (object streams, flate, optional
        /// metadata strip). By far the safest mode: nothing is decoded, no colour is converted, no font,
        /// vector or transparency content is touched. The default.</summary>
        public sealed record Untouched : ImagePolicy;

        /// <summary>Losslessly pack images (no JPEG generation loss), optionally clamping pixel data to
        /// a pixel-per-inch ceiling based on the resolution the images are actually shown at.</summary>
        /// <param name="MaxPpi">Pixel-per-inch ceiling for the lossless downsample, or null for lossless
        /// recompression at native resolution only.</param>
        public sealed record Lossless(double? MaxPpi) : ImagePolicy;
        public sealed record Lossy(ImageCompression Compression) : ImagePolicy;
    }

    public sealed class Options
    {
        public ImagePolicy Policy { get; init; } = new ImagePolicy.Untouched();
        public bool OptimizeStructure { get; init; }
        public IReadOnlyList<int>? PageIndices { get; init; }
        public bool StripMetadata { get; init; }
        public string? Password { get; init; }
    }

    /// <summary>What the engine did to images, for honest post-run messages.</summary>
    public sealed class Report
    {
        public int Total, Downsampled, Reencoded, KeptSmallerOriginal;

        public string Summary(ImagePolicy policy)
        {
            switch (policy)
            {
                case ImagePolicy.Untouched:
                    return Lang.T("Pictures and vector content left untouched.");
                case ImagePolicy.Lossless lossless:
                    if (Total == 0) return Lang.T("No pictures; vector content untouched.");
                    if (lossless.MaxPpi is not { } ppi)
                        // Exact mode: no placement numbers needed, nothing is downsampled — every picture's
                        // pixels are preserved by construction and the only outcomes are repacked or
                        // written back unchanged.
                        return Total == 1
                            ? Lang.T("The picture is pixel-identical; lossless packing only.")
                            : Lang.T("All %d pictures pixel-identical; lossless packing only.", Total);
                    // The pictures neither resized nor kept are counted as untouched.
                    int untouched = Total - Downsampled - KeptSmallerOriginal;
                    var details = new List<string>();
                    if (Downsampled > 0)
                        details.Add(Lang.T("%@ resized to %d ppi without JPEG",
                            Lang.Pictures(Downsampled), (int)ppi));
                    if (KeptSmallerOriginal > 0)
                        details.Add(Lang.T("%@ above %d ppi kept as-is (lossless resizing would be larger)",
                            Lang.Pictures(KeptSmallerOriginal), (int)ppi));
                    if (untouched > 0)
                        details.Add(Lang.T("%@ untouched", Lang.Pictures(untouched)));
                    return Lang.T("%@. Vectors untouched.", string.Join(Lang.ListComma, details));
                default:
                    // Under Lossy, KeptSmallerOriginal is never counted, so pictures that did not
                    // shrink enough land in "left as-is".
                    int leftAsIs = Total - Downsampled - Reencoded;
                    var lossyDetails = new List<string>();
                    if (Downsampled > 0) lossyDetails.Add(Lang.T("%@ downsampled", Lang.Pictures(Downsampled)));
                    if (Reencoded > 0) lossyDetails.Add(Lang.T("%@ re-encoded", Lang.Pictures(Reencoded)));
                    if (leftAsIs > 0) lossyDetails.Add(Lang.T("%@ left as-is", Lang.Pictures(leftAsIs)));
                    return Lang.T("%@. Vectors untouched.", lossyDetails.Count == 0
                        ? Lang.T("No pictures")
                        : string.Join(Lang.ListComma, lossyDetails));
            }
        }
    }

    public static Report Process(string input, string output, Options options, string work, IPixelCodec codec)
    {
        var report = new Report();
        var updates = new JsonObject();
        int baseMaxId = 0;
        if (options.Policy is not ImagePolicy.Untouched)
        {
            var graph = PdfGraph.Load(input, work);
            // The highest object id is kept so the update file can number new objects above the
            // existing ones.
            baseMaxId = graph.MaxObjectId;
            report.Total = graph.ImageRefs.Count;
            updates = OptimizeImages(graph, input, options.Policy, work, report, codec);
        }

        var password = options.Password ?? "";
        // Re-process whenever something must actually change — notably "strip privacy
        // data" must rewrite the file even under policy Untouched.
        bool rebuild = options.OptimizeStructure || options.PageIndices != null
            || options.StripMetadata || password.Length > 0;
        // With no image updates and no structural option, the input is copied byte for byte and
        // qpdf never runs.
        if (updates.Count == 0 && !rebuild)
        {
            File.Copy(input, output, overwrite: true); // nothing to do
            return report;
        }

        var args = new List<string> { input };
        if (updates.Count > 0)
        {
            var updateFile = Path.Combine(work, $"update-{Guid.NewGuid():N}.json");
            PdfGraph.WriteUpdate(updates, baseMaxId, updateFile);
            args.Add("--update-from-json=" + updateFile);
        }
        // Streams are always written compressed, even when only metadata is stripped.
        args.Add("--compress-streams=y");
        if (options.OptimizeStructure)
            args.AddRange(["--object-streams=generate", "--recompress-flate", "--compression-level=9"]);
        if (options.StripMetadata) args.AddRange(["--remove-metadata", "--remove-info"]);
        if (options.PageIndices is { } pages)
            args.AddRange(["--pages", ".", string.Join(",", pages.Select(p => p + 1)), "--"]);
        if (password.Length > 0)
            args.AddRange(["--encrypt", "--user-password=" + password, "--owner-password=" + password, "--bits=256", "--"]);
        args.Add(output);
        if (File.Exists(output)) File.Delete(output); // qpdf refuses to overwrite its own input
        Qpdf.Run(args, work);
        return report;
    }

    /// <summary>Largest long edge and largest short edge, in points, over all page media boxes
    /// (inherited from parent nodes where the page has none).</summary>
    private static (double Long, double Short) LargestPage(PdfGraph graph)
    {
        double longest = 0, shortest = 0;
        foreach (string pageRef in graph.PageRefs)
        {
            JsonNode? start = JsonValue.Create(pageRef);
            for (int hops = 0; hops < 32 && graph.Dictionary(start) is { } page; hops++)
            {
                if (graph.Resolve(page["/MediaBox"]) is JsonArray box && box.Count == 4
                    && box.All(n => PdfGraph.Num(n) != null))
                {
                    double w = Math.Abs(PdfGraph.Num(box[2])!.Value - PdfGraph.Num(box[0])!.Value);
                    double h = Math.Abs(PdfGraph.Num(box[3])!.Value - PdfGraph.Num(box[1])!.Value);
                    longest = Math.Max(longest, Math.Max(w, h)); shortest = Math.Max(shortest, Math.Min(w, h));
                    break;
                }
                start = page["/Parent"];
                if (start == null) break;
            }
        }
        return (longest, shortest);
    }

    private static JsonObject OptimizeImages(
        PdfGraph graph, string pdf, ImagePolicy policy, string work, Report report, IPixelCodec codec)
    {
        var updates = new JsonObject();
        var imageRefs = graph.ImageRefs;
        if (imageRefs.Count == 0) return updates;

        // Images used as /SMask or /Mask are collected so they are never turned into JPEG; they
        // stay on the lossless branch below.
        var maskRefs = new HashSet<string>();
        foreach (string imageRef in imageRefs)
            if (graph.StreamDict(imageRef) is { } d)
                foreach (string key in (ReadOnlySpan<string>)["/SMask", "/Mask"])
                    if (PdfGraph.Str(d[key]) is { } refText && PdfGraph.IsRef(refText))
                        maskRefs.Add(refText);

        Dictionary<string, double> placements;
        // Without placements, every image falls back to the page-fit estimate.
        try { placements = Placement.Scan(graph, pdf, work); } // best-effort: unreadable streams scan as none seen
        catch (ConversionException) { placements = new Dictionary<string, double>(); }

        var (pageLong, pageShort) = LargestPage(graph);
        // Resolution of an image with no known placement, taken as fitted to the largest page;
        // null = no page geometry to bound on.
        double? MaxUsefulPpi(int w, int h) => pageLong > 0 && pageShort > 0
            ? Math.Min(Math.Max(w, h) / (pageLong / 72), Math.Min(w, h) / (pageShort / 72))
            : null;
        var candidates = new List<(string Ref, double Factor)>();
        foreach (string imageRef in imageRefs)
        {
            if (graph.StreamDict(imageRef) is not { } d) continue;
            if (PdfGraph.Int(d["/Width"]) is not { } w || PdfGraph.Int(d["/Height"]) is not { } h
                || w * h < 1024) continue;
            // A measured placement wins over the page-fit estimate. An image with neither is
            // skipped in ceiling mode and encoded at native size in lossy mode.
            double? usefulPpi = placements.TryGetValue(imageRef, out double ppi) ? ppi : MaxUsefulPpi(w, h);
            switch (policy)
            {
                // The factor is ceil / u, so it is always below 1 here. A 300 ppi image against a
                // 150 ppi ceiling gets 0.5 and halves both sides; at 160 ppi (within 108 % of 150)
                // it is skipped.
                case ImagePolicy.Lossless { MaxPpi: { } ceil }:
                    // Near-ties are not worth the decode/encode: skip anything within 8 % of the ceiling.
                    if (usefulPpi is not { } u || u <= ceil * 1.08) continue;
                    candidates.Add((imageRef, ceil / u));
                    break;
                case ImagePolicy.Lossless: // exact mode: 16-bit samples would lose their low byte
                    if (PdfGraph.Int(d["/BitsPerComponent"]) != 16) candidates.Add((imageRef, 1));
                    break;
                case ImagePolicy.Lossy { Compression: var c }:
                    // Lossy keeps every image, even at factor 1, so those at or near the target
                    // ppi are still re-encoded at native size.
                    candidates.Add((imageRef, usefulPpi is { } got && got > c.Ppi * 1.08 ? c.Ppi / got : 1));
                    break;
            }
        }
        if (candidates.Count == 0) return updates;

        // Indexed images keep their palette in a separate stream. It is dumped with the candidates
        // so decoding can read it.
        var paletteRefs = candidates
            .Select(p => graph.StreamDict(p.Ref) is { } dict
                ? ImageCodec.PaletteStreamRef(dict["/ColorSpace"], graph)
                : null)
            .Where(x => x != null).Select(x => x!).Distinct().ToList();
        // One dump call covers all candidates and palettes together.
        var dumped = graph.DumpStreams(candidates.Select(p => p.Ref).Concat(paletteRefs).ToList(), pdf, work, "all");
        var paletteFiles = paletteRefs.Where(dumped.ContainsKey).ToDictionary(x => x, x => dumped[x].DataFile);
        foreach (var (imageRef, ppiScale) in candidates)
        {
            if (graph.StreamDict(imageRef) is not { } streamDict
                || !dumped.TryGetValue(imageRef, out var item)) continue;
            var decoded = ImageCodec.Decode(item.Dict, item.DataFile, graph, codec, paletteFiles);
            if (decoded == null) continue;
            PixelImage pixels = decoded.Image;
            // Factors within 0.1 % of 1 count as no downsample, so rounding noise never triggers a
            // resample.
            bool downsample = ppiScale < 0.999;
            if (downsample)
            {
                // Math.Max keeps at least one pixel on each side after extreme scales.
                int resampledWidth = Math.Max(1, (int)Math.Round(pixels.Width * ppiScale));
                int resampledHeight = Math.Max(1, (int)Math.Round(pixels.Height * ppiScale));
                var resampled = ImageCodec.Resample(pixels, resampledWidth, resampledHeight);
                if (resampled == null) continue; // bad dimensions — leave the image as-is
                pixels = resampled;
            }
            string filter; byte[]? data;
            // Soft masks and pictures that look like flat graphics fall back to Flate even under a
            // lossy policy. Four-component (CMYK) pixels go through CmykJpeg instead of the codec.
            if (policy is ImagePolicy.Lossy { Compression: var compression }
                && !maskRefs.Contains(imageRef) && !ImageCodec.LooksLikeGraphic(pixels))
            {
                data = pixels.Components == 4
                    ? CmykJpeg.Encode(pixels, compression.Quality)
                    : codec.EncodeJpeg(pixels, compression.Quality);
                filter = "/DCTDecode";
            }
            else
            {
                data = ImageCodec.Flate(pixels.Data);
                filter = "/FlateDecode";
            }
            if (data == null) continue;
            int original = PdfGraph.Int(graph.Resolve(streamDict["/Length"])) ?? int.MaxValue;
            double threshold = downsample ? original : original * 0.9;
            // When a downsample ran, any output smaller than the original is kept. A plain
            // re-encode must save at least 10 %: an original /Length of 100000 needs under 90000
            // bytes. An unreadable /Length becomes int.MaxValue, so any result passes.
            if (data.Length >= threshold)
            {
                if (policy is ImagePolicy.Lossless) report.KeptSmallerOriginal++;
                continue;
            }
            var dataFile = Path.Combine(work, $"image-{Guid.NewGuid():N}.bin");
            File.WriteAllBytes(dataFile, data);
            var newDict = PdfGraph.Copy(streamDict);
            // The old /Length and /DecodeParms describe the previous encoding and would be wrong
            // for the new data.
            newDict.Remove("/Length"); newDict.Remove("/DecodeParms");
            newDict["/Filter"] = filter;
            newDict["/Width"] = pixels.Width; newDict["/Height"] = pixels.Height;
            // Decoded pixels are 8 bits per component whatever the source depth, so the dictionary
            // must say so.
            newDict["/BitsPerComponent"] = 8;
            if (decoded.ColorSpace != null) newDict["/ColorSpace"] = decoded.ColorSpace.DeepClone();
            newDict.Remove("/SMaskInData"); // never claims the mask belongs inside the data
            updates["obj:" + imageRef] = new JsonObject { ["stream"] = new JsonObject { ["dict"] = newDict, ["datafile"] = dataFile } };
            if (downsample) report.Downsampled++; else report.Reencoded++;
        }
        return updates;
    }
}
