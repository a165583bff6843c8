/*
 * Names the stages of an app update, from checking through installing, plus idle and failed.
 */
namespace ZenDesktop.Core.AppUpdate;

public enum AppUpdatePhase
{
    Idle,
    Checking,
    Downloading,
    Preparing,
    ReadyToRestart,
    Installing,
    Failed
}
