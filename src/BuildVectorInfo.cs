/*
 * Unpacks a build vector zip into a scratch folder and turns its buildvector.xml root into plain
 * data: the main version, the bootloader loader product id, the USB product ids the package
 * accepts, one FirmwareInfo per target and one LanguagePackInfo per region code. Load must run
 * before any other member is used, since the collections are only created there; a second Load
 * empties the folder and replaces them all. Numbers in the manifest may be decimal or 0x-prefixed
 * hex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace FwuInterface
{
    /// <summary>
    /// A build vector package: a zip archive of firmware images and language packs with the manifest
    /// buildvector.xml at its root (README.md gives the format).
    /// </summary>
    public class BuildVectorInfo
    {
        private const string MANIFEST_FILENAME = "buildvector.xml";

        private List<int> usbPids;

        public enum TargetID
        {
            General,
            Cradle,
            HeaderTonal,
            Bluecore,
            Dect,
            FullBluetoothStack,
            Dttb,
            CradleApplication,
            StthBootloader,
            StthApplication,
            EARBUD,
            BootloaderLoader,
            Bootloader,
            Main
        }

        /// <summary>
        /// A firmware image. SitelHidFwuTargetId, TargetGnpAddress and UpdateOrder are -1 when the manifest
        /// leaves them out.
        /// </summary>
        public class FirmwareInfo
        {
            public TargetID TargetId { get; set; }
            public string Filename { get; set; }
            public string TargetName { get; set; }
            public string SubtargetName { get; set; }
            public Version Version { get; set; }
            public int SitelHidFwuTargetId { get; set; }
            public int TargetGnpAddress { get; set; }
            public int UpdateOrder { get; set; }
        }

        /// <summary>
        /// A language pack. SitelHidFwuTargetId, TargetGnpAddress and UpdateOrder are -1 when the manifest
        /// leaves them out.
        /// </summary>
        public class LanguagePackInfo
        {
            public string LanguagePackFilename { get; set; }
            public Version LanguagePackVersion { get; set; }
            public int SitelHidFwuTargetId { get; set; }
            public int TargetGnpAddress { get; set; }
            public int UpdateOrder { get; set; }
        }

        public Dictionary<TargetID, FirmwareInfo> FirmwareFiles { get; private set; }

        /// <summary>
        /// Language packs by language region code.
        /// </summary>
        public Dictionary<int, LanguagePackInfo> LanguagePacks { get; private set; }

        public Version MainVersion { get; private set; }

        public int BootloaderLoaderPid { get; private set; }

        public bool IsUsbPidSupported(int usbProductId)
        {
            return usbPids.Contains(usbProductId);
        }

        /// <summary>
        /// Extracts the package into unzipTempFolder, emptied first, and reads its manifest.
        /// Throws when the package or its manifest is invalid.
        /// </summary>
        public void Load(string filename, string unzipTempFolder)
        {
            // Emptying the folder first stops files of an earlier package from mixing in, and
            // extraction throws IOException when a file to extract already exists.
            if (Directory.Exists(unzipTempFolder))
            {
                FileUtilities.DeleteFolder(unzipTempFolder);
            }

            ZipFile.ExtractToDirectory(filename, unzipTempFolder);
            XElement manifest = XDocument.Load(Path.Combine(unzipTempFolder, MANIFEST_FILENAME)).Root;

            // A missing Version attribute casts to null and new Version throws; a missing
            // BootloaderLoaderPid becomes 0.
            MainVersion = new Version((string)manifest.Attribute("Version"));
            BootloaderLoaderPid = ParseNumber(manifest, "BootloaderLoaderPid", 0);
            // Each UsbPid element's text is one product id: <UsbPid>0x2456</UsbPid> adds 9302, and
            // <UsbPid>100</UsbPid> adds 100.
            usbPids = manifest.Elements("UsbPid").Select(pid => ParseNumber(pid.Value)).ToList();

            FirmwareFiles = new Dictionary<TargetID, FirmwareInfo>();
            foreach (XElement firmware in manifest.Elements("Firmware"))
            {
                FirmwareInfo info = new FirmwareInfo();
                // Target must hold an enum member name exactly, such as Bootloader; Enum.Parse is
                // case-sensitive here and throws on an unknown name.
                info.TargetId = (TargetID)Enum.Parse(typeof(TargetID), (string)firmware.Attribute("Target"));
                // Paths point into the extraction folder, so they stay usable only until the next
                // Load deletes it.
                info.Filename = Path.Combine(unzipTempFolder, (string)firmware.Attribute("File"));
                info.TargetName = (string)firmware.Attribute("TargetName");
                info.SubtargetName = (string)firmware.Attribute("SubtargetName");
                info.Version = new Version((string)firmware.Attribute("Version"));
                info.SitelHidFwuTargetId = ParseNumber(firmware, "SitelTarget", -1);
                info.TargetGnpAddress = ParseNumber(firmware, "GnpAddress", -1);
                info.UpdateOrder = ParseNumber(firmware, "UpdateOrder", -1);
                // Dictionary.Add throws on a second Firmware element with the same target, so a
                // manifest holds at most one image per target.
                FirmwareFiles.Add(info.TargetId, info);
            }

            LanguagePacks = new Dictionary<int, LanguagePackInfo>();
            foreach (XElement languagePack in manifest.Elements("LanguagePack"))
            {
                LanguagePackInfo info = new LanguagePackInfo();
                info.LanguagePackFilename = Path.Combine(unzipTempFolder, (string)languagePack.Attribute("File"));
                info.LanguagePackVersion = new Version((string)languagePack.Attribute("Version"));
                info.SitelHidFwuTargetId = ParseNumber(languagePack, "SitelTarget", -1);
                info.TargetGnpAddress = ParseNumber(languagePack, "GnpAddress", -1);
                info.UpdateOrder = ParseNumber(languagePack, "UpdateOrder", -1);
                // Region is required: a missing attribute yields a null string and ParseNumber
                // fails on it; Region="0x10" keys the pack under 16, and a repeated region throws.
                LanguagePacks.Add(ParseNumber((string)languagePack.Attribute("Region")), info);
            }
        }

        /// <summary>
        /// Reads an optional numeric attribute, giving defaultValue, such as -1 for SitelTarget,
        /// when it is absent.
        /// </summary>
        private static int ParseNumber(XElement element, string attributeName, int defaultValue)
        {
            XAttribute attribute = element.Attribute(attributeName);
            return (attribute != null) ? ParseNumber(attribute.Value) : defaultValue;
        }

        /// <summary>
        /// Parses a decimal or 0x-hex number.
        /// </summary>
        private static int ParseNumber(string text)
        {
            // The prefix test ignores case, so 0X1F and 0x1f both give 31; without a prefix the
            // text is parsed as a decimal in invariant culture, so "-1" gives -1 and "1,000"
            // throws.
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ?
                Convert.ToInt32(text.Substring(2), 16) :
                int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
