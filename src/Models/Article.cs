/*
 * Defines one rule entry as read from JSON, with display strings computed from its fields, and the
 * user's saved settings, which include a list of favorite entries.
 */
using System.Text.Json.Serialization;

namespace MajesticRules.Models;

/// <summary>One article or numbered rule fragment.</summary>
public sealed record Article(
		[property: JsonPropertyName("id")] string Id,
		[property: JsonPropertyName("project")] string Project,
		[property: JsonPropertyName("server")] string Server,
		[property: JsonPropertyName("kind")] string Kind,
		[property: JsonPropertyName("section")] string Section,
		[property: JsonPropertyName("sectionTitle")] string SectionTitle,
		[property: JsonPropertyName("code")] string Code,
		[property: JsonPropertyName("title")] string Title,
		[property: JsonPropertyName("text")] string Text,
		[property: JsonPropertyName("explanation")] string Explanation,
		[property: JsonPropertyName("note")] string Note,
		[property: JsonPropertyName("exception")] string Exception,
		[property: JsonPropertyName("penalty")] string Penalty,
		[property: JsonPropertyName("url")] string Url,
		[property: JsonPropertyName("stars")] int Stars)
{
	/// <summary>
	/// Kind "law" selects the first label and any other kind the second; the code and section title
	/// follow, separated by a spaced middle dot.
	/// </summary>
	public string Badge => $"{(Kind == "law" ? "СТАТЬЯ" : "ПУНКТ")} {Code}  ·  {SectionTitle}";
	/// <summary>
	/// A title of 210 characters or fewer is returned unchanged; a 300-character title becomes its
	/// first 210 characters plus an ellipsis, 211 in all.
	/// </summary>
	public string Preview => Title.Length <= 210 ? Title : Title[..210] + "…";
	/// <summary>
	/// Project "ro" selects the first display name and any other value the second; the server
	/// segment appears only for "law" entries.
	/// </summary>
	public string Context => (Project == "ro" ? "Россия Онлайн" : "Majestic RP") +
		" / " + (Kind == "law" ? $"{Server} / " : "") + SectionTitle;

	/// <summary>
	/// Blank parts are filtered out, so empty fields leave no empty paragraphs; with Stars 3 and
	/// only Text set, the result is the heading, Text and the star line, joined by blank lines.
	/// </summary>
	public string FullText => string.Join("\n\n", new[]
	{
		$"{Code} — {Title}", Text, Label("Пояснение", Explanation), Label("Примечание", Note),
		Label("Исключение", Exception), Label("Наказание", Penalty),
		Stars > 0 ? $"Розыск: {Stars} ★" : ""
	}.Where(s => !string.IsNullOrWhiteSpace(s)));

	/// <summary>
	/// Returns an empty string for a blank value so that the filter in FullText drops it.
	/// </summary>
	private static string Label(string label, string value) => string.IsNullOrWhiteSpace(value) ? "" : $"{label}: {value}";
}

/// <summary>
/// Defaults shown here apply to a newly constructed instance.
/// </summary>
public sealed class Preferences
{
	public string Project { get; set; } = "majestic";
	public string Server { get; set; } = "New York";
	public bool AlwaysOnTop { get; set; }
	public string Backend { get; set; } = "https://backend.example";
	public string GlobalHotkey { get; set; } = "Ctrl+Shift+Space";
	public List<Article> Favorites { get; set; } = new();
}
