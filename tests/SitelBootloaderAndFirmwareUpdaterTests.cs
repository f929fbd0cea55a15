using System.Collections.Generic;

using JabraUsbApi;
using SitelHidFwuWrapper;
using Xunit;

namespace FwuInterface.Tests
{
    public class SitelBootloaderAndFirmwareUpdaterTests : UpdaterTest
    {
        /// <summary>
        /// The only UsbPid listed is 0x2300, which is why a headset at 0x1020 is refused below.
        /// BootloaderLoaderPid 0x02FD is the PID the headset uses between the first and second
        /// stages.
        /// </summary>
        private const string Manifest =
            "<BuildVector Version='3.1.0' BootloaderLoaderPid='0x02FD'><UsbPid>0x2300</UsbPid>" +
            "<Firmware Target='BootloaderLoader' File='loader.hex' Version='1.0.0' />" +
            "<Firmware Target='Bootloader' File='bootloader.hex' Version='1.1.0' />" +
            "<Firmware Target='Main' File='firmware.hex' Version='3.1.0' /></BuildVector>";

        // Update mode 0x2300, loader-loader 0x02FD, update mode again, then normal mode
        private const string Headset = "firmware 3.0.0\nparam 2 int 0x2300\nreboot 0x02FD 0x2300\n";

        [Fact]
        public void UpdateFromNormalModeWritesLoaderBootloaderAndFirmwareWithRebootsBetween()
        {
            StandInHeadset headset = PlugIn(Headset);
            using (SitelBootloaderAndFirmwareUpdater updater = new SitelBootloaderAndFirmwareUpdater(headset, Package(Manifest)))
            {
                Assert.Equal(PreconditionStatusCode.OK, updater.PreconditionStatus);
                List<Report> reports = Run(updater);

                // Each entry names the target, then the PID, the image and a length that matches
                // the image content, its own name: loader.hex is 10 characters, bootloader.hex 14
                // and firmware.hex 12. The PID goes 0x2300, 0x02FD, 0x2300 as the headset reboots
                // between stages.
                Assert.Equal(new[] { "SW 0x2300 loader.hex 10", "SW 0x02FD bootloader.hex 14", "SW 0x2300 firmware.hex 12" }, headset.Writes);
                // With three stages, the headset is detected again after the first and second
                // writes at 100/3 and 200/3, which truncate to 33 and 66.
                Assert.Contains(reports, r => (r.Percent == 33) && (r.Status == FirmwareUpdateProgressStatus.DeviceDetected));
                Assert.Contains(reports, r => (r.Percent == 66) && (r.Status == FirmwareUpdateProgressStatus.DeviceDetected));
                AssertLast(reports, FirmwareUpdateProgressStatus.Done, "Update completed");
                Assert.Equal(100, reports[reports.Count - 1].Percent);
                Assert.True(headset.InNormalMode);
            }
        }

        [Fact]
        public void RecoveryFromTheLoaderLoaderPidStartsAtTheBootloader()
        {
            StandInHeadset headset = PlugIn("start 0x02FD\nreboot 0x2300\n");
            RecoverableDevice device = new RecoverableDevice();
            // An update-mode PID equal to BootloaderLoaderPid (0x02FD) means the loader-loader is
            // already running, so loader.hex is not written.
            device.FirmwareUpdateModeUsbProductId = 0x02FD;
            using (SitelBootloaderAndFirmwareUpdater updater = new SitelBootloaderAndFirmwareUpdater(device, Package(Manifest)))
            {
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.Done, "Update completed");
                Assert.Equal(new[] { "SW 0x02FD bootloader.hex 14", "SW 0x2300 firmware.hex 12" }, headset.Writes);
            }
        }

        [Fact]
        public void FailuresEndTheUpdateAndAreReported()
        {
            // The extra script line makes the first library write fail. The status name becomes
            // the final message, and the numeric code stays readable from LibraryErrorCode after
            // the update ends.
            StandInHeadset headset = PlugIn(Headset + "lacks SW\n");
            string package = Package(Manifest);
            using (SitelBootloaderAndFirmwareUpdater updater = new SitelBootloaderAndFirmwareUpdater(headset, package))
            {
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.LibraryError, "StatusUpdTargetNotSupported");
                Assert.Equal((int)Status.StatusUpdTargetNotSupported, updater.LibraryErrorCode);
            }
            headset.Unplug();

            StandInHeadset unplugged = PlugIn(Headset);
            using (SitelBootloaderAndFirmwareUpdater updater = new SitelBootloaderAndFirmwareUpdater(unplugged, package))
            {
                // The headset is unplugged as soon as a Writing report arrives, before any image
                // reaches it, so the write list stays empty.
                UnplugWhenWriting(updater, unplugged);
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.DeviceRemoved, "Device removed");
                Assert.Empty(unplugged.Writes);
            }

            // The same headset is still unplugged, so the step that prepares the bootloader update
            // fails before anything is written.
            using (SitelBootloaderAndFirmwareUpdater updater = new SitelBootloaderAndFirmwareUpdater(unplugged, package))
            {
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.UpdateFailed, "Bootloader update preparation command failed");
            }

            RecoverableDevice device = new RecoverableDevice();
            device.FirmwareUpdateModeUsbProductId = 0x2300;
            using (SitelBootloaderAndFirmwareUpdater updater = new SitelBootloaderAndFirmwareUpdater(device, package))
            {
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.NoCompatibleDeviceFound, "No compatible device found");
                Assert.False(updater.StartUpdate());
                Assert.Equal(PreconditionStatusCode.WRONG_STATE, updater.PreconditionStatus);
            }
        }

        [Fact]
        public void UpdaterRefusesHeadsetsAndFilesItCannotWrite()
        {
            string package = Package(Manifest);
            // 0x1020 is not among the manifest's UsbPid values, so both constructor forms reject
            // the headset when they are built, and StartUpdate returns false.
            StandInHeadset other = PlugIn("param 2 int 0x1020\n");
            SitelBootloaderAndFirmwareUpdater updater = new SitelBootloaderAndFirmwareUpdater(other, 0x02FD, package, "loader.hex", "bootloader.hex");
            Assert.Equal(PreconditionStatusCode.INVALID_HEADSET, updater.PreconditionStatus);
            Assert.False(updater.StartUpdate());
            updater = new SitelBootloaderAndFirmwareUpdater(other, package);
            Assert.Equal(PreconditionStatusCode.INVALID_HEADSET, updater.PreconditionStatus);

            // File names given to the constructor are not checked until the update runs. The
            // precondition stays OK, the run ends with Bootloader files not found, and only then
            // does the status turn into INCORRECT_FIRMWARE_FILE.
            updater = new SitelBootloaderAndFirmwareUpdater(PlugIn(Headset), 0x02FD, package, "missing.hex", "missing.hex");
            Assert.Equal(PreconditionStatusCode.OK, updater.PreconditionStatus);
            AssertLast(Run(updater), FirmwareUpdateProgressStatus.Error, "Bootloader files not found");
            Assert.Equal(PreconditionStatusCode.INCORRECT_FIRMWARE_FILE, updater.PreconditionStatus);
        }
    }
}
