using MajesticRules.Models;

namespace MajesticRules.Services;

/// <summary>
/// Refreshing is true when a refreshed snapshot of the same list follows this one.
/// </summary>
public sealed record RuleSnapshot(List<Article> Articles, string Error, bool Refreshing);
