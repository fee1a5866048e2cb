/*
 * Runs a command-line tool, qpdf unless another program is named, in the given working folder and
 * returns its standard output as text. Any exit code other than 0 or 3 raises ConversionException
 * carrying the tool's trimmed standard error. The tests also drive pdftotext through it.
 */
using System.Diagnostics;
using System.Text;

namespace SlidePress.Core;

public static class Qpdf
{
    // Exit 3 only means warnings.
    public static string Run(IEnumerable<string> args, string work, string program = "qpdf")
    {
        // net48 has no ArgumentList, so each argument is quoted.
        using var process = Process.Start(new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            WorkingDirectory = work, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8,
        })!;
        // Standard error is drained in the background while standard output is read, so neither
        // pipe can fill and stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode is not (0 or 3))
            throw new ConversionException($"{program}: {error.Result.Trim()}");
        return output;
    }
}
