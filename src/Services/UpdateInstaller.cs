/*
 * Installs a prepared update by handing control to a copy of the running executable. Start runs in
 * the app: it checks the install, hashes the payload into job.json, and launches the copy with
 * --apply-update. RunAsync runs in that copy: it validates the job, takes a per-install mutex,
 * verifies the payload before and after the app exits, swaps the files with backups, and
 * relaunches with --update-job. MarkHealthy in the new version writes the "healthy" marker;
 * without it, the files are rolled back. CleanCompletedJobs later removes successful job folders,
 * which share the job.json, payload, backup, ready, healthy and result.txt files.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace MajesticRules.Services;

public static class UpdateInstaller
{
	/// <summary>
	/// A job folder is removed only when its result.txt starts with the success text and was last
	/// written at least two minutes ago, so failed jobs stay on disk; an IO or access error skips
	/// that folder.
	/// </summary>
	public static void CleanCompletedJobs(LocalStore store)
	{
		string directory = Path.Combine(store.Root, "updates");
		if (!Directory.Exists(directory))
		{
			return;
		}

		foreach (string path in Directory.GetDirectories(directory))
		{
			try
			{
				// Only folders named as a GUID in "N" format (32 hex digits) count as jobs.
				if (!Guid.TryParseExact(Path.GetFileName(path), "N", out _))
				{
					continue;
				}

				string result = Path.Combine(path, "result.txt");
				if (File.Exists(result) &&
					File.GetLastWriteTimeUtc(result) <= DateTime.UtcNow.AddMinutes(-2) &&
					File.ReadAllText(result).StartsWith("Updated to ", StringComparison.Ordinal))
				{
					// Throws unless the folder sits directly under the LocalApplicationData
					// updates root with no link in its chain; the catch below then leaves the
					// folder in place.
					ValidateJobPath(Path.Combine(path, "job.json"));
					// Walks the whole tree first, so a link anywhere aborts the folder's deletion
					// before the recursive delete runs.
					Stack<string> directories = new();
					directories.Push(path);
					while (directories.TryPop(out string? current))
					{
						foreach (string entry in Directory.GetFileSystemEntries(current))
						{
							FileAttributes attributes = File.GetAttributes(entry);
							if (attributes.HasFlag(FileAttributes.ReparsePoint))
							{
								throw new IOException("Папка обновления содержит ссылку.");
							}
							if (attributes.HasFlag(FileAttributes.Directory))
							{
								directories.Push(entry);
							}
						}
					}
					Directory.Delete(path, true);
				}
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
			}
		}
	}

	/// <summary>
	/// Returns the path of the "ready" marker, which the updater writes after its first payload
	/// check.
	/// </summary>
	public static string Start(PreparedUpdate update)
	{
		string exe = Environment.ProcessPath ?? throw new IOException("Не найден путь приложения.");
		string install = Path.GetDirectoryName(exe)!;
		// Only the layout named in the message is accepted: the exe named MajesticRules.exe, no
		// MajesticRules.dll beside it, and Assets/general.json present.
		if (Path.GetFileName(exe) != "MajesticRules.exe" ||
			File.Exists(Path.Combine(install, "MajesticRules.dll")) ||
			!File.Exists(Path.Combine(install, "Assets", "general.json")))
		{
			throw new IOException("Автообновление доступно в готовой portable-сборке. Скачайте её со страницы приложения.");
		}

		// Writing and deleting a randomly named file fails early if the install folder is not
		// writable, before any job is created.
		string probe = Path.Combine(install, ".update-" + Guid.NewGuid().ToString("N"));
		File.WriteAllText(probe, "");
		File.Delete(probe);
		// Names are relative to the payload, and the hashes become the expected values that
		// VerifyPayload checks.
		UpdateFile[] files = Directory.GetFiles(update.Payload, "*", SearchOption.AllDirectories).Select(path => new UpdateFile(Path.GetRelativePath(update.Payload, path), Hash(path))).ToArray();
		using Process process = Process.GetCurrentProcess();
		// Pairing the process id with the start time lets the updater refuse a different process
		// that reuses the same id.
		UpdateJob job = new(process.Id, process.StartTime.ToUniversalTime().Ticks, install, update.Release.Version, files);
		string jobPath = Path.Combine(update.Directory, "job.json");
		LocalStore.AtomicWrite(jobPath, JsonSerializer.SerializeToUtf8Bytes(job, LocalStore.Json));
		string updater = Path.Combine(update.Directory, "MajesticRules.Updater.exe");
		// The updater runs from the update folder, which RunAsync requires to be outside the
		// install.
		File.Copy(exe, updater, true);
		ProcessStartInfo info = new(updater)
		{
			UseShellExecute = false,
			WorkingDirectory = update.Directory,
			CreateNoWindow = true
		};
		info.ArgumentList.Add("--apply-update");
		info.ArgumentList.Add(jobPath);
		if (Process.Start(info) == null)
		{
			throw new IOException("Не удалось запустить обновление.");
		}
		return Path.Combine(update.Directory, "ready");
	}

	/// <summary>
	/// Returns 64 uppercase hex characters; VerifyPayload compares them with ordinal equality, so
	/// case matters.
	/// </summary>
	public static string Hash(string path)
	{
		using FileStream stream = File.OpenRead(path);
		return Convert.ToHexString(SHA256.HashData(stream));
	}

	public static string ValidateJobPath(string path)
	{
		string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MajesticRules", "updates");
		string full = Path.GetFullPath(path);
		string? parent = Path.GetDirectoryName(full);
		if (Path.GetFileName(full) != "job.json" ||
			!string.Equals(Path.GetDirectoryName(parent), root, StringComparison.OrdinalIgnoreCase) ||
			!Guid.TryParseExact(Path.GetFileName(parent), "N", out _))
		{
			throw new IOException("Некорректный путь задания обновления.");
		}
		// Checks the job folder and every ancestor.
		RejectReparsePoints(parent!);
		return full;
	}

	private static void RejectReparsePoints(string path)
	{
		// Climbs through Parent to the root; levels that do not exist are skipped.
		for (DirectoryInfo? current = new(path); current != null; current = current.Parent)
		{
			if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
			{
				throw new IOException("Обновление папок-ссылок не поддерживается.");
			}
		}
	}

	/// <summary>
	/// Silently returns when --update-job or its value is missing; an invalid path throws from
	/// ValidateJobPath.
	/// </summary>
	public static void MarkHealthy(string[] args)
	{
		int index = Array.IndexOf(args, "--update-job");
		if (index < 0 || index + 1 >= args.Length)
		{
			return;
		}
		string jobPath = ValidateJobPath(args[index + 1]);
		UpdateJob job = JsonSerializer.Deserialize<UpdateJob>(File.ReadAllText(jobPath), LocalStore.Json)!;
		// On a mismatch no marker is written, so RunAsync's wait ends without it and rolls back.
		if (job.Version != DesktopUpdater.CurrentVersion ||
			!string.Equals(Environment.ProcessPath, Path.Combine(job.InstallDirectory, "MajesticRules.exe"), StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		File.WriteAllText(Path.Combine(Path.GetDirectoryName(jobPath)!, "healthy"), "ok");
	}

	public static async Task RunAsync(string jobPath)
	{
		jobPath = ValidateJobPath(jobPath);
		string directory = Path.GetDirectoryName(jobPath)!;
		UpdateJob job = JsonSerializer.Deserialize<UpdateJob>(File.ReadAllText(jobPath), LocalStore.Json)
			?? throw new IOException("Нет задания обновления.");
		DesktopUpdater.ParseVersion(job.Version);
		string install = Path.GetFullPath(job.InstallDirectory);
		RejectReparsePoints(install);
		// Rejects a job folder inside the install, which the replacement would write into.
		if (Path.GetFullPath(directory).StartsWith(install + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
		{
			throw new IOException("Папка обновления должна находиться вне приложения.");
		}
		// Hashing the upper-cased path maps case variants of one install to the same mutex name.
		string lockName = "Local\\MajesticRulesUpdate-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(install.ToUpperInvariant())));
		using Mutex mutex = new(false, lockName);
		bool locked;
		try
		{
			// A zero timeout makes a second updater for the same install fail immediately.
			locked = mutex.WaitOne(0);
		}
		catch (AbandonedMutexException)
		{
			// An abandoned mutex is still acquired by this thread.
			locked = true;
		}
		if (!locked)
		{
			throw new IOException("Установка обновления уже выполняется.");
		}
		try
		{
		using Process parent = Process.GetProcessById(job.ParentId);
		if (parent.StartTime.ToUniversalTime().Ticks != job.ParentStarted ||
			!string.Equals(parent.MainModule?.FileName, Path.Combine(install, "MajesticRules.exe"), StringComparison.OrdinalIgnoreCase))
		{
			throw new IOException("Приложение для обновления не найдено.");
		}
		VerifyPayload(directory, job);
		// Written only after the first verification passes.
		File.WriteAllText(Path.Combine(directory, "ready"), "ok");
		using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
		// A timeout after 60 seconds throws before any file is changed; the mutex is still
		// released.
		await parent.WaitForExitAsync(timeout.Token);
		// Verify again after the app has closed but before changing the installation.
		VerifyPayload(directory, job);
		string backup = Path.Combine(directory, "backup");
		// Records each finished target with its backup path, null when the file was new, for
		// Rollback.
		List<(string Target, string? Backup)> replaced = [];
		Process? launched = null;
		try
		{
			ReplaceFiles(Path.Combine(directory, "payload"), install, backup, job.Files, replaced);
			launched = Launch(install, "--update-job", jobPath);
			string healthy = Path.Combine(directory, "healthy");
			// Waits up to 40 seconds, polling every 250 ms, and stops early if the new process
			// exits.
			DateTime deadline = DateTime.UtcNow.AddSeconds(40);
			while (!File.Exists(healthy) && !launched.HasExited && DateTime.UtcNow < deadline)
			{
				await Task.Delay(250);
			}
			if (!File.Exists(healthy))
			{
				throw new IOException("Новая версия не запустилась. Восстанавливаем предыдущую.");
			}
			File.WriteAllText(Path.Combine(directory, "result.txt"), "Updated to " + job.Version);
		}
		catch (Exception error)
		{
			// Stops a still-running new version before its files are restored.
			if (launched is { HasExited: false })
			{
				launched.Kill();
				await launched.WaitForExitAsync();
			}
			// The error text written next does not start with the success prefix, so
			// CleanCompletedJobs keeps this folder.
			Rollback(replaced);
			File.WriteAllText(Path.Combine(directory, "result.txt"), error.ToString());
			Launch(install, "--update-failed");
			throw;
		}
		finally
		{
			launched?.Dispose();
		}
		// Cleanup errors are ignored because success is already recorded.
		try
		{
			// A successful replacement is confirmed. Old versions are removed eagerly, while
			// the small state files are cleaned after a short grace period.
			Directory.Delete(backup, true);
			Directory.Delete(Path.Combine(directory, "payload"), true);
			File.Delete(Path.Combine(directory, "package.zip"));
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
		}
		}
		finally
		{
			mutex.ReleaseMutex();
		}
	}

	private static void VerifyPayload(string directory, UpdateJob job)
	{
		// Requires 2 to 1000 entries, including MajesticRules.exe.
		if (job.Files.Length is < 2 or > 1000 || !job.Files.Any(f => f.Name == "MajesticRules.exe"))
		{
			throw new IOException("Неполный пакет обновления.");
		}
		// Case-insensitive names reject two entries that would map to the same file.
		HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
		foreach (UpdateFile item in job.Files)
		{
			string file = SafeTarget(Path.Combine(directory, "payload"), item.Name);
			if (!names.Add(item.Name) || Hash(file) != item.Sha256)
			{
				throw new IOException("Файлы обновления были изменены.");
			}
		}
	}

	public static string SafeTarget(string directory, string name)
	{
		// Rejects rooted names, empty segments from "a//b" or a trailing slash, "." and "..", and
		// colons, so "../x.dll" fails here.
		if (Path.IsPathRooted(name) || name.Split('/', '\\').Any(p => p is "" or "." or ".." || p.Contains(':')))
		{
			throw new IOException("Небезопасный путь обновления.");
		}
		string full = Path.GetFullPath(Path.Combine(directory, name));
		// The appended separator stops "C:\App2" from passing as inside "C:\App".
		if (!full.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
		{
			throw new IOException("Внешний путь обновления.");
		}
		RejectReparsePoints(Path.GetDirectoryName(full)!);
		if (File.Exists(full) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))
		{
			throw new IOException("Файл является ссылкой.");
		}
		return full;
	}

	public static void ReplaceFiles(string payload, string install, string backup, UpdateFile[] files,
		List<(string Target, string? Backup)> replaced)
	{
		// Each target is backed up if present, then replaced by copying to a temp name beside it
		// and moving it over; an entry is recorded only after the move, so a partial failure
		// leaves earlier entries for Rollback.
		foreach (UpdateFile item in files)
		{
			string source = SafeTarget(payload, item.Name);
			string target = SafeTarget(install, item.Name);
			string? previous = File.Exists(target) ? SafeTarget(backup, item.Name) : null;
			if (previous != null)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(previous)!);
				File.Copy(target, previous, true);
			}
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			string temp = target + ".update-" + Guid.NewGuid().ToString("N");
			try
			{
				File.Copy(source, temp);
				File.Move(temp, target, true);
				replaced.Add((target, previous));
			}
			finally
			{
				if (File.Exists(temp))
				{
					File.Delete(temp);
				}
			}
		}
	}

	public static void Rollback(List<(string Target, string? Backup)> replaced)
	{
		// Undoes entries in reverse order: backups are copied back and newly added files are
		// deleted.
		foreach ((string target, string? backup) in replaced.AsEnumerable().Reverse())
		{
			if (backup != null)
			{
				File.Copy(backup, target, true);
			}
			else if (File.Exists(target))
			{
				File.Delete(target);
			}
		}
	}

	/// <summary>
	/// Starts the installed exe inside the install folder with the given arguments and throws if no
	/// process is returned.
	/// </summary>
	private static Process Launch(string directory, params string[] args)
	{
		ProcessStartInfo info = new(Path.Combine(directory, "MajesticRules.exe"))
		{
			UseShellExecute = false,
			WorkingDirectory = directory
		};
		foreach (string arg in args)
		{
			info.ArgumentList.Add(arg);
		}
		return Process.Start(info) ?? throw new IOException("Не удалось перезапустить приложение.");
	}
}
