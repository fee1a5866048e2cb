/*
 * Entry point: when the first argument is --cli, the remaining arguments go to Cli.Run; otherwise
 * the window app starts through ValnovikApp.Run.
 */
using Valnovik.Common;
using SlidePress.Core;

namespace SlidePress.App;

static class Program
{
    internal static readonly ProductInfo Product = new("Slide PRESS", "SlidePress", "slide-press", "1.3.0", "", null, null);
    internal static readonly SettingsStore<AppSettings> Store = SettingsStore<AppSettings>.For(Product);

    [STAThread]
    static int Main(string[] args)
    {
        WinWords.Add();
        Lang.AppName = Product.DisplayName;
        if (args.Length > 0 && args[0] == "--cli")
            return Cli.Run(args.Skip(1).ToArray());

        return ValnovikApp.Run(Product, args, () => new MainForm(), null);
    }
}
