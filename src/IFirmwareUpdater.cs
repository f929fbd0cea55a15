using System;

using JabraUsbApi;

namespace FwuInterface
{
    /// <summary>
    /// Reports the progress of a firmware update. The report with completed set is the last one.
    /// </summary>
    public delegate void FirmwareUpdateProgressHandler(int percent, FirmwareUpdateProgressStatus status, bool completed, string message);

    /// <summary>
    /// A firmware updater for one headset and one build vector. An instance runs one update.
    /// </summary>
    public interface IFirmwareUpdater
    {
        event FirmwareUpdateProgressHandler ProgressChanged;

        PreconditionStatusCode PreconditionStatus { get; }

        Version FirmwareFileVersion { get; }

        Version DeviceFirmwareVersion { get; }

        int LanguageCode { get; set; }

        int LanguagePackRegion { get; set; }

        BuildVectorInfo BuildVectorInfo { get; }

        bool IsFirmwareUpToDate { get; }

        bool SkipSubtargetUpdateIfUpToDate { get; set; }

        bool CreateLogFile { get; set; }

        bool IsCustomDriverRequired { get; }

        bool IsAdminRightsRequiredForDriverInstallation { get; }

        bool AllowNoDockedHeadset { get; set; }

        bool HeadsetMustBeUndockedBeforeRecovery { get; }

        int FirmwareUpdateDurationInSeconds { get; }

        int LibraryErrorCode { get; }

        bool StartUpdate();

        bool OnDeviceAttachedAfterUpdate(IJabraHidDevice device);
    }
}
