/*
 * Checks a backend for a newer desktop release and downloads it. CheckAsync reads
 * desktop/latest.json, compares its version with the running assembly's, and returns the release
 * with an absolute package URL, or null when the release is not newer. PrepareAsync downloads that
 * package into a fresh job folder, checks its SHA-256 and extracts it into payload, returning the
 * paths UpdateInstaller.Start needs.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MajesticRules.Services;

public static class DesktopUpdater
{
	/// <summary>
	/// ToString(3) gives the major.minor.patch form, e.g. 1.0.0, which ParseVersion accepts.
	/// </summary>
	public static string CurrentVersion => typeof(DesktopUpdater).Assembly.GetName().Version!.ToString(3);

	public static Version ParseVersion(string value)
	{
		// Only major.minor.patch in digits is accepted, the same form as CurrentVersion.
		if (!Regex.IsMatch(value, @"^\d+\.\d+\.\d+$") || !Version.TryParse(value, out Version? version))
		{
			throw new IOException("Некорректная версия обновления: " + value);
		}
		return version;
	}

	public static async Task<DesktopRelease?> CheckAsync(HttpClient http, string backend, CancellationToken token)
	{
		// TrimEnd lets the backend address end with or without a slash.
		Uri latest = new(backend.TrimEnd('/') + "/desktop/latest.json");
		DesktopRelease release = JsonSerializer.Deserialize<DesktopRelease>(await http.GetStringAsync(latest, token), LocalStore.Json)
			?? throw new IOException("Пустой ответ сервера обновлений.");
		// An equal version returns null, so the running release is never offered again.
		if (ParseVersion(release.Version) <= ParseVersion(CurrentVersion))
		{
			return null;
		}
		// A relative package address is resolved against latest.json.
		return release with { Url = new Uri(latest, release.Url).ToString() };
	}

	public static async Task<PreparedUpdate> PrepareAsync(HttpClient http, LocalStore store, DesktopRelease release, CancellationToken token)
	{
		// A Guid-named folder under updates is the only kind CleanCompletedJobs and
		// ValidateJobPath accept.
		string directory = Path.Combine(store.Root, "updates", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(directory);
		string package = Path.Combine(directory, "package.zip");
		await using (Stream source = await http.GetStreamAsync(release.Url, token))
		await using (FileStream target = File.Create(package))
		{
			await source.CopyToAsync(target, token);
		}
		// The comparison ignores case, so lower- and upper-case hex both match.
		if (!string.Equals(UpdateInstaller.Hash(package), release.Sha256, StringComparison.OrdinalIgnoreCase))
		{
			// A mismatched package is deleted together with its folder, so no job is left behind.
			Directory.Delete(directory, true);
			throw new IOException("Пакет обновления повреждён: контрольная сумма не совпадает.");
		}
		string payload = Path.Combine(directory, "payload");
		ZipFile.ExtractToDirectory(package, payload);
		return new PreparedUpdate(release, directory, payload);
	}
}
