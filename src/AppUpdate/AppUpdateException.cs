/*
 * Carries an update failure category as an exception and translates that category into a
 * localization key for display. The exception message is just the category name, so user-facing
 * text should come from MessageKey instead.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.AppUpdate;

public sealed class AppUpdateException(AppUpdateErrorKind kind) :
    Exception(kind.ToString())
{
    public AppUpdateErrorKind Kind { get; } = kind;

    /// <summary>
    /// The three server-response kinds share one check-failed message, and the two validation kinds
    /// share another; InstallationFailed and any unnamed value fall through to the install-failed
    /// key.
    /// </summary>
    public L10nKey MessageKey => Kind switch
    {
        AppUpdateErrorKind.NetworkUnavailable => L10nKey.AppUpdateNetworkError,
        AppUpdateErrorKind.InvalidResponse or
        AppUpdateErrorKind.HttpStatus or
        AppUpdateErrorKind.ServerCode => L10nKey.AppUpdateCheckFailed,
        AppUpdateErrorKind.InvalidDownload => L10nKey.AppUpdateDownloadFailed,
        AppUpdateErrorKind.InvalidArchive => L10nKey.AppUpdateArchiveFailed,
        AppUpdateErrorKind.InvalidApplication or
        AppUpdateErrorKind.InvalidSignature => L10nKey.AppUpdateValidationFailed,
        AppUpdateErrorKind.AuthorizationDenied => L10nKey.AppUpdateAuthorizationFailed,
        _ => L10nKey.AppUpdateInstallFailed
    };
}
