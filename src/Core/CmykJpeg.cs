using BitMiracle.LibJpeg;

namespace SlidePress.Core;

public static class CmykJpeg
{
    public static byte[] Encode(PixelImage image, double quality)
    {
        int stride = image.Width * image.Components;
        var rows = Enumerable.Range(0, image.Height).Select(y => new SampleRow(
            image.Data.AsSpan(y * stride, stride).ToArray(), image.Width, 8, (byte)image.Components)).ToArray();
        using var output = new MemoryStream();
        using var jpeg = new JpegImage(rows, image.Components switch { 1 => Colorspace.Grayscale, 3 => Colorspace.RGB, _ => Colorspace.CMYK });
        jpeg.WriteJpeg(output, new CompressionParameters { Quality = (int)Math.Round(quality * 100) });
        return output.ToArray();
    }
}
