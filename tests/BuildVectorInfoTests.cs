/*
 * Checks that BuildVectorInfo.Load unpacks a zipped build vector into a folder and parses its
 * manifest into a main version, supported USB PIDs, firmware targets and language packs, and that
 * broken packages make Load throw. Packages come from the shared Package helper, where each image
 * holds its own file name, so reading an unpacked file back shows which image it is. Both tests
 * reuse one unpack folder.
 */
using System;
using System.IO;

using Xunit;

namespace FwuInterface.Tests
{
    public class BuildVectorInfoTests : UpdaterTest
    {
        /// <summary>
        /// Reused by both tests, so Load must cope with a folder that already has content, which
        /// the first test checks.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "FwuInterfaceTestUnzip");

        [Fact]
        public void LoadUnpacksThePackageAndReadsItsManifest()
        {
            Directory.CreateDirectory(folder);
            // A leftover from an earlier unpack; the assertion after Load shows that Load empties
            // the folder rather than unpacking beside old content.
            File.WriteAllText(Path.Combine(folder, "earlier.bin"), "earlier package");
            BuildVectorInfo buildVector = new BuildVectorInfo();

            // UsbPid takes hex (0x1020) and decimal (4160, which is 0x1040) forms, attributes
            // missing from a target come back as -1, and UpdateOrder='0x10' parses to 16.
            buildVector.Load(Package(
                "<BuildVector Version='2.1.0' BootloaderLoaderPid='0x02FD'><UsbPid>0x1020</UsbPid><UsbPid>4160</UsbPid>" +
                "<Firmware Target='General' File='headset.bin' Version='2.1.0' TargetName='headset' SubtargetName='dsp' />" +
                "<Firmware Target='Cradle' File='base.bin' Version='1.3.0' SitelTarget='3' GnpAddress='10' UpdateOrder='2' />" +
                "<LanguagePack Region='1' File='lang_us.bin' Version='1.0.0' UpdateOrder='0x10' /></BuildVector>"), folder);

            Assert.False(File.Exists(Path.Combine(folder, "earlier.bin")));
            Assert.Equal(new Version(2, 1, 0), buildVector.MainVersion);
            Assert.Equal(0x02FD, buildVector.BootloaderLoaderPid);
            Assert.True(buildVector.IsUsbPidSupported(0x1020));
            Assert.True(buildVector.IsUsbPidSupported(0x1040));
            Assert.False(buildVector.IsUsbPidSupported(0x1050));

            BuildVectorInfo.FirmwareInfo general = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.General];
            // The unpacked image holds its own name, so this shows that Filename points at the
            // extracted headset.bin.
            Assert.Equal("headset.bin", File.ReadAllText(general.Filename));
            Assert.Equal(BuildVectorInfo.TargetID.General, general.TargetId);
            Assert.Equal("headset", general.TargetName);
            Assert.Equal("dsp", general.SubtargetName);
            Assert.Equal(new[] { -1, -1, -1 }, new[] { general.SitelHidFwuTargetId, general.TargetGnpAddress, general.UpdateOrder });

            BuildVectorInfo.FirmwareInfo cradle = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
            Assert.Equal(new Version(1, 3, 0), cradle.Version);
            Assert.Equal(new[] { 3, 10, 2 }, new[] { cradle.SitelHidFwuTargetId, cradle.TargetGnpAddress, cradle.UpdateOrder });

            BuildVectorInfo.LanguagePackInfo languagePack = buildVector.LanguagePacks[1];
            Assert.Equal(Path.Combine(folder, "lang_us.bin"), languagePack.LanguagePackFilename);
            Assert.Equal(new Version(1, 0, 0), languagePack.LanguagePackVersion);
            Assert.Equal(new[] { -1, -1, 16 }, new[] { languagePack.SitelHidFwuTargetId, languagePack.TargetGnpAddress, languagePack.UpdateOrder });
        }

        [Fact]
        public void BadPackagesThrowAndTheBootloaderUpdaterReportsThem()
        {
            // Appending .txt gives a new path beside the zip, filled with plain text, so Load
            // meets a file that is not an archive.
            string notAZip = Package("<BuildVector Version='1.0' />") + ".txt";
            File.WriteAllText(notAZip, "not a zip archive");
            // The other two fail inside the manifest: Speaker is a Target value that Load rejects,
            // and 0xZZ is not a number.
            string[] badPackages =
            {
                notAZip,
                Package("<BuildVector Version='1.0'><Firmware Target='Speaker' File='a.bin' Version='1.0' /></BuildVector>"),
                Package("<BuildVector Version='1.0'><UsbPid>0xZZ</UsbPid></BuildVector>")
            };

            foreach (string package in badPackages)
            {
                Assert.ThrowsAny<Exception>(() => new BuildVectorInfo().Load(package, folder));
            }
            // The bootloader updater reports the unknown-target package as BUILDVECTOR_INVALID
            // from its constructor instead of throwing, even with the loader-loader PID and file
            // names given.
            Assert.Equal(PreconditionStatusCode.BUILDVECTOR_INVALID, new SitelBootloaderAndFirmwareUpdater(
                PlugIn("param 2 int 0x2300\n"), 0x02FD, badPackages[1], "loader.hex", "bootloader.hex").PreconditionStatus);
        }
    }
}
