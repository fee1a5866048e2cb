/*
 * Runs conversions from the command line. It attaches to the parent console and parses the
 * arguments into one ExportSettings, a password and a list of full input paths, then converts each
 * input in turn with a single Converter. A bad argument prints its message and returns 2, and no
 * inputs prints the usage and returns 2. Otherwise the exit code is 0 when every file converted
 * and 1 when any failed. Export writes the result lines through whatever writer it is given.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using SlidePress.Core;

namespace SlidePress.App;

internal static class Cli
{
    private const string Usage =
        """
        slidepress - export presentations, documents and PDFs with precise size control
        USAGE: slidepress [options] <file>...
          -f, --format <fmt>     pdf | png | jpeg | tiff | heic | pptx | txt   (default: pdf)
          -q, --quality <name>   original  untouched: nothing re-encoded or resized
                                 print     lossless: every pixel kept, lossless packing
                                 high      lossless: pictures above 300 ppi resized, never JPEG (default)
                                 balanced  150 ppi - JPEG 75%
                                 screen    96 ppi - JPEG 60%
                                 minimum   72 ppi - JPEG 40%
              --ppi <n>          custom maximum image resolution (implies lossy custom quality)
              --jpeg <0-1>       custom JPEG quality (implies lossy custom quality)
              --target-mb <n>    best quality that fits under this size
              --no-restore       keep Office's own JPEG pictures instead of restoring the originals
              --allow-larger     keep the compressed result even if it is bigger
              --gray             grayscale (PowerPoint files, through PowerPoint's own export)
              --strip            remove document metadata
              --password <pw>    protect the PDF with an open password
              --pages <range>    e.g. "1-3, 5, 8-"
              --dpi <n>          resolution for image formats (default: 200)
              --image-quality <0-1>  JPEG/HEIC quality for image formats
              --transparent      transparent background for PNG/TIFF
          -o, --output <dir>     output folder (default: next to each file)
              --suffix <text>    appended to output names
              --replace          replace existing files (old ones go to the Recycle Bin)
        """;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    public static int Run(string[] args)
    {
        // -1 asks Windows to attach to the console of the parent process. The return value is
        // ignored, so running without a parent console is not treated as an error.
        AttachConsole(-1);
        // Console.Out is replaced with an auto-flushing writer on standard output, so each line is
        // pushed out as soon as it is written after attaching.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.WriteLine();

        // Every setting starts from the ExportSettings defaults and is changed only by the options
        // below, except that RevealWhenDone is off for command-line runs.
        var settings = new ExportSettings { RevealWhenDone = false };
        // The password is kept outside the settings and handed to the Converter separately.
        var password = "";
        var inputs = new List<string>();

        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // Consumes the next argument by advancing the shared loop index, so the for loop
                // skips it. It throws when the option is the last argument.
                string Value()
                {
                    if (i + 1 >= args.Length)
                        throw new ArgumentException($"Missing value for {arg}");
                    return args[++i];
                }
                // Parsing uses the invariant culture, so "0.75" reads the same under any locale.
                // Unparseable text falls back to the given default instead of failing; for
                // example, "--dpi abc" gives 200.
                double Number(double fallback) =>
                    double.TryParse(Value(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;

                switch (arg)
                {
                    // Help returns at once, and any later arguments are ignored.
                    case "-h" or "--help":
                        Console.WriteLine(Usage);
                        return 0;
                    case "-f" or "--format":
                        // A null from FromId becomes an ArgumentException, which is reported by
                        // the catch below.
                        settings.Format = OutputFormats.FromId(Value()) ?? throw new ArgumentException("Unknown format");
                        break;
                    case "-q" or "--quality":
                        settings.Preset = QualityPresets.FromId(Value()) ?? throw new ArgumentException("Unknown quality");
                        break;
                    // Options apply in order, so "-q screen --ppi 120" ends as Custom at 120 ppi,
                    // while "--ppi 120 -q screen" ends on screen.
                    case "--ppi":
                        settings.CustomPpi = Number(150);
                        settings.Preset = QualityPreset.Custom;
                        break;
                    case "--jpeg":
                        settings.CustomQuality = Number(0.75);
                        settings.Preset = QualityPreset.Custom;
                        break;
                    // This switches to the TargetSize preset, with 10 used when the number cannot
                    // be parsed.
                    case "--target-mb":
                        settings.TargetSizeMb = Number(10);
                        settings.Preset = QualityPreset.TargetSize;
                        break;
                    case "--no-restore":
                        settings.RestoreOriginalImages = false;
                        break;
                    case "--allow-larger":
                        settings.NeverLarger = false;
                        break;
                    case "--gray":
                        settings.Grayscale = true;
                        break;
                    case "--strip":
                        settings.StripMetadata = true;
                        break;
                    case "--password":
                        password = Value();
                        break;
                    case "--pages":
                        settings.PageRange = Value();
                        break;
                    case "--dpi":
                        settings.ImageDpi = Number(200);
                        break;
                    case "--image-quality":
                        settings.ImageQuality = Number(0.9);
                        break;
                    case "--transparent":
                        settings.TransparentBackground = true;
                        break;
                    case "-o" or "--output":
                        settings.SaveNextToOriginal = false;
                        // A relative folder is resolved against the current directory at parse
                        // time.
                        settings.OutputFolderPath = Path.GetFullPath(Value());
                        break;
                    case "--suffix":
                        settings.FileSuffix = Value();
                        break;
                    case "--replace":
                        settings.ExistingFilePolicy = ExistingFilePolicy.Replace;
                        break;
                    default:
                        // Any other argument starting with '-' is rejected together with the usage
                        // text. Everything else is taken as an input path.
                        if (arg.StartsWith('-'))
                            throw new ArgumentException($"Unknown option {arg}\n\n{Usage}");
                        inputs.Add(Path.GetFullPath(arg));
                        break;
                }
            }
        }
        catch (ArgumentException ex)
        {
            Console.WriteLine(ex.Message);
            return 2;
        }

        if (inputs.Count == 0)
        {
            Console.WriteLine(Usage);
            return 2;
        }

        // One Converter, with its settings and password, serves every input.
        var converter = new Converter(settings, new WinPlatform(), password);
        var failures = 0;
        // A failed file is counted and the loop carries on with the remaining inputs.
        foreach (var input in inputs)
            if (!Export(converter, input, Console.WriteLine))
                failures++;
        return failures == 0 ? 0 : 1;
    }

    /// <summary>Converts one file and writes its result lines, as the command line and the window
    /// show them; false when it failed.</summary>
    internal static bool Export(Converter converter, string input, Action<string> write)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        write($"> {Path.GetFileName(input)}");
        try
        {
            // Progress messages from the converter are indented under the file's header line.
            var result = converter.Convert(input, message => write($"   {message}"));
            // Reduction is scaled to a rounded whole percent, and its sign is flipped for display.
            // For example, 0.254 gives 25 and shows "(-25%)", while -0.1 gives -10 and shows
            // "(+10%)".
            var percent = (int)Math.Round(result.Reduction * 100);
            write($"  OK {FileSize.Format(result.InputBytes)} -> {FileSize.Format(result.OutputBytes)}  " +
                              $"({(percent >= 0 ? "-" : "+")}{Math.Abs(percent)}%)  {stopwatch.Elapsed.TotalSeconds:0.0}s");
            foreach (var output in result.Outputs)
                write($"    {output}");
            foreach (var note in result.Notes)
                write($"    note: {note}");
            return true;
        }
        catch (Exception ex) when (ex is ConversionException or IOException or UnauthorizedAccessException or COMException)
        {
            write($"  FAILED {ex.Message}");
            return false;
        }
    }
}
