/*
 * Tests RuleRepository loading, parsing and searching, Article display text, and a preferences
 * round trip. Each test builds a repository over a temporary LocalStore, the test Assets folder
 * and a FakeHandler. A test can swap the handler's answer between calls to act as a changed or
 * lost network. Loading tests first fill the cache with one call, then change the answer and check
 * what the next call returns.
 */
using System.Text.Json;
using MajesticRules.Models;
using MajesticRules.Services;
using Xunit;

namespace MajesticRules.Tests;

public class RuleRepositoryTests
{
    static readonly string Assets = Path.Combine(AppContext.BaseDirectory, "Assets");

    /// <summary>
    /// Also returns the handler, so tests can swap answers and count requests, and the store, so
    /// they can inspect cache files.
    /// </summary>
    static (RuleRepository Repository, FakeHandler Handler, LocalStore Store) Create(Func<Uri, byte[]?> answer)
    {
        var handler = new FakeHandler(answer);
        var store = new LocalStore(TestData.TempFolder());
        return (new RuleRepository(store, Assets, new HttpClient(handler)), handler, store);
    }

    static byte[] Laws(string title) => TestData.Bytes(TestData.Base("UK", TestData.Entry("1.1", title)));

    [Fact]
    public async Task LawsGiveTheCachedCopyFirstAndTheRefreshedOneSecond()
    {
        // Only the exact URL of the New York laws answers, with the space encoded as %20.
        var (repository, handler, _) = Create(uri => uri.AbsoluteUri == RuleRepository.BaseUrl + "laws/New%20York/New%20York.json" ? Laws("Старая") : null);
        await repository.LoadAsync("majestic", "law", "New York", true, CancellationToken.None);
        handler.Answer = _ => Laws("Новая");

        // Records the request count at each yield: 1 at the first snapshot shows the cached copy
        // comes out before any new request, and 2 at the second shows the refresh followed.
        var seen = new List<(RuleSnapshot Snapshot, int Calls)>();
        await foreach (var snapshot in repository.LoadLiveAsync("majestic", "law", "New York", true, CancellationToken.None))
            seen.Add((snapshot, handler.Calls));

        Assert.Equal(2, seen.Count);
        Assert.Equal(("Старая", true, 1), (seen[0].Snapshot.Articles.Single().Title, seen[0].Snapshot.Refreshing, seen[0].Calls));
        Assert.StartsWith("Сохранённая копия от ", seen[0].Snapshot.Error);
        Assert.Equal(("Новая", false, "", 2), (seen[1].Snapshot.Articles.Single().Title, seen[1].Snapshot.Refreshing, seen[1].Snapshot.Error, seen[1].Calls));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("""{"data": {"UK": {"articles": []}}}""")]
    public async Task AFailedDownloadFallsBackToTheSavedCopy(string? answer)
    {
        // The first case is a 404; the second is well-formed but has no articles, which Parse
        // rejects. Both must fall back to the saved copy.
        var (repository, handler, store) = Create(_ => Laws("Сохранённая"));
        await repository.LoadAsync("majestic", "law", "New York", true, CancellationToken.None);
        handler.Answer = _ => answer == null ? null : TestData.Bytes(answer);

        var (articles, error) = await repository.LoadAsync("majestic", "law", "New York", true, CancellationToken.None);

        Assert.Equal("Сохранённая", articles.Single().Title);
        Assert.StartsWith("Сохранённая копия от ", error);
        // The cache file must stay byte-for-byte unchanged under
        // cache/project/laws/server/server.json in the store.
        Assert.Equal(Laws("Сохранённая"), File.ReadAllBytes(Path.Combine(store.Root, "cache", "majestic", "laws", "New York", "New York.json")));
    }

    [Fact]
    public async Task RulesWithNothingSavedFallBackToTheBuiltInCopies()
    {
        // With no network and no cache, rules still load from the Assets folder as three sections.
        var (repository, _, _) = Create(_ => null);

        var (articles, error) = await repository.LoadAsync("ro", "rules", "Москва", true, CancellationToken.None);

        Assert.Equal(["Общие правила", "Правила мероприятий", "Правила организаций"], articles.Select(a => a.SectionTitle));
        Assert.Equal("Нет соединения: показана встроенная копия", error);
    }

    [Fact]
    public async Task RulesWithCommentsAndTrailingCommasLoadFromTheNetwork()
    {
        // The answer has a line comment, a block comment and trailing commas, which the loader
        // must accept while still reporting no error.
        var (repository, _, _) = Create(_ => TestData.Bytes("""
            // Правила
            {"data": {"Общие": {"articles": [{"code": "1", "title": "Пункт"}, /* конец */ ]}, }, }
            """));

        var (articles, error) = await repository.LoadAsync("ro", "rules", "Москва", true, CancellationToken.None);

        Assert.Equal((3, ""), (articles.Count, error));
    }

    [Fact]
    public async Task LawsWithNothingSavedAndNoNetworkFail()
    {
        var (repository, _, _) = Create(_ => null);

        // With no cache and no network, laws throw instead of returning an empty list.
        var error = await Assert.ThrowsAsync<IOException>(() => repository.LoadAsync("majestic", "law", "New York", false, CancellationToken.None));

        Assert.Equal("Нет сохранённых данных и нет соединения с сетью.", error.Message);
    }

    [Fact]
    public void SettingsRoundTripWithAFavourite()
    {
        var root = TestData.TempFolder();
        var (repository, _, _) = Create(_ => null);
        // Parse builds a real Article to store as a favourite.
        var favorite = repository.Parse(TestData.Base("UK", TestData.Entry("2.1", "Кража")), "majestic", "law", "Detroit").Single();
        // A fresh store defaults to the New York server.
        Assert.Equal("New York", new LocalStore(root).LoadPreferences().Server);

        new LocalStore(root).SavePreferences(new Preferences { Server = "Detroit", AlwaysOnTop = true, Favorites = [favorite] });
        var loaded = new LocalStore(root).LoadPreferences();

        Assert.Equal(("Detroit", true, "majestic"), (loaded.Server, loaded.AlwaysOnTop, loaded.Project));
        // Record equality checks that every field of the favourite survives serialization.
        Assert.Equal(favorite, loaded.Favorites.Single());
    }

    [Fact]
    public void ParseGivesIdsWithARunningSuffixAndHashesEntriesWithoutCode()
    {
        var (repository, _, _) = Create(_ => null);
        // Two entries share code 1 and one has no code.
        var json = TestData.Base("UK", TestData.Entry("1", "Первая"), TestData.Entry("1", "Вторая"), TestData.Entry("", "Без номера"));

        var laws = repository.Parse(json, "majestic", "law", "New York");
        var rules = repository.Parse(json, "majestic", "rules", "general");

        // An Id is project:server:section:code:n, where n counts repeats of the same key, 0 then
        // 1. A codeless entry gets a 16-hex-digit hash in place of the code, stable across parses.
        // For rules the server part is "rules" and Server is empty.
        Assert.Equal("majestic:New York:UK:1:0", laws[0].Id);
        Assert.Equal("majestic:New York:UK:1:1", laws[1].Id);
        Assert.Matches("^majestic:New York:UK:[0-9A-F]{16}:0$", laws[2].Id);
        Assert.Equal(laws[2].Id, repository.Parse(json, "majestic", "law", "New York")[2].Id);
        Assert.Equal(("majestic:rules:UK:1:0", ""), (rules[0].Id, rules[0].Server));
    }

    [Fact]
    public void ParseTakesSectionTitlesFromTheCatalogFirst()
    {
        var (repository, _, _) = Create(_ => null);
        // DK and UK are in the catalog and get their full titles; an unknown key keeps the key as
        // its title; order follows the JSON.
        var json = """{"data": {"DK": {"articles": [{"code": "1"}]}, "UK": {"articles": [{"code": "1"}]}, "Prochee": {"articles": [{"code": "1"}]}}}""";

        var titles = repository.Parse(json, "majestic", "law", "New York").Select(a => a.SectionTitle);

        Assert.Equal(["Дорожный кодекс", "Уголовный кодекс", "Prochee"], titles);
    }

    [Fact]
    public void ParseClampsStarsAndZeroesOddValues()
    {
        var (repository, _, _) = Create(_ => null);
        // In entry order: 9 is clamped to 6; negative, fractional, string and missing values
        // become 0; 4 is kept.
        var entries = new[] { ", \"wanted_stars\": 9", ", \"wanted_stars\": -2", ", \"wanted_stars\": 2.5", ", \"wanted_stars\": \"3\"", "", ", \"wanted_stars\": 4" };
        var json = TestData.Base("UK", entries.Select((extra, i) => TestData.Entry(i.ToString(), "Статья", extra)).ToArray());

        Assert.Equal([6, 0, 0, 0, 0, 4], repository.Parse(json, "majestic", "law", "New York").Select(a => a.Stars));
    }

    [Theory]
    [InlineData("""{"items": []}""", "Некорректная структура базы.")]
    [InlineData("""{"data": {"UK": {"url": "x"}}}""", "Некорректный раздел базы.")]
    [InlineData("""{"data": {"UK": {"articles": ["1.1"]}}}""", "Некорректная статья в базе.")]
    [InlineData("""{"data": {"UK": {"articles": []}}}""", "База не содержит статей.")]
    public void ParseRejectsInvalidStructureAndABaseWithoutArticles(string json, string message)
    {
        var (repository, _, _) = Create(_ => null);

        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => repository.Parse(json, "majestic", "law", "New York")).Message);
    }

    /// <summary>
    /// Server is filled only for laws, matching what Parse produces.
    /// </summary>
    static Article Make(string code, string title, string text = "", string kind = "law") =>
        new("id:" + code, "majestic", kind == "law" ? "New York" : "", kind, "UK", "Уголовный кодекс", code, title, text, "", "", "", "", "", 0);

    [Fact]
    public void SearchNeedsEveryWordAndRanksCodeBeforeTitle()
    {
        var inText = Make("7", "Хулиганство", "см. статью 12 кодекса");
        var inTitle = Make("5", "Поправка 12 к кодексу");
        var code = Make("12", "Кража");

        // "12" hits the code of one article, the title of another and the text of the third, and
        // results rank in that order.
        Assert.Equal([code, inTitle, inText], RuleRepository.Search([inText, inTitle, code], "12"));
        // All words must match, case and extra spaces are ignored, and only inTitle contains both
        // words.
        Assert.Equal([inTitle], RuleRepository.Search([inText, inTitle, code], "12  ПОПРАВКА"));
    }

    [Fact]
    public void SearchFoldsYoToYeAndKeepsEverythingForAnEmptyQuery()
    {
        var articles = new[] { Make("1", "Ёлка на дороге"), Make("2", "Елочная гирлянда") };

        // Ё and Е fold together in both directions, and a whitespace-only query keeps every
        // article.
        Assert.Equal(articles[..1], RuleRepository.Search(articles, "ЕЛКА"));
        Assert.Equal(articles[1..], RuleRepository.Search(articles, "ёлочная"));
        Assert.Equal(articles, RuleRepository.Search(articles, "   "));
    }

    [Fact]
    public void ArticleShowsBadgePreviewContextAndFullText()
    {
        // A 300-letter title previews as 210 letters plus an ellipsis; a Penalty of one space is
        // left out of FullText, as empty fields are.
        var law = Make("1.1", new string('а', 300)) with { Explanation = "Пояснение к статье", Penalty = " ", Stars = 3 };
        // Rules get a different badge word and a context without a server.
        var rule = Make("2.4", "Короткое", kind: "rules") with { Project = "ro", SectionTitle = "Общие правила" };

        Assert.Equal("СТАТЬЯ 1.1  ·  Уголовный кодекс", law.Badge);
        Assert.Equal("ПУНКТ 2.4  ·  Общие правила", rule.Badge);
        Assert.Equal(new string('а', 210) + "…", law.Preview);
        Assert.Equal("Короткое", rule.Preview);
        Assert.Equal("Majestic RP / New York / Уголовный кодекс", law.Context);
        Assert.Equal("Россия Онлайн / Общие правила", rule.Context);
        Assert.Equal($"1.1 — {law.Title}\n\nПояснение: Пояснение к статье\n\nРозыск: 3 ★", law.FullText);
        Assert.Equal("2.4 — Короткое", rule.FullText);
    }
}
