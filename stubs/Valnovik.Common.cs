// Stand-in for the maker's shared library Valnovik.Common, which is not available here: only
// the members that SlidePress calls, written from its callers.
using System.Text.Json;
using System.Windows.Forms;

namespace Valnovik.Common;

/// <summary>Names and version of a product; the last three values are not read here.</summary>
public sealed record ProductInfo(string DisplayName, string Name, string Slug, string Version,
    string Extra, object? ExtraOption, object? ExtraValue);

public sealed class SettingsStore<T> where T : new()
{
    public string FilePath { get; }

    private SettingsStore(string filePath) => FilePath = filePath;

    public static SettingsStore<T> For(ProductInfo product) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), product.Name, "settings.json"));

    public T Load()
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath)) ?? new T(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new T(); }
    }

    public void Save(T settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
    }
}

public static class ValnovikApp
{
    public static int Run(ProductInfo product, string[] args, Func<Form> createMainForm, object? options)
    {
        Application.EnableVisualStyles();
        Application.Run(createMainForm());
        return 0;
    }
}
