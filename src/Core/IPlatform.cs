namespace SlidePress.Core;

public sealed record PixelImage(int Width, int Height, int Components, byte[] Data);

public interface IPixelCodec
{
    byte[]? EncodeJpeg(PixelImage image, double quality);

    PixelImage? Decode(byte[] encoded);
}

public interface IPlatform : IPixelCodec
{
    void ExportPdf(string input, string pdf, bool grayscale);
    void SavePresentation(string input, string pptx);
    void Recycle(string path);
    void Reveal(string path);
}
