// Stand-in for the headset HID API (namespace JabraUsbApi), the maker's own library, which cannot be had.
// Only the members that FwuInterface calls; the USB bus it looks at is the stand-in bus of StandInHeadset.
using System;

namespace JabraUsbApi
{
    /// <summary>
    /// A headset that is open through the HID API in normal mode.
    /// </summary>
    public interface IJabraHidDevice
    {
        Version FirmwareVersion { get; }

        bool IsParameterSupported(int id);

        string GetStringParameter(int id);

        string GetStringParameter(int id, int gnpAddress);

        int GetIntegerParameter(int id);

        int GetIntegerParameter(int id, int gnpAddress);

        bool GetBooleanParameter(int id);

        byte[] GetByteArrayParameter(int id);

        void SendCommand(int command);

        void SendGnpReadPacket(byte[] packet);
    }

    /// <summary>
    /// Ids of the headset parameters that FwuInterface reads.
    /// </summary>
    public static class Parameters
    {
        public const int FIRMWARE_UPDATE_MODE_USB_PRODUCT_ID = 2;
        public const int CRADLE_FW_VERSION = 3001;
        public const int HEADSET_SUPPORTS_UPDATE_CRADLE_WHILE_DOCKED = 3002;
        public const int FIRMWARE_UPDATE_DURATION_SECS = 3003;
        public const int BLUE_CORE_FW_VERSION = 3004;
        public const int GN_CRADLE_FW_VERSION_BYTES = 3005;
        public const int TONAL_PARAMS_VERSION = 3006;
        public const int LANGUAGE_PACK_FILENAME = 3007;
        public const int LANGUAGE_REGION = 5024;
        public const int LANGUAGE_PACK_VERSION = 5025;
    }

    /// <summary>
    /// Commands that FwuInterface sends to a headset.
    /// </summary>
    public static class Command
    {
        public const int ENTER_FIRMWARE_UPDATE_MODE = 4003;
    }

    /// <summary>
    /// Thrown when a HID transfer to the headset fails.
    /// </summary>
    public class TransferErrorException : Exception
    {
        public TransferErrorException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Looks at the stand-in USB bus.
    /// </summary>
    public static class UsbUtilities
    {
        public static bool IsUsbDevicePresent(int vendorId, int productId)
        {
            return StandInHeadset.FindOnBus(vendorId, productId) != null;
        }

        /// <summary>
        /// The stand-in bus installs no drivers.
        /// </summary>
        public static bool IsDriverInstallationInProgress()
        {
            return false;
        }
    }
}
