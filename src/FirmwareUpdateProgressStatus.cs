/*
 * Lists the statuses that progress reports carry, giving two names to each value from 0 through 12
 * and one name to 13 through 15.
 */
namespace FwuInterface
{
    /// <summary>
    /// The status of a progress report. The two updaters name some statuses differently; both names
    /// of one status share its value.
    /// </summary>
    public enum FirmwareUpdateProgressStatus
    {
        /// <summary>
        /// Since aliases share a value, ToString on such a status may print either name, and a
        /// switch cannot list both names of one value as separate cases.
        /// </summary>
        Error = 0,
        ReportStatus = Error,
        UpdateFailed = 1,
        CommandToEnterUpdateModeFailed = UpdateFailed,
        Preparing = 2,
        CommandToEnterUpdateModeSent = Preparing,
        Detecting = 3,
        DetectingFwuModeDevice = Detecting,
        DeviceDetected = 4,
        FwuModeDevicePresent = DeviceDetected,
        NoCompatibleDeviceFound = 5,
        DeviceNotDetected = NoCompatibleDeviceFound,
        DeviceRemoved = 6,
        FirmwareDeviceRemovedWhileUpdateMode = DeviceRemoved,
        Downloading = 7,
        UpdateInProgress = Downloading,
        LoadingDriver = 8,
        DriverInstallationInProgress = LoadingDriver,
        Returning = 9,
        ReturningToNormalMode = Returning,
        Done = 10,
        /// <summary>
        /// UpdateCompleted and Done are one value, 10, so a test against either name matches both.
        /// </summary>
        UpdateCompleted = Done,
        DeviceReturnToNormalModeFailed = 11,
        DeviceDidNotReturnToNormalMode = DeviceReturnToNormalModeFailed,
        LibraryError = 12,
        ErrorDuringUpdate = LibraryError,
        Erasing = 13,
        StartUpdateFailed = 14,
        HeadsetNotDocked = 15
    }
}
