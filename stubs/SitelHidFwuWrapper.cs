// Stand-in for the firmware-update library (namespace SitelHidFwuWrapper), a wrapper of an outside native
// library that cannot be had. Only the members that FwuInterface calls; it writes images to the stand-in
// headset (JabraUsbApi.StandInHeadset) and calls back on a thread of its own, as the library does.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

using JabraUsbApi;

namespace SitelHidFwuWrapper
{
    /// <summary>
    /// Update targets; build vectors give one as the number of its value.
    /// </summary>
    public enum Target
    {
        SW = 0,
        TARGET_DSP = 1,
        TARGET_DSP_EXT = 2,
        TARGET_CRADLE = 3,
        TARGET_TONAL_PARAMS = 4,
        TARGET_TONAL_PARAMS_GEN = 5,
        TARGET_LANG_PACK = 6,
        TARGET_LANG_PACK_GEN = 7,
        TARGET_BT_BOOT_FW = 8,
        TARGET_BT_BOOT_FW_GEN = 9,
        TARGET_BT_STACK = 10,
        TARGET_FULL_BLUETOOTH_STACK = 11,
        TARGET_FW = 12,
        TARGET_FW_GEN = 13,
        TARGET_FW_DECT = 14,
        TARGET_DTTB_PARAMETERS = 15,
        TARGET_STTH_BOOTLOADER = 16,
        TARGET_STTH_APPLICATION = 17
    }

    /// <summary>
    /// Library statuses, under the two namings that the updaters use.
    /// </summary>
    public enum Status
    {
        SUCCESS = 0,
        StatusUpdChecking = 1,
        PM_S0_INIT = StatusUpdChecking,
        StatusUpdErasingFlash = 2,
        PM_S3_ERASING = StatusUpdErasingFlash,
        StatusUpdWritingFw = 3,
        PM_S4_PROG = StatusUpdWritingFw,
        StatusUpdVerifyingFw = 4,
        PM_S5_VERIFY_DEVCHKSUM = StatusUpdVerifyingFw,
        StatusUpdResetCompleted = 5,
        DI_RESCMD_BOOT = StatusUpdResetCompleted,
        StatusUpdCheckingCompleted = 6,
        StatusUpdErasingCompleted = 7,
        StatusUpdWritingCompleted = 8,
        StatusUpdWritingEcc = 9,
        StatusUpdVerifyingCompleted = 10,
        StatusUpdVerifyingEcc = 11,
        PM_S6_VERIFY_IMAGECHKSUM = 12,
        DI_RESCMD_PRESENT = 13,
        DI_RESCMD_ABSENT = 14,
        DI_RESCMD_VERSION = 15,
        StatusUpdFlashEraseError = 101,
        StatusUpdWriteFlashError = 102,
        StatusUpdNoTarget = 103,
        StatusUpdTargetNotSupported = 104,
        StatusUpdTimeoutError = 105,
        StatusUpdDeviceProtocolError = 106,
        StatusUpdDeviceUnsupported = 107
    }

    public delegate void ProgressHandler(Status status, int percent);

    public delegate void DevicePresentHandler(bool headsetPresent);

    public delegate void DeviceAbsentHandler();

    /// <summary>
    /// Opens a headset in update mode, writes images to its targets and reboots it.
    /// </summary>
    public class SitelHidFwUpdateApi
    {
        // Time the stand-in headset takes to answer after an open and to restart after BootNormal
        private const int DEVICE_DELAY_MSEC = 300;
        // Time it takes to write a quarter of an image
        private const int WRITE_STEP_MSEC = 50;

        private readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
        private string logFile;
        private StandInHeadset device;
        private ProgressHandler progressHandler;
        private DevicePresentHandler devicePresentHandler;
        private DeviceAbsentHandler deviceAbsentHandler;

        /// <param name="logFile">file each reported status is appended to, or null for no log</param>
        public void Init(string logFile)
        {
            this.logFile = logFile;
            Thread worker = new Thread(() =>
            {
                foreach (Action job in jobs.GetConsumingEnumerable())
                {
                    job();
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        public void SetProgressHandler(ProgressHandler handler)
        {
            progressHandler = handler;
        }

        public void SetDevicePresentHandler(DevicePresentHandler handler)
        {
            devicePresentHandler = handler;
        }

        public void SetDeviceAbsentHandler(DeviceAbsentHandler handler)
        {
            deviceAbsentHandler = handler;
        }

        public bool OpenDevice(int vendorId, int productId)
        {
            StandInHeadset headset = StandInHeadset.FindOnBus(vendorId, productId);
            if (headset == null)
            {
                return false;
            }

            device = headset;
            device.Unplugged += OnUnplugged;
            Post(() =>
            {
                Thread.Sleep(DEVICE_DELAY_MSEC);
                DevicePresentHandler handler = devicePresentHandler;
                if ((handler != null) && (device == headset))
                {
                    handler(headset.HeadsetPresent);
                }
            });
            return true;
        }

        /// <summary>
        /// Starts writing the file to the target; progress follows through the progress handler.
        /// </summary>
        public bool FirmwareUpdate(Target target, string filename)
        {
            StandInHeadset headset = device;
            if (headset == null)
            {
                return false;
            }

            byte[] image;
            try
            {
                image = File.ReadAllBytes(filename);
            }
            catch (Exception)
            {
                return false;
            }

            Post(() => Write(headset, target, image, filename));
            return true;
        }

        public void BootNormal()
        {
            StandInHeadset headset = device;
            Post(() =>
            {
                Thread.Sleep(DEVICE_DELAY_MSEC);
                if (headset != null)
                {
                    headset.Reboot();
                }
                Report(Status.StatusUpdResetCompleted, 100);
            });
        }

        public bool IsBluetoothPresent(Target target)
        {
            StandInHeadset headset = device;
            return (headset != null) && headset.HasTarget(target);
        }

        public void CloseDevice()
        {
            StandInHeadset headset = device;
            if (headset != null)
            {
                headset.Unplugged -= OnUnplugged;
            }
            device = null;
        }

        /// <summary>
        /// Closes the device and ends the library's thread: no callback comes after this.
        /// </summary>
        public void Cleanup()
        {
            CloseDevice();
            lock (jobs)
            {
                jobs.CompleteAdding();
            }
        }

        private void Post(Action job)
        {
            lock (jobs)
            {
                if (!jobs.IsAddingCompleted)
                {
                    jobs.Add(job);
                }
            }
        }

        private void OnUnplugged()
        {
            Post(() =>
            {
                DeviceAbsentHandler handler = deviceAbsentHandler;
                if ((handler != null) && !jobs.IsAddingCompleted)
                {
                    handler();
                }
            });
        }

        private void Write(StandInHeadset headset, Target target, byte[] image, string filename)
        {
            if (!headset.HasTarget(target))
            {
                Report(Status.StatusUpdTargetNotSupported, 0);
                return;
            }

            if (headset.Holds(target, image))
            {
                Report(Status.StatusUpdChecking, 100);
                return;
            }

            Report(Status.StatusUpdChecking, 50);
            Report(Status.StatusUpdErasingFlash, 0);
            for (int percent = 0; percent <= 100; percent += 25)
            {
                // Writing stops when the headset is unplugged or the device is closed.
                if ((device != headset) || !headset.IsOnBus)
                {
                    return;
                }
                Report(Status.StatusUpdWritingFw, percent);
                Thread.Sleep(WRITE_STEP_MSEC);
            }

            headset.Store(target, image, filename);
            Report(Status.StatusUpdVerifyingFw, 100);
        }

        private void Report(Status status, int percent)
        {
            if (logFile != null)
            {
                File.AppendAllText(logFile, string.Format("{0} {1}{2}", status, percent, Environment.NewLine));
            }

            ProgressHandler handler = progressHandler;
            if ((handler != null) && !jobs.IsAddingCompleted)
            {
                handler(status, percent);
            }
        }
    }
}
