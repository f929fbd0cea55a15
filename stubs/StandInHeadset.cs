// Stand-in for a USB headset, a device that is not rebuilt here: it implements IJabraHidDevice, sits on a
// stand-in USB bus (vendor id 0x0B0E) and holds the images that the stand-in firmware-update library writes.
// It is described by a small text file; README.md gives the format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using SitelHidFwuWrapper;

namespace JabraUsbApi
{
    /// <summary>
    /// A stand-in headset, loaded from its text description.
    /// </summary>
    public class StandInHeadset : IJabraHidDevice
    {
        private const int VENDOR_ID = 0x0B0E;

        // Headsets plugged into the stand-in USB bus
        private static readonly List<StandInHeadset> bus = new List<StandInHeadset>();

        // Values by "id@gnpAddress" (gnpAddress -1 when read without one); null when the value cannot be read
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private readonly HashSet<int> supportedParameters = new HashSet<int>();
        private readonly Queue<int> rebootProductIds = new Queue<int>();
        private readonly List<Target> missingTargets = new List<Target>();
        private readonly Dictionary<Target, byte[]> images = new Dictionary<Target, byte[]>();
        private readonly List<string> writes = new List<string>();

        /// <summary>
        /// Reads a headset from its description: one statement a line, '#' starts a comment line.
        /// </summary>
        public StandInHeadset(string description)
        {
            FirmwareVersion = new Version(0, 0);
            InNormalMode = true;
            HeadsetPresent = true;

            foreach (string line in description.Split('\n'))
            {
                string[] words = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if ((words.Length == 0) || words[0].StartsWith("#"))
                {
                    continue;
                }

                switch (words[0])
                {
                    case "firmware":
                        FirmwareVersion = new Version(words[1]);
                        break;

                    case "start":
                        InNormalMode = (words[1] == "normal");
                        ProductId = InNormalMode ? 0 : ParseNumber(words[1]);
                        break;

                    case "reboot":
                        for (int i = 1; i < words.Length; i++)
                        {
                            rebootProductIds.Enqueue(ParseNumber(words[i]));
                        }
                        break;

                    case "docked":
                        HeadsetPresent = bool.Parse(words[1]);
                        break;

                    case "lacks":
                        for (int i = 1; i < words.Length; i++)
                        {
                            missingTargets.Add((Target)Enum.Parse(typeof(Target), words[i]));
                        }
                        break;

                    case "param":
                        AddParameter(words);
                        break;

                    default:
                        throw new FormatException(string.Format("Unknown statement in headset description: {0}", line));
                }
            }
        }

        public Version FirmwareVersion { get; private set; }

        /// <summary>
        /// True until the headset is sent to firmware update mode, and again after its last reboot.
        /// </summary>
        public bool InNormalMode { get; private set; }

        /// <summary>
        /// The update-mode or loader-loader product id it is on the bus under, outside normal mode.
        /// </summary>
        public int ProductId { get; private set; }

        /// <summary>
        /// Whether a headset is docked when the update-mode device is opened.
        /// </summary>
        public bool HeadsetPresent { get; private set; }

        /// <summary>
        /// One line for each image written: target, product id, file name and byte count.
        /// </summary>
        public List<string> Writes
        {
            get { return writes; }
        }

        internal event Action Unplugged;

        public void PlugIn()
        {
            lock (bus)
            {
                bus.Add(this);
            }
        }

        public void Unplug()
        {
            lock (bus)
            {
                bus.Remove(this);
            }

            Action handler = Unplugged;
            if (handler != null)
            {
                handler();
            }
        }

        internal static StandInHeadset FindOnBus(int vendorId, int productId)
        {
            lock (bus)
            {
                return (vendorId == VENDOR_ID) ? bus.Find(h => !h.InNormalMode && (h.ProductId == productId)) : null;
            }
        }

        internal bool IsOnBus
        {
            get
            {
                lock (bus)
                {
                    return bus.Contains(this);
                }
            }
        }

        internal bool HasTarget(Target target)
        {
            return !missingTargets.Contains(target);
        }

        internal bool Holds(Target target, byte[] image)
        {
            byte[] held;
            return images.TryGetValue(target, out held) && held.SequenceEqual(image);
        }

        internal void Store(Target target, byte[] image, string filename)
        {
            images[target] = image;
            writes.Add(string.Format("{0} 0x{1:X4} {2} {3}", target, ProductId, Path.GetFileName(filename), image.Length));
        }

        /// <summary>
        /// Restarts under the next product id of the description, or in normal mode when none is left.
        /// </summary>
        internal void Reboot()
        {
            InNormalMode = (rebootProductIds.Count == 0);
            ProductId = InNormalMode ? 0 : rebootProductIds.Dequeue();
        }

        public bool IsParameterSupported(int id)
        {
            return supportedParameters.Contains(id);
        }

        public string GetStringParameter(int id)
        {
            return (string)Read(id, -1);
        }

        public string GetStringParameter(int id, int gnpAddress)
        {
            return (string)Read(id, gnpAddress);
        }

        public int GetIntegerParameter(int id)
        {
            return (int)Read(id, -1);
        }

        public int GetIntegerParameter(int id, int gnpAddress)
        {
            return (int)Read(id, gnpAddress);
        }

        public bool GetBooleanParameter(int id)
        {
            return (bool)Read(id, -1);
        }

        public byte[] GetByteArrayParameter(int id)
        {
            return (byte[])Read(id, -1);
        }

        /// <summary>
        /// ENTER_FIRMWARE_UPDATE_MODE puts the headset on the bus under its update-mode product id (parameter 2).
        /// </summary>
        public void SendCommand(int command)
        {
            CheckNormalMode();
            if (command == Command.ENTER_FIRMWARE_UPDATE_MODE)
            {
                ProductId = GetIntegerParameter(Parameters.FIRMWARE_UPDATE_MODE_USB_PRODUCT_ID);
                InNormalMode = false;
            }
        }

        public void SendGnpReadPacket(byte[] packet)
        {
            CheckNormalMode();
        }

        private void CheckNormalMode()
        {
            if (!InNormalMode || !IsOnBus)
            {
                throw new TransferErrorException("Headset is not connected in normal mode");
            }
        }

        private object Read(int id, int gnpAddress)
        {
            object value;
            if (!parameters.TryGetValue(id + "@" + gnpAddress, out value) || (value == null))
            {
                throw new TransferErrorException(string.Format("Parameter {0} at GNP address {1} cannot be read", id, gnpAddress));
            }

            return value;
        }

        /// <summary>
        /// param ID[@GNPADDRESS] string|int|bool|bytes|unreadable [VALUE]; ID is a number or a Parameters name.
        /// </summary>
        private void AddParameter(string[] words)
        {
            string[] idAndAddress = words[1].Split('@');
            FieldInfo named = typeof(Parameters).GetField(idAndAddress[0]);
            int id = (named != null) ? (int)named.GetValue(null) : ParseNumber(idAndAddress[0]);
            int gnpAddress = (idAndAddress.Length > 1) ? ParseNumber(idAndAddress[1]) : -1;

            object value;
            switch (words[2])
            {
                case "string":
                    value = words[3];
                    break;

                case "int":
                    value = ParseNumber(words[3]);
                    break;

                case "bool":
                    value = bool.Parse(words[3]);
                    break;

                case "bytes":
                    byte[] bytes = new byte[words.Length - 3];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = Convert.ToByte(words[i + 3], 16);
                    }
                    value = bytes;
                    break;

                case "unreadable":
                    value = null;
                    break;

                default:
                    throw new FormatException(string.Format("Unknown parameter type: {0}", words[2]));
            }

            supportedParameters.Add(id);
            parameters[id + "@" + gnpAddress] = value;
        }

        private static int ParseNumber(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ?
                Convert.ToInt32(text.Substring(2), 16) :
                int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
