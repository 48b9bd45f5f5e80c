using System.IO;
using System.Text;
using System.Text.Json;
using MajesticRules.Models;

namespace MajesticRules.Services;

/// <summary>
/// The program's folder: settings.json, cached copies of the rules under cache/ and update jobs
/// under updates/.
/// </summary>
public sealed class LocalStore
{
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public string Root { get; }
    public LocalStore(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MajesticRules");
        Directory.CreateDirectory(Root);
    }
    /// <summary>
    /// The bytes go to a temporary file beside the target, which then replaces it, so a reader
    /// never sees a half-written file.
    /// </summary>
    public static void AtomicWrite(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>
    /// Without refresh a saved copy is used as is. Otherwise the download is tried first, then the
    /// saved copy, then the copy built into the program. Source is "сеть" for fresh text, else a
    /// status text for the user.
    /// </summary>
    public async Task<(string Text, string Source)> ReadAsync(string project, string file, Func<CancellationToken, Task<string?>> download, bool refresh, CancellationToken token)
    {
        var cached = Path.Combine(Root, "cache", project, file);
        if (!refresh && File.Exists(cached)) return (await File.ReadAllTextAsync(cached, token), Saved(cached));
        var text = await download(token);
        if (text != null)
        {
            AtomicWrite(cached, Encoding.UTF8.GetBytes(text));
            return (text, "сеть");
        }
        if (File.Exists(cached)) return (await File.ReadAllTextAsync(cached, token), Saved(cached));
        var builtIn = Path.Combine(AppContext.BaseDirectory, "Assets", Path.GetFileNameWithoutExtension(file) + ".json");
        if (File.Exists(builtIn)) return (await File.ReadAllTextAsync(builtIn, token), "Нет соединения: показана встроенная копия");
        throw new IOException("Нет сохранённых данных и нет соединения с сетью.");
    }
    static string Saved(string path) => $"Сохранённая копия от {File.GetLastWriteTime(path):dd.MM.yyyy HH:mm}";
    public Preferences LoadPreferences()
    {
        var path = Path.Combine(Root, "settings.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), Json) ?? new() : new();
    }
    public void SavePreferences(Preferences preferences) =>
        AtomicWrite(Path.Combine(Root, "settings.json"), JsonSerializer.SerializeToUtf8Bytes(preferences, Json));
}
