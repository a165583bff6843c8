/*
 * Lists the failure categories an app update can raise; AppUpdateException maps each one to a
 * localized message.
 */
namespace ZenDesktop.Core.AppUpdate;

public enum AppUpdateErrorKind
{
    NetworkUnavailable,
    InvalidResponse,
    HttpStatus,
    ServerCode,
    InvalidDownload,
    InvalidArchive,
    InvalidApplication,
    InvalidSignature,
    AuthorizationDenied,
    InstallationFailed
}
