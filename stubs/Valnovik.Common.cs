// Stand-in for the maker's shared library (not available here): the members SlidePress calls.
using System.Text.Json;
using System.Windows.Forms;

namespace Valnovik.Common;

public sealed record ProductInfo(string DisplayName, string Name, string Slug, string Version, string Extra, object? Option, object? Value);

public sealed class SettingsStore<T>(string file) where T : new()
{
    public static SettingsStore<T> For(ProductInfo product) =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), product.Name, "settings.json"));

    public T Load()
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(file)) ?? new T(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new T(); }
    }

    public void Save(T settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(settings));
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
