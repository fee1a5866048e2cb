// Stand-in for PowerPoint and Word (not available here): LibreOffice, and Ghostscript for grayscale, do the work.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Office;

[ProgId("PowerPoint.Application")]
public class PowerPointApplication
{
    public PowerPointApplication Presentations => this;
    public PowerPointApplication Documents => this;

    /// <summary>
    /// This stub ignores readOnly, untitled and withWindow and just wraps the path, unlike
    /// PowerPoint, which honours them.
    /// </summary>
    public OfficeFile Open(string fileName, int readOnly = -1, int untitled = 0, int withWindow = 0) => new(fileName);

    /// <summary>
    /// Quit does nothing in this stub, unlike Office, which closes the application.
    /// </summary>
    public void Quit() { }
}

[ProgId("Word.Application")]
public sealed class WordApplication : PowerPointApplication;

public sealed class OfficeFile(string fileName)
{
    public OfficeFile PrintOptions => this;
    public int PrintColorType { get; set; } = 1; // 2: grayscale

    public void SaveAs(string path, int format)
    {
        var work = Path.Combine(Path.GetTempPath(), "office-" + Guid.NewGuid());
        var type = format == 24 ? "pptx" : "pdf";
        var converted = $"{work}/{Path.GetFileNameWithoutExtension(fileName)}.{type}";
        bool gray = PrintColorType == 2 && format != 24;
        try
        {
            Run("soffice", $"--headless \"-env:UserInstallation=file://{work}/profile\" --convert-to {type} --outdir \"{work}\" \"{fileName}\"");
            if (gray) Run("gs", $"-q -dSAFER -dBATCH -dNOPAUSE -sDEVICE=pdfwrite -sColorConversionStrategy=Gray -dProcessColorModel=/DeviceGray -o \"{work}/gray.pdf\" \"{converted}\"");
            File.Copy(gray ? work + "/gray.pdf" : converted, path, true);
        }
        catch (FileNotFoundException)
        {
            throw new COMException("Cannot convert " + fileName);
        }
        finally
        {
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }
    }

    public void Close() { }

    private static void Run(string program, string arguments) =>
        Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!.WaitForExit();
}
