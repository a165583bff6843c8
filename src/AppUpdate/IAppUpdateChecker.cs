/*
 * Contract for asking whether an update exists beyond the given current version.
 */
namespace ZenDesktop.Core.AppUpdate;

public interface IAppUpdateChecker
{
    Task<AppUpdateInfo> CheckAsync(
        string currentVersion,
        CancellationToken cancellationToken = default);
}
