/*
 * Results passed between the download, prepare and recovery steps; the first two keep the
 * workspace path alongside their main output.
 */
namespace ZenDesktop.Core.AppUpdate;

public sealed record DownloadedAppUpdate(
    string ArchivePath,
    string WorkspacePath);

public sealed record PreparedAppUpdate(
    string ApplicationDirectory,
    string WorkspacePath);

public sealed record RecoveredAppUpdate(
    AppUpdateInfo Update,
    PreparedAppUpdate Prepared);
