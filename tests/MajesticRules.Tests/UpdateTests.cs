/*
 * Tests DesktopUpdater and UpdateInstaller: version checks against a fake latest.json, package
 * download and hash checking, file name rules for package entries, file replacement with rollback,
 * and cleanup of finished update jobs. Network access goes through FakeHandler. Files go to
 * temporary folders, except in the cleanup test.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using MajesticRules.Services;
using Xunit;

namespace MajesticRules.Tests;

public class UpdateTests
{
    const string Backend = "http://updates.test/";

    static HttpClient Serve(Func<Uri, byte[]?> answer) => new(new FakeHandler(answer));

    /// <summary>
    /// The url in latest.json is relative, so CheckAsync must resolve it against the latest.json
    /// address.
    /// </summary>
    static HttpClient Latest(string version) => Serve(uri => uri.AbsoluteUri == Backend + "desktop/latest.json"
        ? TestData.Bytes($$"""{"version": "{{version}}", "url": "package.zip", "sha256": "AB"}""")
        : null);

    [Fact]
    public async Task CheckOffersOnlyANewerReleaseWithItsPackageAddress()
    {
        var release = await DesktopUpdater.CheckAsync(Latest("1.1.0"), Backend, CancellationToken.None);

        // package.zip resolves next to latest.json, i.e. under desktop/; the current version
        // itself yields null.
        Assert.Equal(new DesktopRelease("1.1.0", Backend + "desktop/package.zip", "AB"), release);
        Assert.Null(await DesktopUpdater.CheckAsync(Latest(DesktopUpdater.CurrentVersion), Backend, CancellationToken.None));
    }

    [Theory]
    [InlineData("1.1")]
    [InlineData("v1.1.0")]
    public async Task CheckRejectsAMalformedVersion(string version)
    {
        // A two-part version and a prefixed one both fail ParseVersion's pattern.
        await Assert.ThrowsAsync<IOException>(() => DesktopUpdater.CheckAsync(Latest(version), Backend, CancellationToken.None));
    }

    /// <summary>
    /// Holds an executable and a nested asset, so extraction must create subfolders.
    /// </summary>
    static byte[] Package()
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "MajesticRules.exe", "Assets/general.json" })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("содержимое " + name);
            }
        }
        return memory.ToArray();
    }

    [Fact]
    public async Task PrepareExtractsAGoodPackageIntoAGuidNamedJob()
    {
        var package = Package();
        var store = new LocalStore(TestData.TempFolder());
        // The hash is lower-case hex, which the case-insensitive check accepts.
        var release = new DesktopRelease("1.1.0", Backend + "desktop/package.zip", Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant());

        var update = await DesktopUpdater.PrepareAsync(Serve(uri => uri.AbsoluteUri == release.Url ? package : null), store, release, CancellationToken.None);

        // The job folder sits directly under updates and is named by a Guid in N format.
        Assert.Equal(Path.Combine(store.Root, "updates"), Path.GetDirectoryName(update.Directory));
        Assert.True(Guid.TryParseExact(Path.GetFileName(update.Directory), "N", out _));
        Assert.Equal(Path.Combine(update.Directory, "payload"), update.Payload);
        Assert.Equal("содержимое Assets/general.json", File.ReadAllText(Path.Combine(update.Payload, "Assets", "general.json")));
        Assert.True(File.Exists(Path.Combine(update.Payload, "MajesticRules.exe")));
    }

    [Fact]
    public async Task PrepareRejectsAPackageWithAWrongHash()
    {
        var store = new LocalStore(TestData.TempFolder());
        var release = new DesktopRelease("1.1.0", Backend + "desktop/package.zip", new string('0', 64));

        // The mismatch must throw and delete the job folder, leaving updates empty.
        await Assert.ThrowsAsync<IOException>(() => DesktopUpdater.PrepareAsync(Serve(_ => Package()), store, release, CancellationToken.None));

        Assert.Empty(Directory.GetDirectories(Path.Combine(store.Root, "updates")));
    }

    [Theory]
    [InlineData("/etc/passwd")]
    [InlineData("..")]
    [InlineData("Assets/../../escape.txt")]
    [InlineData("")]
    [InlineData("Assets//general.json")]
    [InlineData("file.txt:stream")]
    public void SafeTargetRefusesRootedParentEmptyAndColonNames(string name)
    {
        // Each name is rooted, climbs out through "..", is empty, has an empty segment or contains
        // a colon; SafeTarget must throw IOException for all of them.
        Assert.Throws<IOException>(() => UpdateInstaller.SafeTarget(TestData.TempFolder(), name));
    }

    [Fact]
    public void RollbackRestoresReplacedFilesAndDeletesAddedOnes()
    {
        var root = TestData.TempFolder();
        string payload = Path.Combine(root, "payload"), install = Path.Combine(root, "install");
        Directory.CreateDirectory(Path.Combine(payload, "Assets"));
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(payload, "MajesticRules.exe"), "новая");
        File.WriteAllText(Path.Combine(payload, "Assets", "general.json"), "добавленная");
        File.WriteAllText(Path.Combine(install, "MajesticRules.exe"), "старая");
        var files = new[] { new UpdateFile("MajesticRules.exe", ""), new UpdateFile("Assets/general.json", "") };
        // ReplaceFiles fills this list with targets and backups; Rollback must use it to restore
        // the replaced file and delete the added one.
        var replaced = new List<(string Target, string? Backup)>();

        UpdateInstaller.ReplaceFiles(payload, install, Path.Combine(root, "backup"), files, replaced);
        Assert.Equal("новая", File.ReadAllText(Path.Combine(install, "MajesticRules.exe")));
        Assert.Equal("добавленная", File.ReadAllText(Path.Combine(install, "Assets", "general.json")));

        UpdateInstaller.Rollback(replaced);
        Assert.Equal("старая", File.ReadAllText(Path.Combine(install, "MajesticRules.exe")));
        Assert.False(File.Exists(Path.Combine(install, "Assets", "general.json")));
    }

    [Fact]
    public void CleanCompletedJobsRemovesOnlyGuidJobsFinishedOverTwoMinutesAgo()
    {
        // Job paths are only accepted under the program's own folder, so this uses the real one.
        var store = new LocalStore();
        var updates = Path.Combine(store.Root, "updates");
        // Creates a job with a payload folder and a result.txt holding the given text, dated
        // minutesAgo in the past.
        string Job(string name, string result, int minutesAgo)
        {
            var path = Path.Combine(updates, name);
            Directory.CreateDirectory(Path.Combine(path, "payload"));
            File.WriteAllText(Path.Combine(path, "result.txt"), result);
            File.SetLastWriteTimeUtc(Path.Combine(path, "result.txt"), DateTime.UtcNow.AddMinutes(-minutesAgo));
            return path;
        }
        // Only this job qualifies: recent is under two minutes old, failed holds an exception
        // rather than a success line, and foreign's name is not a Guid.
        var done = Job(Guid.NewGuid().ToString("N"), "Updated to 1.1.0", 3);
        var recent = Job(Guid.NewGuid().ToString("N"), "Updated to 1.1.0", 1);
        var failed = Job(Guid.NewGuid().ToString("N"), "System.IO.IOException: сбой", 3);
        var foreign = Job("not-a-job-" + Guid.NewGuid().ToString("N"), "Updated to 1.1.0", 3);
        try
        {
            UpdateInstaller.CleanCompletedJobs(store);

            Assert.False(Directory.Exists(done));
            Assert.True(Directory.Exists(recent) && Directory.Exists(failed) && Directory.Exists(foreign));
        }
        finally
        {
            // The jobs live in the real program folder, so they are removed whatever the outcome.
            foreach (var path in new[] { done, recent, failed, foreign })
                if (Directory.Exists(path)) Directory.Delete(path, true);
        }
    }
}
