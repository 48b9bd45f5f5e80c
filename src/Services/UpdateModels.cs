namespace MajesticRules.Services;

/// <summary>
/// Sha256 is the expected hash of the named file.
/// </summary>
public sealed record UpdateFile(string Name, string Sha256);
/// <summary>
/// ParentStarted pairs with ParentId to identify one process instance.
/// </summary>
public sealed record UpdateJob(
    int ParentId,
    long ParentStarted,
    string InstallDirectory,
    string Version,
    UpdateFile[] Files);
/// <summary>
/// The backend's latest desktop release; Url may be relative to latest.json.
/// </summary>
public sealed record DesktopRelease(string Version, string Url, string Sha256);
/// <summary>
/// A downloaded and unpacked update: Directory is the job folder, Payload the unpacked files.
/// </summary>
public sealed record PreparedUpdate(DesktopRelease Release, string Directory, string Payload);
