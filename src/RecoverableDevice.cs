namespace FwuInterface
{
    /// <summary>
    /// A headset found on the bus in firmware update mode, left there by an update that did not finish.
    /// </summary>
    public class RecoverableDevice
    {
        /// <summary>
        /// The product id it is on the bus under.
        /// </summary>
        public int FirmwareUpdateModeUsbProductId { get; set; }

        public bool HasDockableHeadset { get; set; }
    }
}
