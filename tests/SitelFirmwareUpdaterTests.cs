using System.Collections.Generic;
using System.IO;
using System.Threading;

using JabraUsbApi;
using SitelHidFwuWrapper;
using Xunit;

namespace FwuInterface.Tests
{
    public class SitelFirmwareUpdaterTests : UpdaterTest
    {
        /// <summary>
        /// Targets are named by TargetName only; in the tests, base writes TARGET_CRADLE and
        /// headset writes TARGET_DSP_EXT, with the cradle written first.
        /// </summary>
        private const string PerPidManifest =
            "<BuildVector Version='2.1.0'><UsbPid>0x1020</UsbPid>" +
            "<Firmware Target='General' File='headset.bin' Version='2.1.0' TargetName='headset' />" +
            "<Firmware Target='Cradle' File='base.bin' Version='1.3.0' TargetName='base' /></BuildVector>";

        /// <summary>
        /// Firmware 2.0.0 and cradle 1.2.0 are both older than PerPidManifest, and the update-mode
        /// PID 0x1020 is the one the manifest lists.
        /// </summary>
        private const string PerPidHeadset =
            "firmware 2.0.0\nparam FIRMWARE_UPDATE_MODE_USB_PRODUCT_ID int 0x1020\nparam CRADLE_FW_VERSION string 1.2.0\n";

        // Generic build vector: targets with library target, GNP address and update order
        private const string GenericManifest =
            "<BuildVector Version='4.0.0'><UsbPid>0x1234</UsbPid>" +
            "<Firmware Target='General' File='fw.bin' Version='4.0.0' SitelTarget='13' GnpAddress='1' UpdateOrder='3' />" +
            "<Firmware Target='Cradle' File='cradle.bin' Version='1.3.0' SitelTarget='3' GnpAddress='10' UpdateOrder='1' />" +
            "<Firmware Target='Dect' File='dect.bin' Version='1.5.0' SitelTarget='14' GnpAddress='2' UpdateOrder='2' />" +
            "<LanguagePack Region='1' File='lang1.bin' Version='1.0.0' SitelTarget='7' GnpAddress='1' UpdateOrder='4' />" +
            "</BuildVector>";

        private const string GenericHeadset = "param 2 int 0x1234\nparam 3502@2 string 1.5.0\n";

        /// <summary>
        /// Three firmware targets plus a language pack for each of two regions; LanguageHeadset
        /// matches every version here for region 1.
        /// </summary>
        private const string LanguageManifest =
            "<BuildVector Version='5.0.0'><UsbPid>0x1050</UsbPid>" +
            "<Firmware Target='General' File='fw.bin' Version='5.0.0' />" +
            "<Firmware Target='Dect' File='dect.bin' Version='2.0.0' />" +
            "<Firmware Target='HeaderTonal' File='tonal.bin' Version='1.1.0' />" +
            "<LanguagePack Region='1' File='lang1.bin' Version='1.0.0' />" +
            "<LanguagePack Region='2' File='lang2.bin' Version='1.0.0' /></BuildVector>";

        // Up to date with LanguageManifest, in language region 1
        private const string LanguageHeadset =
            "firmware 5.0.0\nparam 2 int 0x1050\nparam FIRMWARE_UPDATE_DURATION_SECS int 90\n" +
            "param LANGUAGE_PACK_FILENAME string lang1.bin\nparam TONAL_PARAMS_VERSION string 1.1.0\n" +
            "param LANGUAGE_PACK_VERSION string 1.0.0\nparam LANGUAGE_REGION int 1\n";

        [Fact]
        public void UpdateFromNormalModeWritesEachTargetAndBootsBackToNormalMode()
        {
            StandInHeadset headset = PlugIn(PerPidHeadset);
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, Package(PerPidManifest)))
            {
                List<Report> reports = Run(updater);

                // Without SkipSubtargetUpdateIfUpToDate both targets are written, cradle first.
                // The trailing numbers are the image lengths: base.bin is 8 characters and
                // headset.bin 11.
                Assert.Equal(new[] { "TARGET_CRADLE 0x1020 base.bin 8", "TARGET_DSP_EXT 0x1020 headset.bin 11" }, headset.Writes);
                AssertLast(reports, FirmwareUpdateProgressStatus.UpdateCompleted, "Update completed");
                Assert.Equal(100, reports[reports.Count - 1].Percent);
                Assert.True(headset.InNormalMode);
            }
        }

        [Fact]
        public void GenericBuildVectorWithSkipWritesOnlyOutOfDateTargetsInUpdateOrder()
        {
            // The added versions leave General (3.0.0 against 4.0.0) and Cradle (1.0.0 against
            // 1.3.0) behind the package, while Dect at 1.5.0 already matches.
            StandInHeadset headset = PlugIn(GenericHeadset + "param 3502@1 string 3.0.0\nparam 3502@10 string 1.0.0\n");
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, Package(GenericManifest)))
            {
                // Set before Run starts the update, so that version checks decide which targets
                // are written.
                updater.SkipSubtargetUpdateIfUpToDate = true;
                List<Report> reports = Run(updater);

                // Cradle (UpdateOrder 1) comes before General (UpdateOrder 3) although General is
                // first in the manifest. Neither Dect nor the language pack is written.
                Assert.Equal(new[] { "TARGET_CRADLE 0x1234 cradle.bin 10", "TARGET_FW_GEN 0x1234 fw.bin 6" }, headset.Writes);
                AssertLast(reports, FirmwareUpdateProgressStatus.UpdateCompleted, "Update completed");
            }
        }

        [Fact]
        public void RecoveryWritesEveryTargetForTheUpdateModePid()
        {
            StandInHeadset headset = PlugIn("start 0x1234\n");
            RecoverableDevice device = new RecoverableDevice();
            device.FirmwareUpdateModeUsbProductId = 0x1234;
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(device, Package(GenericManifest)))
            {
                List<Report> reports = Run(updater);

                Assert.Equal(new[]
                {
                    "TARGET_CRADLE 0x1234 cradle.bin 10", "TARGET_FW_DECT 0x1234 dect.bin 8",
                    "TARGET_FW_GEN 0x1234 fw.bin 6", "TARGET_LANG_PACK_GEN 0x1234 lang1.bin 9"
                }, headset.Writes);
                AssertLast(reports, FirmwareUpdateProgressStatus.UpdateCompleted, "Update completed");
            }
        }

        [Fact]
        public void PreconditionsAreReportedAndStartUpdateRefusesWithTheReason()
        {
            StandInHeadset headset = PlugIn(LanguageHeadset);
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, Package(LanguageManifest)))
            {
                updater.SkipSubtargetUpdateIfUpToDate = true;

                // With skip on and every version matching, the precondition is FirmwareIsUpToDate
                // rather than Ok. Run then ends with a ReportStatus report and writes nothing,
                // while the version properties still show both sides as 5.0.0.
                Assert.Equal(PreconditionStatusCode.FirmwareIsUpToDate, updater.PreconditionStatus);
                Assert.True(updater.IsFirmwareUpToDate);
                Assert.Equal("5.0.0", updater.FirmwareFileVersion.ToString());
                Assert.Equal("5.0.0", updater.DeviceFirmwareVersion.ToString());
                // Taken from the headset's FIRMWARE_UPDATE_DURATION_SECS parameter.
                Assert.Equal(90, updater.FirmwareUpdateDurationInSeconds);
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.ReportStatus, "Firmware is already up-to-date");
                Assert.Empty(headset.Writes);
            }
        }

        [Fact]
        public void UpToDateCountsOnlyWhenSkippingAndAnotherRegionUpdatesTheLanguagePack()
        {
            StandInHeadset headset = PlugIn(LanguageHeadset);
            string package = Package(LanguageManifest);
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, package))
            {
                // Skip is off unless set, so the same up-to-date headset still gives Ok.
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
            }

            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, package))
            {
                updater.SkipSubtargetUpdateIfUpToDate = true;
                // Region 2 makes lang2.bin the pack to compare. It does not match what the headset
                // reports for region 1, so it alone is written while the current targets are
                // skipped.
                updater.LanguagePackRegion = 2;

                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.UpdateCompleted, "Update completed");
                Assert.Equal(new[] { "TARGET_LANG_PACK_GEN 0x1050 lang2.bin 9" }, headset.Writes);
            }
        }

        [Fact]
        public void PreconditionStatusNamesWhatIsWrongWithTheFileOrTheHeadset()
        {
            StandInHeadset headset = PlugIn(PerPidHeadset);
            string package = Package(PerPidManifest);
            // A package path with no file behind it is reported before anything is unpacked.
            Assert.Equal(PreconditionStatusCode.FileDoesNotExist,
                new SitelFirmwareUpdater(headset, package + ".missing").PreconditionStatus);
            // The headset's update-mode PID 0x1040 is not among the manifest's UsbPid values,
            // which hold only 0x1020.
            Assert.Equal(PreconditionStatusCode.DfuModePidNotInFile,
                new SitelFirmwareUpdater(PlugIn("param 2 int 0x1040\n"), package).PreconditionStatus);
            // A PID that cannot be read gives UnknownDfuMode rather than the not-in-file status.
            Assert.Equal(PreconditionStatusCode.UnknownDfuMode,
                new SitelFirmwareUpdater(PlugIn("param 2 unreadable\n"), package).PreconditionStatus);
            // Replacing 2.1.0 turns both the build vector Version and the General Version into
            // text that does not parse as a version.
            Assert.Equal(PreconditionStatusCode.MissingInformationInFirmwareFile,
                new SitelFirmwareUpdater(headset, Package(PerPidManifest.Replace("2.1.0", "two"))).PreconditionStatus);
        }

        [Fact]
        public void GenericBuildVectorErrorsAreReportedAsPreconditions()
        {
            // SitelTarget 99 maps to no library target, and this surfaces as INTERNAL_ERROR from
            // the constructor rather than as an exception.
            Assert.Equal(PreconditionStatusCode.INTERNAL_ERROR, new SitelFirmwareUpdater(
                PlugIn(GenericHeadset), Package(GenericManifest.Replace("SitelTarget='13'", "SitelTarget='99'"))).PreconditionStatus);
            string package = Package(GenericManifest);
            // With @1 and @2 present but @10, the cradle's GnpAddress, absent, the cradle version
            // check fails.
            Assert.Equal(PreconditionStatusCode.FAILED_PARSING_EARBUD_CRADLE_FIRMWARE_VERSION, new SitelFirmwareUpdater(
                PlugIn(GenericHeadset + "param 3502@1 string 3.0.0\n"), package).PreconditionStatus);
            // With only @2 present, @1 and @10 are both missing, yet the bud-or-language status is
            // reported, so that check runs before the cradle check.
            Assert.Equal(PreconditionStatusCode.FAILED_PARSING_BUD_OR_LANGUAGE_VERSION,
                new SitelFirmwareUpdater(PlugIn(GenericHeadset), package).PreconditionStatus);
        }

        [Fact]
        public void HeadsetNotDockedStopsTheUpdateUnlessAllowed()
        {
            string package = Package(PerPidManifest);
            // An unreadable CRADLE_FW_VERSION is what makes the precondition HeadsetNotDocked
            // here.
            StandInHeadset undocked = PlugIn("param 2 int 0x1020\nparam CRADLE_FW_VERSION unreadable\n");
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(undocked, package))
            {
                Assert.Equal(PreconditionStatusCode.HeadsetNotDocked, updater.PreconditionStatus);
                // The update does not start: the last report repeats that the preconditions fail.
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.ReportStatus, "Preconditions are not fulfilled");
            }

            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(undocked, package))
            {
                // AllowNoDockedHeadset leaves the reported precondition unchanged and only lets
                // StartUpdate go ahead. The update is then running when the using block disposes
                // the updater.
                updater.AllowNoDockedHeadset = true;
                Assert.Equal(PreconditionStatusCode.HeadsetNotDocked, updater.PreconditionStatus);
                Assert.True(updater.StartUpdate());
            }
            undocked.Unplug();

            // Docked when asked, but no headset present when the update-mode device is opened
            StandInHeadset headset = PlugIn(PerPidHeadset + "docked false\n");
            // The cradle version is readable, so the precondition passes. The docking failure
            // shows only during the run, as a HeadsetNotDocked report.
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, Package(PerPidManifest)))
            {
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.HeadsetNotDocked, "Headset not docked");
            }
        }

        [Fact]
        public void LibraryErrorEndsTheUpdateAndIsKept()
        {
            // The headset lacks the DSP library target, so the cradle is written first and the DSP
            // write then fails. The library status becomes both the message and LibraryErrorCode.
            StandInHeadset headset = PlugIn(PerPidHeadset + "lacks TARGET_DSP_EXT\n");
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, Package(PerPidManifest)))
            {
                List<Report> reports = Run(updater);

                AssertLast(reports, FirmwareUpdateProgressStatus.ErrorDuringUpdate, "StatusUpdTargetNotSupported");
                Assert.Equal((int)Status.StatusUpdTargetNotSupported, updater.LibraryErrorCode);
                Assert.Equal(new[] { "TARGET_CRADLE 0x1020 base.bin 8" }, headset.Writes);
            }

            // A bluecore subtarget that the headset lacks ends the update before it is written,
            // whether it is the first target written or a later one
            foreach (string[] target in new[] { new[] { "base", "TARGET_CRADLE" }, new[] { "headset", "TARGET_DSP_EXT" } })
            {
                // Each pass starts from a fresh headset that lacks the library target for that
                // entry's TargetName, which is written first for base and second for headset.
                headset.Unplug();
                headset = PlugIn(PerPidHeadset + "lacks " + target[1] + "\n");
                // Tagging that target with SubtargetName bluecore changes the failure to Bluetooth
                // target not present.
                string package = Package(PerPidManifest.Replace(
                    "TargetName='" + target[0] + "'", "TargetName='" + target[0] + "' SubtargetName='bluecore'"));
                using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, package))
                {
                    List<string> messages = new List<string>();
                    // Unlike Run's handler, this one keeps recording after the completed report.
                    updater.ProgressChanged += delegate(int percent, FirmwareUpdateProgressStatus status, bool completed, string message)
                    {
                        messages.Add(message);
                    };

                    AssertLast(Run(updater), FirmwareUpdateProgressStatus.ErrorDuringUpdate, "Bluetooth target not present");
                    // Gives any late report time to arrive. The last message must still be the
                    // failure, so nothing is reported after completion.
                    Thread.Sleep(2000);
                    Assert.Equal("Bluetooth target not present", messages[messages.Count - 1]);
                }
            }
        }

        [Fact]
        public void BluetoothBootImageIsSkippedWhenTheDualImageModeHasNoBluetoothCore()
        {
            string package = Package("<BuildVector Version='3.0.0'><UsbPid>0x1040</UsbPid>" +
                "<Firmware Target='General' File='dsp.bin' Version='3.0.0' TargetName='headset' />" +
                "<Firmware Target='Bluecore' File='bt.bin' Version='1.1.0' SubtargetName='bluecore' />" +
                "<Firmware Target='Cradle' File='base.bin' Version='1.3.0' TargetName='base' /></BuildVector>");
            // The headset's Bluecore version 1.0.0 is behind the package's 1.1.0 in every case,
            // but the headset lacks TARGET_BT_BOOT_FW, so the boot image must be skipped.
            string noBluetoothCore = "param 2 int 0x1040\nparam BLUE_CORE_FW_VERSION string 1.0.0\n" +
                "param GN_CRADLE_FW_VERSION_BYTES bytes 0 c\nlacks TARGET_BT_BOOT_FW\n";

            // Out of date: the boot image alone, written first; then after the cradle, last or before the DSP
            string[] headsets =
            {
                "firmware 3.0.0\n",
                "firmware 3.0.0\nparam CRADLE_FW_VERSION string 1.2.0\n",
                "firmware 2.0.0\nparam CRADLE_FW_VERSION string 1.2.0\n"
            };
            // Expected writes for each headset. The boot image never appears, the cradle (1.2.0)
            // and the DSP (2.0.0) are written only when behind, with the cradle first, and every
            // run still completes.
            string[][] writes =
            {
                new string[0],
                new[] { "TARGET_CRADLE 0x1040 base.bin 8" },
                new[] { "TARGET_CRADLE 0x1040 base.bin 8", "TARGET_DSP 0x1040 dsp.bin 7" }
            };
            for (int i = 0; i < headsets.Length; i++)
            {
                StandInHeadset headset = PlugIn(headsets[i] + noBluetoothCore);
                using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, package))
                {
                    updater.SkipSubtargetUpdateIfUpToDate = true;
                    AssertLast(Run(updater), FirmwareUpdateProgressStatus.UpdateCompleted, "Update completed");
                    Assert.Equal(writes[i], headset.Writes);
                }
                headset.Unplug();
            }
        }

        [Fact]
        public void UnpluggedWhileWritingEndsTheUpdateAsDeviceRemoved()
        {
            StandInHeadset headset = PlugIn(PerPidHeadset);
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, Package(PerPidManifest)))
            {
                // The Writing report arrives before the image reaches the headset, so unplugging
                // there leaves no writes. The update ends as FirmwareDeviceRemovedWhileUpdateMode.
                UnplugWhenWriting(updater, headset);

                AssertLast(Run(updater), FirmwareUpdateProgressStatus.FirmwareDeviceRemovedWhileUpdateMode, "Device removed");
                Assert.Empty(headset.Writes);
            }
        }

        [Fact]
        public void StartFailuresAreReported()
        {
            // Built without PlugIn, so the headset is absent and the command to enter update mode
            // fails.
            StandInHeadset unplugged = new StandInHeadset(PerPidHeadset);
            string package = Package(PerPidManifest);
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(unplugged, package))
            {
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.CommandToEnterUpdateModeFailed,
                    "Enter firmware update mode command failed");
            }

            RecoverableDevice device = new RecoverableDevice();
            device.FirmwareUpdateModeUsbProductId = 0x1020;
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(device, package))
            {
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.DeviceNotDetected, "No compatible device found");
            }
        }

        [Fact]
        public void SecondStartUpdateAndDisposeEndTheUpdate()
        {
            StandInHeadset headset = PlugIn(PerPidHeadset);
            string package = Package(PerPidManifest);
            using (SitelFirmwareUpdater updater = new SitelFirmwareUpdater(headset, package))
            {
                // The first StartUpdate is accepted. Run then calls StartUpdate a second time on
                // the same instance, which ends at once with an Error report and leaves
                // PreconditionStatus at Busy.
                Assert.True(updater.StartUpdate());
                AssertLast(Run(updater), FirmwareUpdateProgressStatus.Error, "New instance required to start firmware update again");
                Assert.Equal(PreconditionStatusCode.Busy, updater.PreconditionStatus);
            }

            // Set by the first Writing report, so Dispose is called in the middle of an update.
            ManualResetEvent writing = new ManualResetEvent(false);
            bool completedAfterDispose = false;
            SitelFirmwareUpdater disposed = new SitelFirmwareUpdater(headset, package);
            disposed.ProgressChanged += delegate(int percent, FirmwareUpdateProgressStatus status, bool completed, string message)
            {
                completedAfterDispose |= completed;
                if (message.StartsWith("Writing"))
                {
                    writing.Set();
                }
            };
            Assert.True(disposed.StartUpdate());
            Assert.True(writing.WaitOne(30000));
            // Disposing mid-update must end it without a completed report or any write, and must
            // remove the JabraTempFiles folder. The sleep leaves time for any late report to show
            // up.
            disposed.Dispose();
            Thread.Sleep(3000);

            Assert.False(completedAfterDispose);
            Assert.Empty(headset.Writes);
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "JabraTempFiles")));
        }
    }
}
