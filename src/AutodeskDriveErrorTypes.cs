/*
 * Two enums for reporting Autodesk Drive failures: AutodeskDriveErrorCode classifies the failure,
 * and AutodeskDriveErrorOtherDataType keys the extra strings stored with it, such as the
 * DisplayName that ConnectedDesktopServer records.
 */
namespace ConnectedDesktopDB
{
    internal enum AutodeskDriveErrorCode
    {
        AutodeskDriveNeedsUpdate = 0,
        RevitNeedsUpdate = 1,
        AutodeskDriveNotInstalled = 2,
        AutodeskDriveNotRunning = 3,
        AutodeskDriveUnknownError = 4,
        InternalConnectedDesktopError = 5,
    }

    internal enum AutodeskDriveErrorOtherDataType
    {
        DisplayName = 0,
        AutodeskDriveInstallURL = 1,
        AutodeskDriveMainHelpResID = 2,
        AutodeskDriveUpgradeHelpResID = 3,
        AutodeskDriveNotRunningHelpResID = 4,
        AutodeskDriveTroubleShootHelpResID = 5,
        RevitUpgradeHelpkResID = 6,
    }
}
