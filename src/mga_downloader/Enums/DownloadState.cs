/*
 * Declares three states, StartUp, LoggingIn and LoggedIn, holding the default values zero, one and
 * two.
 */
namespace mga_downloader.Enums;

public enum DownloadState
{
    StartUp,
    LoggingIn,
    LoggedIn
}
