using System.Text.RegularExpressions;

namespace SlidePress.Core;

public static class Lang
{
    private static readonly Dictionary<string, string> ArabicWords = new();

    public static string AppName { get; set; } = "";
    public static bool Arabic { get; set; }
    public static string ListComma => Arabic ? "، " : ", ";

    public static void Add(string english, string arabic) => ArabicWords[english] = arabic;

    // Translates, then fills each %@ and %d with the next argument.
    public static string T(string text, params object[] args)
    {
        if (Arabic && ArabicWords.TryGetValue(text, out var arabic)) text = arabic;
        var next = 0;
        return Regex.Replace(text, "%[@d]", m => next < args.Length ? args[next++].ToString() : m.Value);
    }

    public static string Pictures(int count) => count == 1 ? T("1 picture") : T("%d pictures", count);
}
