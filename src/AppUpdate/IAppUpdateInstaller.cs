/*
 * Contract for downloading an update archive, preparing it into an application directory checked
 * against an expected version, and launching the installer. It can also pick up an update that was
 * already prepared earlier, returning the update together with its prepared result.
 */
namespace ZenDesktop.Core.AppUpdate;

public interface IAppUpdateInstaller
{
    Task<DownloadedAppUpdate> DownloadAsync(
        AppUpdateInfo update,
        CancellationToken cancellationToken = default);

    Task<RecoveredAppUpdate?> RecoverPendingUpdateAsync(
        string expectedVersion,
        CancellationToken cancellationToken = default);

    Task<PreparedAppUpdate> PrepareAsync(
        DownloadedAppUpdate download,
        string expectedVersion,
        CancellationToken cancellationToken = default);

    Task LaunchInstallerAsync(
        PreparedAppUpdate update,
        CancellationToken cancellationToken = default);
}
