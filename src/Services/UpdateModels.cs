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
