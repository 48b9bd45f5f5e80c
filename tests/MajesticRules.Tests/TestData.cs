/*
 * Test helpers: FakeHandler stands in for the network behind HttpClient, and TestData makes
 * temporary folders and small JSON bases. The bases have the shape RuleRepository.Parse reads: a
 * data object of section keys, each with a url and an articles array.
 */
using System.Net;

namespace MajesticRules.Tests;

/// <summary>Answers every request from the current Answer; a null answer is a 404.</summary>
sealed class FakeHandler(Func<Uri, byte[]?> answer) : HttpMessageHandler
{
    /// <summary>
    /// Settable, so a test can change the answer after a first load.
    /// </summary>
    public Func<Uri, byte[]?> Answer { get; set; } = answer;
    public int Calls { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Counts every request, 404s included.
        Calls++;
        var body = Answer(request.RequestUri!);
        return Task.FromResult(body == null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}

static class TestData
{
    public static string TempFolder() => Directory.CreateTempSubdirectory("majestic-tests-").FullName;

    public static byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// With $$ raw strings single braces are literal JSON and {{...}} interpolates. For example,
    /// Base("UK", Entry("1", "A")) yields one UK section with a single article whose code is 1,
    /// title A and text "Текст A".
    /// </summary>
    public static string Base(string section, params string[] articles) =>
        $$"""{"data": {"{{section}}": {"url": "https://example.test/{{section}}", "articles": [{{string.Join(",", articles)}}]} } }""";

    /// <summary>
    /// extra is pasted right after the text field, so it must begin with a comma, as in the star
    /// tests.
    /// </summary>
    public static string Entry(string code, string title, string extra = "") =>
        $$"""{"code": "{{code}}", "title": "{{title}}", "text": "Текст {{title}}"{{extra}} }""";
}
