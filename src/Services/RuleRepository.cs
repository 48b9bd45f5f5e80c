/*
 * Loads rule and law articles from a remote JSON database through a LocalStore cache, converts
 * them into Article records, and searches them. LoadAsync fetches each needed file at once. Each
 * download is checked with Parse before the store keeps it, and the text the store returns is
 * parsed again into articles. LoadLiveAsync calls LoadAsync once without refreshing and, if asked,
 * once more with refreshing. A catalog read at construction maps projects to their servers and,
 * under the "sections" key, section names to display titles.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MajesticRules.Models;

namespace MajesticRules.Services;

public sealed class RuleRepository
{
    readonly LocalStore store;
    readonly HttpClient http;
    readonly string assets;
    public Dictionary<string, Dictionary<string, string>> Catalog { get; }
    public const string BaseUrl = "https://raw.githubusercontent.com/evvolia/majestic-laws-db/refs/heads/main/";
    public RuleRepository(LocalStore localStore, string? assetsPath = null, HttpClient? httpClient = null)
    {
        // When no client is given, a new HttpClient with an 18-second timeout is created.
        store = localStore; http = httpClient ?? new() { Timeout = TimeSpan.FromSeconds(18) };
        assets = assetsPath ?? Path.Combine(AppContext.BaseDirectory, "Assets");
        // Read synchronously at construction, so a missing or malformed catalog.json makes the
        // constructor throw.
        Catalog = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Path.Combine(assets, "catalog.json")))!;
        Directory.CreateDirectory(Path.Combine(store.Root, "cache"));
    }
    /// <summary>
    /// Throws KeyNotFoundException for a project that is not in the catalog.
    /// </summary>
    public string[] Servers(string project) => Catalog[project].Keys.ToArray();
    /// <summary>
    /// The first snapshot comes from a non-refreshing load, and its third argument tells the caller
    /// whether a refreshed snapshot will follow. The cancellation checks after each await stop a
    /// snapshot from being yielded once the token is cancelled.
    /// </summary>
    public async IAsyncEnumerable<RuleSnapshot> LoadLiveAsync(string project, string kind, string server, bool refresh, [EnumeratorCancellation] CancellationToken token)
    {
        var (items, error) = await LoadAsync(project, kind, server, false, token);
        token.ThrowIfCancellationRequested();
        yield return new(items, error, refresh);
        if (!refresh) yield break;
        var refreshed = await LoadAsync(project, kind, server, true, token);
        token.ThrowIfCancellationRequested();
        yield return new(refreshed.Articles, refreshed.Error, false);
    }
    public async Task<(List<Article> Articles, string Error)> LoadAsync(string project, string kind, string server, bool refresh, CancellationToken token)
    {
        // A law kind reads one file named after the server; any other kind reads the three shared
        // rules files.
        var names = kind == "law" ? [server] : (string[])["general", "events", "organizations"];
        var tasks = names.Select(async name =>
        {
            var file = kind == "law" ? $"laws/{server}/{name}.json" : $"rules/{name}.jsonc";
            // The delegate parses the download before returning it, so malformed text counts as a
            // failed update. Only the listed exception types are logged and turned into null; any
            // other exception propagates.
            var json = await store.ReadAsync(project, file, async cancellation =>
            {
                try
                {
                    var text = await http.GetStringAsync(BaseUrl + file, cancellation);
                    Parse(text, project, kind, name);
                    return text;
                }
                catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or TimeoutException or JsonException or InvalidDataException)
                {
                    Trace.TraceWarning("Не удалось обновить {0}/{1}: {2}", project, file, ex.Message);
                    return null;
                }
            }, refresh, token);
            // A file whose source is "сеть" adds an empty status; any other source name is
            // reported as the status.
            return (Articles: Parse(json.Text, project, kind, name), Status: json.Source == "сеть" ? "" : json.Source);
        });
        var files = await Task.WhenAll(tasks);
        // Duplicate statuses are merged, so a load where every file comes from "сеть" gives an
        // empty Error.
        return (files.SelectMany(x => x.Articles).ToList(), string.Join("; ", files.Select(x => x.Status).Distinct()));
    }
    public List<Article> Parse(string json, string project, string kind, string server)
    {
        string Get(JsonElement element, string name)
        {
            // Only string and number values are read; a missing property or any other kind gives
            // "".
            return element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
        }
        // Comments and trailing commas are allowed, which the .jsonc rules files need.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Некорректная структура базы.");
        var result = new List<Article>();
        foreach (var section in data.EnumerateObject())
        {
            if (section.Value.ValueKind != JsonValueKind.Object || !section.Value.TryGetProperty("articles", out var articles) || articles.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Некорректный раздел базы.");
            // A title from catalog "sections" is used first, then the built-in names, then the raw
            // key.
            var sectionTitle = Catalog["sections"].GetValueOrDefault(section.Name, section.Name switch { "Konstituciya" => "Конституция", "UK" => "Уголовный кодекс", "AK" => "Административный кодекс", "PK" => "Процессуальный кодекс", _ => section.Name });
            var counts = new Dictionary<string, int>();
            foreach (var item in articles.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Некорректная статья в базе.");
                var code = Get(item, "code");
                // An article with no code gets the first 16 hex digits of the SHA-256 of its title
                // plus text.
                var baseId = code.Length > 0 ? code : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Get(item, "title") + Get(item, "text")))).Substring(0, 16);
                // The counter starts fresh for each section and makes repeated ids unique: two
                // "5.1" articles in one section get suffixes 0 and 1.
                var n = counts.GetValueOrDefault(baseId); counts[baseId] = n + 1;
                // Stars must be an integer and are clamped to 0..6, so 9 becomes 6 and -2 becomes
                // 0. A missing or fractional value gives 0.
                var wanted = item.TryGetProperty("wanted_stars", out var stars) && stars.ValueKind == JsonValueKind.Number && stars.TryGetInt32(out var parsedStars) ? Math.Clamp(parsedStars, 0, 6) : 0;
                result.Add(new($"{project}:{(kind == "law" ? server : "rules")}:{section.Name}:{baseId}:{n}", project, kind == "law" ? server : "", kind, section.Name, sectionTitle, code, Get(item, "title"), Get(item, "text"), Get(item, "explanation"), Get(item, "note"), Get(item, "exception"), Get(item, "penalty"), Get(section.Value, "url"), wanted));
            }
        }
        // An empty database is treated as invalid, so the downloader rejects it like any other
        // parse failure.
        return result.Count > 0 ? result : throw new InvalidDataException("База не содержит статей.");
    }
    public static IEnumerable<Article> Search(IEnumerable<Article> articles, string query)
    {
        var words = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return articles;
        // Every query word must appear in the text or section title. Matches whose code equals the
        // whole query rank first, then matches whose title contains it. The sort is stable, so
        // ties keep their input order, and the query runs only when enumerated.
        return articles.Select(a => new { a, hay = Normalize(a.FullText + " " + a.SectionTitle) }).Where(x => words.All(x.hay.Contains)).OrderByDescending(x => Normalize(x.a.Code) == Normalize(query) ? 2 : Normalize(x.a.Title).Contains(Normalize(query)) ? 1 : 0).Select(x => x.a);
    }
    /// <summary>
    /// Lowercases the text, folds ё to е, and collapses whitespace runs into single spaces, so "
    /// Ёж\tУК " becomes "еж ук".
    /// </summary>
    static string Normalize(string value) => Regex.Replace(value.ToLowerInvariant().Replace('ё', 'е'), @"\s+", " ").Trim();
}
