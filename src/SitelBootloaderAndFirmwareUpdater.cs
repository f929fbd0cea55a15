/*
 * Runs a three-stage USB firmware update of a headset through the SitelHidFwUpdateApi library:
 * first the bootloader loader image, then the bootloader image, then the main firmware image.
 * Between stages the device re-enumerates under the USB product ID that the next stage expects. A
 * constructor calls Initialize to check preconditions and load the build vector. StartUpdate then
 * either switches an attached device into update mode or, with no device object, picks up a device
 * already sitting in update mode or bootloader-loader mode. After that, control moves through
 * one-shot System.Threading.Timer callbacks and library callbacks (present, absent, progress),
 * with currentMainFlowState tracking the stage and currentState the phase of the running download.
 * Cleanup disposes the timers, tears down the library and deletes the temporary folder, which
 * leaves the instance unable to start another update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using JabraUsbApi;
using SitelHidFwuWrapper;

using System.Diagnostics;

namespace FwuInterface
{
    /// <summary>
    /// Callers learn of progress and outcomes through ProgressChanged; the bool returned by
    /// StartUpdate only says whether the asynchronous flow was scheduled.
    /// </summary>
    public class SitelBootloaderAndFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// Each family has an update-mode PID, and six of the seven families listed also have a
        /// bootloader-loader PID. The recovery constructor maps a loader PID back to its family's
        /// update-mode PID, and Initialize accepts only the update-mode PIDs.
        /// </summary>
        private const int SAO_PAULO_DFU_PID = 0x2300;
        private const int SAO_PAULO_LOADER_LOADER_USB_PRODUCT_ID = 0x02FD;

        private const int SANTOS_DFU_PID = 0x2310;
        private const int SANTOS_LOADER_LOADER_USB_PRODUCT_ID = 0x02FC;

        private const int SANTANA_BASIC_DFU_PID = 0x2314;
        private const int SANTANA_BASIC_LOADER_LOADER_PID = 0x02FB;

        private const int SANTANA_ADVANCED_DFU_PID = 0x2318;
        private const int SANTANA_ADVANCED_LOADER_LOADER_PID = 0x02FA;

        private const int DUBLIN_BASIC_DFU_PID = 0x0304;
        private const int DUBLIN_BASIC_LOADER_LOADER_USB_PRODUCT_ID = 0x02FE;

        private const int DUBLIN_ADVANCED_DFU_PID = 0x0309;
        private const int DUBLIN_ADVANCED_LOADER_LOADER_USB_PRODUCT_ID = 0x02FF;

        /// <summary>
        /// Initialize accepts this PID, but it has no loader-PID pair, so the recovery
        /// constructor's switch keeps it unchanged.
        /// </summary>
        private const int MUNICH_CC_DFU_PID = 0x2320;

        /// <summary>
        /// Used as the vendor ID in every IsUsbDevicePresent check and in OpenDevice, paired with
        /// whichever product ID the current stage expects.
        /// </summary>
        private const int USB_VENDOR_ID = 0x0B0E;
        /// <summary>
        /// Sent through device.SendCommand in StartUpdate, after the preparation packet has been
        /// sent.
        /// </summary>
        private const int ENTER_FIRMWARE_UPDATE_MODE_COMMAND = 4003;

        /// <summary>
        /// Created in every constructor before Initialize runs, because Initialize can call Cleanup
        /// and a null lock object would throw. It serializes Cleanup calls arriving from timer
        /// threads, async state transitions and Dispose.
        /// </summary>
        private readonly object cleanupLock;

        /// <summary>
        /// The product ID the device shows after the first download. It comes from the build vector
        /// or from a constructor argument, and stays 0 when a build-vector constructor finds the
        /// preconditions not OK.
        /// </summary>
        private readonly int bootloaderLoaderPid;
        
        /// <summary>
        /// Images for stages one and two; StartUpdate refuses to start unless both paths exist on
        /// disk.
        /// </summary>
        private readonly string bootloaderLoaderHexFilename;
        private readonly string bootloaderHexFilename;
        
        /// <summary>
        /// Null on the recovery path; Cleanup and OnDeviceAbsent also set it to null.
        /// </summary>
        private IJabraHidDevice device;
        /// <summary>
        /// Cleanup sets this to null, which the first check in StartUpdate uses to spot an instance
        /// that has already run.
        /// </summary>
        private string buildVectorFilename;
        /// <summary>
        /// The Main target's image from the build vector, downloaded in the third stage.
        /// </summary>
        private string firmwareFilename;
        /// <summary>
        /// Passed to BuildVectorInfo.Load, and deleted by Cleanup.
        /// </summary>
        private string unzipTempFolder;
        /// <summary>
        /// Text shown in the Writing, Verifying and Downloading progress messages for the current
        /// stage.
        /// </summary>
        private string currentTargetName;
        /// <summary>
        /// Passed to the library's Init; it stays null unless CreateLogFile is set when StartUpdate
        /// runs.
        /// </summary>
        private string sitelLogFilename;

        /// <summary>
        /// Initialize sets this to OK only when every check passes; any other value makes
        /// StartUpdate fail.
        /// </summary>
        private PreconditionStatusCode preconditionStatus;
        private BuildVectorInfo buildVector;
        /// <summary>
        /// The product ID the device shows in update mode. It is read from the device, or taken
        /// from RecoverableDevice on the recovery path.
        /// </summary>
        private int fwUpdateModePid;
        /// <summary>
        /// The last library status that OnProgress did not recognise, cast to int; it stays 0 until
        /// that happens.
        /// </summary>
        private int lastSitelErrorCode;
        /// <summary>
        /// The divisor that spreads one download's 0 to 100 percent over its share of the overall
        /// bar.
        /// </summary>
        private int totalDownloads;
        /// <summary>
        /// The base percent of the current stage: 0, then 33 after the loader, then 66 after the
        /// bootloader.
        /// </summary>
        private int overallProgress;
        /// <summary>
        /// The highest percent reported so far, so that later reports never move the bar backwards.
        /// </summary>
        private int lastProgressPercent;
        /// <summary>
        /// Counts both "device not present" and "OpenDevice failed" outcomes.
        /// DriverInstallationPollTimerTick resets it before each open sequence.
        /// </summary>
        private int failedOpenDeviceAttempts;

        /// <summary>
        /// Stage order: download the loader, detect and open loader mode, download the bootloader,
        /// detect and open update mode, download the firmware.
        /// </summary>
        private enum MainFlowState
        {
            IDLE = 0,
            DETECTING_DEVICE_IN_UPDATE_MODE = 1,
            OPENING_DEVICE_IN_UPDATE_MODE = 2,
            DOWNLOADING_BOOTLOADER_LOADER = 3,
            DETECTING_DEVICE_IN_BOOTLOADER_LOADER_MODE = 4,
            OPENING_DEVICE_IN_BOOTLOADER_LOADER_MODE = 5,
            DOWNLOADING_BOOTLOADER = 6,
            DOWNLOADING_FIRMWARE = 7
        }
        /// <summary>
        /// Timer ticks read this to choose which PID to look for and which image to send.
        /// </summary>
        private MainFlowState currentMainFlowState;
        /// <summary>
        /// The download stage that OnDevicePresent enters once the opened device reports presence.
        /// </summary>
        private MainFlowState nextDownloadState;

        /// <summary>
        /// The phase within one download, set mostly from OnProgress. DONE marks the pause between
        /// stages, and once FAILED is set EnterState ignores all later transitions.
        /// </summary>
        private enum State
        {
            READY = 0,
            STARTED = 1,
            CHECKING = 2,
            ERASING = 3,
            WRITING = 4,
            VERIFYING = 5,
            COMPLETED = 6,
            REBOOTED = 7,
            FAILED = 8,
            DONE = 9
        }
        private State currentState;

        /// <summary>
        /// InitializeSitelFwuLibrary replaces this between stages, and teardown sets it to null,
        /// which StartFirmwareUpdateTimerTick checks before use.
        /// </summary>
        private SitelHidFwUpdateApi sitelFwuApi;
        /// <summary>
        /// All six timers are used one-shot through Change(due, Timeout.Infinite), and StartUpdate
        /// creates them without a due time.
        /// </summary>
        private Timer driverInstallationPollTimer;
        private Timer openDeviceRetryTimer;
        private Timer startFirmwareUpdateTimer;
        private Timer timerDevicePresentTimeout;
        private Timer timerReturnToNormalModeTimeout;
        private Timer timerDetectDevice;

        /// <summary>
        /// Raised from timer callbacks, which run on thread-pool threads, and from library
        /// callbacks, so handlers cannot assume a particular thread.
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        public PreconditionStatusCode PreconditionStatus
        {
            get { return preconditionStatus; }
        }
        public Version FirmwareFileVersion { get; private set; }
        public Version DeviceFirmwareVersion { get; private set; }
        public int LanguageCode { get; set; }
        public int LanguagePackRegion { get; set; }
        public BuildVectorInfo BuildVectorInfo
        {
            get { return buildVector; }
        }
        /// <summary>
        /// Reports false whatever the two versions are.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get { return false; }
        }
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }
        public bool CreateLogFile { get; set; }
        public bool IsCustomDriverRequired
        {
            get { return false; }
        }

        public bool IsAdminRightsRequiredForDriverInstallation
        {
            get { return false; }
        }
        public bool AllowNoDockedHeadset { get; set; }
        public bool HeadsetMustBeUndockedBeforeRecovery
        {
            get { return false; }
        }
        /// <summary>
        /// A fixed figure of 100 seconds that does not depend on the images being sent.
        /// </summary>
        public int FirmwareUpdateDurationInSeconds
        {
            get { return 100; }
        }
        /// <summary>
        /// Nonzero only after OnProgress has received an unrecognised library status.
        /// </summary>
        public int LibraryErrorCode
        {
            get { return lastSitelErrorCode; }
        }

        /// <summary>
        /// For a device attached in normal mode: Initialize reads the update-mode PID from the
        /// device itself. The bootloader fields are copied from the build vector only when the
        /// preconditions are OK; otherwise they keep their defaults, and StartUpdate fails before
        /// using them.
        /// </summary>
        internal SitelBootloaderAndFirmwareUpdater( IJabraHidDevice device,
                                                    string buildVectorFilename)
        {
            this.device = device;
            this.buildVectorFilename = buildVectorFilename;

            // Must exist before Initialize, whose failure paths call Cleanup and lock on it.
            cleanupLock = new object();

            Initialize();

            // These values come from the build vector that Initialize loaded, when it loaded one.
            if (preconditionStatus == PreconditionStatusCode.OK)
            {
                this.bootloaderLoaderPid = BuildVectorInfo.BootloaderLoaderPid;
                this.bootloaderLoaderHexFilename = BuildVectorInfo.FirmwareFiles[BuildVectorInfo.TargetID.BootloaderLoader].Filename;
                this.bootloaderHexFilename = BuildVectorInfo.FirmwareFiles[BuildVectorInfo.TargetID.Bootloader].Filename;
            }
        }

        /// <summary>
        /// Takes the loader PID and both bootloader image paths as arguments, so these are set even
        /// when Initialize fails.
        /// </summary>
        internal SitelBootloaderAndFirmwareUpdater( IJabraHidDevice device,
                                                    int bootloaderLoaderPid,
                                                    string buildVectorFilename,
                                                    string bootloaderLoaderHexFilename,
                                                    string bootloaderHexFilename)
        {
            this.device = device;
            this.bootloaderLoaderPid = bootloaderLoaderPid;
            this.buildVectorFilename = buildVectorFilename;
            this.bootloaderLoaderHexFilename = bootloaderLoaderHexFilename;
            this.bootloaderHexFilename = bootloaderHexFilename;

            cleanupLock = new object();

            Initialize();
        }

        /// <summary>
        /// Recovery constructor with no device object. Initialize skips the device queries, so the
        /// PID chosen here is the only source of fwUpdateModePid.
        /// </summary>
        internal SitelBootloaderAndFirmwareUpdater( RecoverableDevice deviceToRecover,
                                                    string buildVectorFilename)
        {
            this.buildVectorFilename = buildVectorFilename;

            // RecoverableDevice is needed because we need to know which Fenlario update mode PID we are recovering from.
            // At the time of writing this is the only reason for using RecoverableDevice.
            fwUpdateModePid = deviceToRecover.FirmwareUpdateModeUsbProductId;
            // A device left in loader mode reports a loader PID. For example,
            // SANTOS_LOADER_LOADER_USB_PRODUCT_ID becomes SANTOS_DFU_PID, so Initialize's PID list
            // and the build vector's support check pass. StartUpdate still finds the device
            // through bootloaderLoaderPid.
            switch (fwUpdateModePid) {
            case SAO_PAULO_LOADER_LOADER_USB_PRODUCT_ID:
                fwUpdateModePid = SAO_PAULO_DFU_PID;
                break;
            case SANTOS_LOADER_LOADER_USB_PRODUCT_ID:
                fwUpdateModePid = SANTOS_DFU_PID;
                break;
            case SANTANA_BASIC_LOADER_LOADER_PID:
                fwUpdateModePid = SANTANA_BASIC_DFU_PID;
                break;
            case SANTANA_ADVANCED_LOADER_LOADER_PID:
                fwUpdateModePid = SANTANA_ADVANCED_DFU_PID;
                break;
            case DUBLIN_BASIC_LOADER_LOADER_USB_PRODUCT_ID:
                fwUpdateModePid = DUBLIN_BASIC_DFU_PID;
                break;
            case DUBLIN_ADVANCED_LOADER_LOADER_USB_PRODUCT_ID:
                fwUpdateModePid = DUBLIN_ADVANCED_DFU_PID;
                break;
            }
            cleanupLock = new object();

            Initialize();

            if (preconditionStatus == PreconditionStatusCode.OK)
            {
                this.bootloaderLoaderPid = BuildVectorInfo.BootloaderLoaderPid;
                this.bootloaderLoaderHexFilename = BuildVectorInfo.FirmwareFiles[BuildVectorInfo.TargetID.BootloaderLoader].Filename;
                this.bootloaderHexFilename = BuildVectorInfo.FirmwareFiles[BuildVectorInfo.TargetID.Bootloader].Filename;
            }
        }

        /// <summary>
        /// Returns true once the asynchronous flow is scheduled. Returns false after reporting an
        /// error through ProgressChanged and running Cleanup.
        /// </summary>
        public bool StartUpdate()
        {
            // An instance runs at most one update. Cleanup sets buildVectorFilename to null, so
            // a second call fails here, or below with the status of a precondition that was not met.
            if (currentMainFlowState != MainFlowState.IDLE ||
                currentState != State.READY ||
                (buildVectorFilename == null && preconditionStatus == PreconditionStatusCode.OK))
            {
                // While an update is running the flow state is not IDLE, so this branch also runs
                // then, and its Cleanup stops that running update.
                preconditionStatus = PreconditionStatusCode.WRONG_STATE;
                RaiseProgressChanged( 0,
                                        FirmwareUpdateProgressStatus.Error,
                                        true,
                                        "New instance required to start firmware update again");
                Cleanup();
                return false;
            }

            // Resets the progress counters before any timer can report progress.
            overallProgress = 0;
            lastProgressPercent = 0;
            failedOpenDeviceAttempts = 0;

            // The constructors raise no events, so a failed precondition is first reported here.
            if (preconditionStatus != PreconditionStatusCode.OK)
            {
                RaiseProgressChanged( 0,
                                        FirmwareUpdateProgressStatus.Error,
                                        true,
                                        preconditionStatus == PreconditionStatusCode.ALREADY_UP_TO_DATE ?
                                            "Firmware is already up-to-date" :
                                            "Preconditions are not fulfilled");

                Cleanup();
                return false;
            }

            // Both bootloader images must be present before any device command is sent.
            if (!System.IO.File.Exists(bootloaderLoaderHexFilename) ||
                !System.IO.File.Exists(bootloaderHexFilename))
            {
                preconditionStatus = PreconditionStatusCode.INCORRECT_FIRMWARE_FILE;
                RaiseProgressChanged(
                    0,
                    FirmwareUpdateProgressStatus.Error,
                    true,
                    "Bootloader files not found");
                
                Cleanup();
                return false;
            }

            // On the recovery path this state can be overwritten with the loader-mode opening
            // state.
            EnterMainFlowState(MainFlowState.OPENING_DEVICE_IN_UPDATE_MODE);
            currentState = State.STARTED;

            sitelLogFilename = null;
            // The log path sits under the local application data folder, which is created if it is
            // missing.
            if (CreateLogFile)
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData),
                    "Fenlario");

                if (!Directory.Exists( folder))
                {
                    Directory.CreateDirectory( folder);
                }

                sitelLogFilename = Path.Combine(
                    folder,
                    "SitelFwu");
            }
            // The library must exist before the timers start, because their ticks call
            // sitelFwuApi.
            InitializeSitelFwuLibrary();

            // A Timer built with only a callback has an infinite due time, so none of these fire
            // until Change is called.
            startFirmwareUpdateTimer = new Timer(StartFirmwareUpdateTimerTick);
            timerDevicePresentTimeout = new Timer(TimerDevicePresentTimeoutTick);
            timerReturnToNormalModeTimeout = new Timer(TimerReturnToNormalModeTimeoutTick);
            openDeviceRetryTimer = new Timer( OpenDeviceRetryTimerTick);
            timerDetectDevice = new Timer( DetectDeviceTimerTick);
            driverInstallationPollTimer = new Timer(DriverInstallationPollTimerTick);


            // Recovery path: look for the device first in update mode, then in loader mode.
            if (device == null)
            {
                // Here we assume that no other entity tries to update headset(s) at the same time.
                if (UsbUtilities.IsUsbDevicePresent( 
                        USB_VENDOR_ID, 
                        fwUpdateModePid))
                {
                    // Device is in update mode: run all three stages, starting with the loader.
                    nextDownloadState = MainFlowState.DOWNLOADING_BOOTLOADER_LOADER;
                    EnterMainFlowState(MainFlowState.OPENING_DEVICE_IN_UPDATE_MODE);

                    driverInstallationPollTimer.Change(1000, Timeout.Infinite);
                    return true;
                }
                if (UsbUtilities.IsUsbDevicePresent(
                        USB_VENDOR_ID,
                        bootloaderLoaderPid))
                {
                    // Device is already in loader mode: skip straight to the bootloader download,
                    // with overallProgress still 0.
                    nextDownloadState = MainFlowState.DOWNLOADING_BOOTLOADER;
                    EnterMainFlowState(MainFlowState.OPENING_DEVICE_IN_BOOTLOADER_LOADER_MODE);

                    driverInstallationPollTimer.Change(1000, Timeout.Infinite);
                    return true;
                }
                else
                {
                    // Neither PID is present on the bus, so there is nothing to update.
                    RaiseProgressChanged(
                        0,
                        FirmwareUpdateProgressStatus.NoCompatibleDeviceFound,
                        true,
                        "No compatible device found");
                    
                    Cleanup();
                    return false;
                }
            }

            // Normal path: send the preparation packet, then the enter-update-mode command. If
            // either send throws, the update stops before the device changes mode.
            try
            {
                byte[] gnpPacket = new byte[] { 0x01, 0x00, 0x00, 0x49, 0x10, 0x03, 0x30, 0x00, 0x00 };
                device.SendGnpReadPacket(gnpPacket);
                Trace.WriteLine("GNP_DECT_TEST_PRODUCTION.GN_TEST_BANDGAP.0.0 command sent to device");
            }
            catch (Exception)
            {
                RaiseProgressChanged(
                    0,
                    FirmwareUpdateProgressStatus.UpdateFailed,
                    true,
                    "Bootloader update preparation command failed");
                
                Cleanup();
                return false;
            }

            try
            {
                device.SendCommand( ENTER_FIRMWARE_UPDATE_MODE_COMMAND);
                Trace.WriteLine("Command ENTER_FIRMWARE_UPDATE_MODE sent to device");
            }
            catch (Exception)
            {
                RaiseProgressChanged(
                    0,
                    FirmwareUpdateProgressStatus.UpdateFailed,
                    true,
                    "Enter firmware update mode command failed");

                Cleanup();
                return false;
            }
            // Not a completion report; the flow now waits for the device to reappear under its
            // update-mode PID.
            RaiseProgressChanged(
                0,
                FirmwareUpdateProgressStatus.Preparing,
                false,
                "Switching device to firmware update mode");

            nextDownloadState = MainFlowState.DOWNLOADING_BOOTLOADER_LOADER;
            // The first poll comes after 5 s here, against 1 s on the recovery path, where the
            // device is already in its target mode.
            driverInstallationPollTimer.Change( 5000, Timeout.Infinite);
            return true;
        }

        /// <summary>
        /// Checks preconditions in a fixed order: build vector file, device PID, known PID, build
        /// vector load, PID supported by the build vector, then the Main image entry. Each failure
        /// sets its own code and calls Cleanup, leaving preconditionStatus not OK.
        /// </summary>
        private void Initialize()
        {
            // Must be set before any EnterStateAsync call, since that method invokes this
            // delegate.
            stateTransitionHandler = EnterState;

            // Setup the state machine and initialize to READY
            EnterMainFlowState(MainFlowState.IDLE);
            currentState = State.READY;
            // With 3 downloads, each stage adds up to 100/3 = 33 percent to the bar.
            totalDownloads = 3;

            // A missing build vector is reported as INCORRECT_FIRMWARE_FILE.
            if (!File.Exists( buildVectorFilename))
            {
                preconditionStatus = PreconditionStatusCode.INCORRECT_FIRMWARE_FILE;
                Cleanup();
                return;
            }

            // Skipped on the recovery path, where the recovery constructor has already set
            // fwUpdateModePid.
            if (device != null)
            {
                // Read device PID here since FIRMWARE_UPDATE_MODE_USB_PRODUCT_ID is different for regular, OTA and CC mode.
                try
                {
                    // FIRMWARE_UPDATE_MODE_USB_PRODUCT_ID gives the update-mode PID that this device will use.
                    fwUpdateModePid = device.GetIntegerParameter(Parameters.FIRMWARE_UPDATE_MODE_USB_PRODUCT_ID);
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.PARAMETER_LIST_ERROR;
                    Cleanup();
                    return;
                }
            }

            // Any PID not in this list is reported as INVALID_HEADSET before the build vector is
            // opened.
            if (fwUpdateModePid != SAO_PAULO_DFU_PID &&   // SaoPaulo
                fwUpdateModePid != SANTOS_DFU_PID &&      // Santos
                fwUpdateModePid != SANTANA_BASIC_DFU_PID &&   // Santana basic
                fwUpdateModePid != SANTANA_ADVANCED_DFU_PID &&  // Santana advanced
                fwUpdateModePid != DUBLIN_BASIC_DFU_PID &&   // Dublin basic
                fwUpdateModePid != DUBLIN_ADVANCED_DFU_PID &&  // Dublin advanced
                fwUpdateModePid != MUNICH_CC_DFU_PID)     // Munich CC
            {
                preconditionStatus = PreconditionStatusCode.INVALID_HEADSET;
                Cleanup();
                return;
            }

            // Version check
            buildVector = new BuildVectorInfo();

            // Every instance uses this same path, and Cleanup deletes it.
            unzipTempFolder = Path.Combine(
                Path.GetTempPath(),
                "FenlarioTempFiles");

            try
            {
                buildVector.Load( buildVectorFilename, unzipTempFolder);
            }
            catch (Exception x)
            {
                Trace.WriteLine("BuildVector.Load exception: " + x.Message);
                preconditionStatus = PreconditionStatusCode.BUILDVECTOR_INVALID;
                Cleanup();
                return;
            }

            // The build vector must also list the update-mode PID, or the headset counts as
            // invalid.
            if (!buildVector.IsUsbPidSupported( fwUpdateModePid))
            {
                preconditionStatus = PreconditionStatusCode.INVALID_HEADSET;
                Cleanup();
                return;
            }

            // DeviceFirmwareVersion stays null on the recovery path.
            FirmwareFileVersion = buildVector.MainVersion;
            if (device != null)
            {
                DeviceFirmwareVersion = device.FirmwareVersion;
            }

            try
            {
                // A missing Main entry surfaces as KeyNotFoundException and maps to
                // BUILDVECTOR_INVALID. Any other exception maps to FAILED_READING_FIRMWARE_IMAGE.
                BuildVectorInfo.FirmwareInfo fwInfo =
                    buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Main];

                firmwareFilename = fwInfo.Filename;
            }
            catch (KeyNotFoundException)
            {
                preconditionStatus = PreconditionStatusCode.BUILDVECTOR_INVALID;
                Cleanup();
                return;
            }
            catch (Exception)
            {
                preconditionStatus = PreconditionStatusCode.FAILED_READING_FIRMWARE_IMAGE;
                Cleanup();
                return;
            }

            // Reached only after every check above has passed.
            preconditionStatus = PreconditionStatusCode.OK;
        }

        /// <summary>
        /// Closes and cleans up any existing library instance, then creates a fresh one. Only the
        /// progress handler is attached here; OpenDeviceRetryTimerTick attaches the present and
        /// absent handlers.
        /// </summary>
        private void InitializeSitelFwuLibrary()
        {
            if (sitelFwuApi != null)
            {
                sitelFwuApi.CloseDevice();
                sitelFwuApi.Cleanup();
                sitelFwuApi = null;
            }
            sitelFwuApi = new SitelHidFwUpdateApi();
            sitelFwuApi.Init(sitelLogFilename);
            sitelFwuApi.SetProgressHandler( OnProgress);
        }

        /// <summary>
        /// Copies the event to a local first, so an unsubscribe between the null check and the call
        /// cannot leave a null handler. completed = true marks a final report.
        /// </summary>
        private void RaiseProgressChanged( int percent, FirmwareUpdateProgressStatus status, bool completed, string message)
        {
            FirmwareUpdateProgressHandler handler = ProgressChanged;
            if (handler != null)
            {
                handler(percent, status, completed, message);
            }
        }

        /// <summary>
        /// Runs after a successful OpenDevice. It cancels the 120 s presence timeout and detaches
        /// itself, so a repeated present notification cannot start a second download. It then
        /// enters nextDownloadState, which StartFirmwareUpdateTimerTick reads 1 s later.
        /// </summary>
        private void OnDevicePresent( bool headsetPresent)
        {
            timerDevicePresentTimeout.Change(Timeout.Infinite, Timeout.Infinite);

            sitelFwuApi.SetDevicePresentHandler(null);

            Trace.WriteLine("OnDevicePresent, headsetPresent = " + headsetPresent);

            RaiseProgressChanged(
                overallProgress,
                FirmwareUpdateProgressStatus.DeviceDetected,
                false,
                "Device detected in firmware update mode");

            EnterMainFlowState(nextDownloadState);

            startFirmwareUpdateTimer.Change(1000, Timeout.Infinite);
        }

        /// <summary>
        /// Acts only while a download is active. In READY, COMPLETED, REBOOTED and DONE the
        /// disappearance expected during a reboot between stages is ignored.
        /// </summary>
        private void OnDeviceAbsent()
        {
            Trace.WriteLine(string.Format(
                "OnDeviceAbsent callback from SitelHidFwu DLL. currentState: {0}",
                currentState));

            if ((currentState == State.STARTED) ||
                (currentState == State.CHECKING) ||
                (currentState == State.ERASING) ||
                (currentState == State.WRITING) ||
                (currentState == State.VERIFYING))
            {
                device = null;
                // Stops a pending download start, so no image is sent to a device that has gone.
                startFirmwareUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);

                RaiseProgressChanged(
                    0,
                    FirmwareUpdateProgressStatus.DeviceRemoved,
                    true,
                    "Device removed");

                EnterStateAsync(State.FAILED);
            }
        }

        /// <summary>
        /// Only records and traces the new stage; no transition is checked here.
        /// </summary>
        private void EnterMainFlowState(MainFlowState newState)
        {
            Trace.WriteLine("Entering main flow state: " + newState);

            currentMainFlowState = newState;
        }

        //These "EnterState"... methods break the state machine logic.
        //Wrap in dispatched async methods to have a single asynchronous state machine
        private delegate void StateTransitionDelegate( State newState);
        private StateTransitionDelegate stateTransitionHandler;

        /// <summary>
        /// BeginInvoke queues EnterState on the thread pool and returns at once. Library callbacks
        /// therefore return before the 1 s sleep, BootNormal or Cleanup that a transition may run.
        /// </summary>
        private void EnterStateAsync(State newState) {
            stateTransitionHandler.BeginInvoke( newState, null, null);
        }

        /// <summary>
        /// Runs on a thread-pool thread through EnterStateAsync. The FAILED guard also stops a
        /// second FAILED from running Cleanup again through this path.
        /// </summary>
        private void EnterState( State newState)
        {
            Trace.WriteLine("Entering state: " + newState);

            if (currentState == State.FAILED)
            {
                // Do not process callbacks from SITEL DLL after failure/abort
                return;
            }

            currentState = newState;

            switch (newState)
            {
                case State.COMPLETED:
                    // To avoid small progress interval for each target, use the last known progress percent
                    // (which is determined by how many targets are to be updated).
                    // This way, the progress bar will continue smoothly after an image has been
                    // completed, even though the progress value is lower.
                    
                    // Return device to normal application mode.
                    Trace.WriteLine("Calling BootNormal");
                    RaiseProgressChanged(
                        lastProgressPercent,
                        FirmwareUpdateProgressStatus.Returning,
                        false,
                        "Returning device to normal mode");

                    // The absent handler is removed before BootNormal, so the device dropping off
                    // the bus to reboot is not reported as removal.
                    sitelFwuApi.SetDeviceAbsentHandler(null);

                    System.Threading.Thread.Sleep(1000);

                    sitelFwuApi.BootNormal();

                    Trace.WriteLine(
                        "Starting timerReturnToNormalModeTimeout - will fire after 20 "+
                        "seconds if device has not returned to normal mode");

                    // The timeout is cancelled when OnProgress receives DI_RESCMD_BOOT. If the
                    // status never arrives, TimerReturnToNormalModeTimeoutTick ends the update.
                    timerReturnToNormalModeTimeout.Change(20000, Timeout.Infinite);

                    break;

                case State.REBOOTED:
                {
                    // DONE sits outside OnDeviceAbsent's active states, so the device vanishing
                    // while it changes mode is not treated as removal.
                    currentState = State.DONE;

                    switch (currentMainFlowState) {
                    // Loader finished: the device should reappear under bootloaderLoaderPid.
                    // Detection starts in 3 s, with a 120 s limit and a progress base of 33.
                    case MainFlowState.DOWNLOADING_BOOTLOADER_LOADER:
                        nextDownloadState = MainFlowState.DOWNLOADING_BOOTLOADER;

                        InitializeSitelFwuLibrary();

                        EnterMainFlowState(MainFlowState.DETECTING_DEVICE_IN_BOOTLOADER_LOADER_MODE);
                        timerDetectDevice.Change(3000, Timeout.Infinite);

                        timerDevicePresentTimeout.Change(120000, Timeout.Infinite);
                        
                        overallProgress = 33;
                        lastProgressPercent = 33;
                        break;

                    // A reboot report in these stages starts nothing new.
                    case MainFlowState.DETECTING_DEVICE_IN_BOOTLOADER_LOADER_MODE:
                    case MainFlowState.OPENING_DEVICE_IN_BOOTLOADER_LOADER_MODE:
                        break;
                    
                    // Bootloader finished: the device returns under fwUpdateModePid for the
                    // firmware download, with a progress base of 66.
                    case MainFlowState.DOWNLOADING_BOOTLOADER:
                        nextDownloadState = MainFlowState.DOWNLOADING_FIRMWARE;

                        InitializeSitelFwuLibrary();

                        EnterMainFlowState(MainFlowState.DETECTING_DEVICE_IN_UPDATE_MODE);
                        timerDetectDevice.Change(3000, Timeout.Infinite);
                        
                        timerDevicePresentTimeout.Change(120000, Timeout.Infinite);

                        overallProgress = 66;
                        lastProgressPercent = 66;
                        break;

                    // Firmware finished: all handlers are detached and the library is released
                    // before Done is reported at 100 percent.
                    case MainFlowState.DOWNLOADING_FIRMWARE:
                        sitelFwuApi.SetDevicePresentHandler(null);
                        sitelFwuApi.SetDeviceAbsentHandler(null);
                        sitelFwuApi.SetProgressHandler(null);

                        sitelFwuApi.CloseDevice();
                        sitelFwuApi.Cleanup();
                        sitelFwuApi = null;

                        RaiseProgressChanged(
                            100,
                            FirmwareUpdateProgressStatus.Done,
                            true,
                            "Update completed");

                        break;
                    }
                }
                break;

                case State.FAILED:
                    Cleanup();
                    break;
            }
        }

        /// <summary>
        /// Maps library statuses to progress reports and state changes. Only the listed statuses
        /// are expected; any other status ends the update.
        /// </summary>
        private void OnProgress( Status status, int percent)
        {
            Trace.WriteLine(string.Format(
                "OnProgress: status: {0}, percent: {1}",
                status,
                percent));

            switch(status)
            {
                // CHECKING is reported once per download. Reaching 100 percent in this phase is
                // also treated as completion.
                case Status.PM_S0_INIT:
                    if (currentState != State.CHECKING)
                    {
                        currentState = State.CHECKING;
                        RaiseProgressChanged(
                            lastProgressPercent,
                            FirmwareUpdateProgressStatus.Downloading,
                            false,
                            "Checking existing firmware");
                    }

                    if (percent == 100)
                    {
                        // SITEL is not informing about process completion. Assume completion when 100 percent is reached.
                        EnterStateAsync(State.COMPLETED);
                    }
                    break;

                case Status.PM_S3_ERASING:
                    if (currentState != State.ERASING)
                    {
                        currentState = State.ERASING;

                        RaiseProgressChanged(
                            lastProgressPercent,
                            FirmwareUpdateProgressStatus.Erasing,
                            false,
                            "Erasing existing firmware");
                    }
                    break;

                // For example, in stage two with a base of 33 and percent 45, 33 + 45/3 = 48.
                // Math.Max keeps the bar from dropping when percent starts again at 0. At the end
                // of stage three 66 + 33 = 99, and the final Done report supplies 100.
                case Status.PM_S4_PROG:
                    {
                        currentState = State.WRITING;
                        int progressPercent = Math.Max(lastProgressPercent, overallProgress + (percent / totalDownloads));
                        lastProgressPercent = progressPercent;
                        RaiseProgressChanged(
                            progressPercent,
                            FirmwareUpdateProgressStatus.Downloading,
                            false,
                            "Writing " + currentTargetName);
                    }
                    break;

                // Reaching 100 percent of the checksum verification counts as the end of this
                // image.
                case Status.PM_S5_VERIFY_DEVCHKSUM:
                    if (currentState != State.VERIFYING)
                    {
                        currentState = State.VERIFYING;

                        RaiseProgressChanged(
                            lastProgressPercent,
                            FirmwareUpdateProgressStatus.Downloading,
                            false,
                            "Verifying " + currentTargetName);
                    }

                    if (percent == 100)
                    {
                        // SITEL is not informing about process completion. Assume completion when 100 percent is reached.
                        EnterStateAsync(State.COMPLETED);
                    }
                    break;

                // Confirms the device is rebooting, so the 20 s return-to-normal timeout is
                // cancelled before the stage transition.
                case Status.DI_RESCMD_BOOT:
                    timerReturnToNormalModeTimeout.Change(Timeout.Infinite, Timeout.Infinite);
                    EnterStateAsync(State.REBOOTED);
                    break;

                // These statuses carry no progress or phase change and are ignored.
                case Status.SUCCESS:
                case Status.PM_S6_VERIFY_IMAGECHKSUM:
                case Status.DI_RESCMD_PRESENT:
                case Status.DI_RESCMD_ABSENT:
                case Status.DI_RESCMD_VERSION:
                    break;

                // The status is kept in lastSitelErrorCode, where LibraryErrorCode exposes it.
                default:
                    lastSitelErrorCode = (int)status;

                    RaiseProgressChanged(
                        0,
                        FirmwareUpdateProgressStatus.LibraryError,
                        true,
                        status.ToString());
                    
                    EnterStateAsync(State.FAILED);
                    break;
            }
        }

        /// <summary>
        /// While the operating system is still installing a driver, polls again every 5 s.
        /// Otherwise it resets the attempt counter and tries to open the device after 1 s.
        /// </summary>
        private void DriverInstallationPollTimerTick(object state)
        {
            Trace.WriteLine("DriverInstallationPollTimerTick called");

            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                //Display driver installation message...
                RaiseProgressChanged(
                    overallProgress,
                    FirmwareUpdateProgressStatus.LoadingDriver,
                    false,
                    "Loading firmware update driver");

                driverInstallationPollTimer.Change(5000, Timeout.Infinite);
            }
            else
            {
                RaiseProgressChanged(
                    overallProgress,
                    FirmwareUpdateProgressStatus.Detecting,
                    false,
                    "Detecting device in firmware update mode");
                failedOpenDeviceAttempts = 0;
                openDeviceRetryTimer.Change(1000, Timeout.Infinite);
            }
        }

        private void OpenDeviceRetryTimerTick( object state)
        {
            Trace.WriteLine("OpenDeviceRetryTimerTick called");

            // Handlers are attached on the first attempt of each open sequence. Because the
            // counter is reset before every sequence, each new library instance gets them too.
            if (failedOpenDeviceAttempts == 0)
            {
                sitelFwuApi.SetDevicePresentHandler(OnDevicePresent);
                sitelFwuApi.SetDeviceAbsentHandler(OnDeviceAbsent);
            }
            
            // Only the loader-mode opening stage uses bootloaderLoaderPid; every other stage opens
            // the update-mode PID.
            int usbPid =
                (currentMainFlowState == MainFlowState.OPENING_DEVICE_IN_BOOTLOADER_LOADER_MODE) ?
                bootloaderLoaderPid :
                fwUpdateModePid;
            
            if (!UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, usbPid))
            {
                // The counter increments before the comparison, so attempts 1 to 29 retry every 3
                // s and the 30th failure gives up, about 87 s after the first try.
                if (++failedOpenDeviceAttempts < 30)
                {
                    Trace.WriteLine(string.Format(
                        "Detecting device in update mode (iteration {0} of {1})",
                        failedOpenDeviceAttempts,
                        30));

                    RaiseProgressChanged(
                        0,
                        FirmwareUpdateProgressStatus.Detecting,
                        false,
                        "Opening device in firmware update mode");
                    
                    openDeviceRetryTimer.Change(3000, Timeout.Infinite);

                    return;
                }
                else
                {
                    RaiseProgressChanged(
                        0,
                        FirmwareUpdateProgressStatus.NoCompatibleDeviceFound,
                        true,
                        "Max. device open retries reached");

                    Cleanup();
                    return;
                }
            }

            // When the open fails, a second presence check tells an unplugged device apart from
            // one that is present but cannot be opened yet.
            if (!sitelFwuApi.OpenDevice(
                    USB_VENDOR_ID, 
                    usbPid))
            {
                if (!UsbUtilities.IsUsbDevicePresent( USB_VENDOR_ID, usbPid))
                {
                    RaiseProgressChanged(
                        0,
                        FirmwareUpdateProgressStatus.DeviceRemoved,
                        true,
                        "Device removed");

                    Cleanup();
                    return;
                }
                else
                {
                    // This shares the counter with the not-present branch above, so mixed failures
                    // also stop at 30.
                    if (++failedOpenDeviceAttempts < 30)
                    {
                        Trace.WriteLine(string.Format(
                            "OpenDevice failed in attempt {0} of {1}",
                            failedOpenDeviceAttempts,
                            30));

                        RaiseProgressChanged(
                            overallProgress,
                            FirmwareUpdateProgressStatus.Detecting,
                            false,
                            "Opening device in firmware update mode");

                        openDeviceRetryTimer.Change(3000, Timeout.Infinite);

                        return;
                    }
                    else
                    {
                        RaiseProgressChanged(
                            0,
                            FirmwareUpdateProgressStatus.NoCompatibleDeviceFound,
                            true,
                            "Max. device open retries reached");

                        Cleanup();
                        return;
                    }
                }
            }

            Trace.WriteLine(
                "OpenDevice() succeeded - now waiting for DevicePresent callback, "+
                "timerDevicePresentTimeout is started.");

            // OnDevicePresent cancels this timeout; if it fires first, the device was opened but
            // never reported presence.
            timerDevicePresentTimeout.Change(120000, Timeout.Infinite);
        }

        /// <summary>
        /// Runs 1 s after OnDevicePresent and picks the image for the current download stage. The
        /// null check covers a library that has already been torn down by Cleanup or after the
        /// final stage.
        /// </summary>
        private void StartFirmwareUpdateTimerTick( object state)
        {
            Trace.WriteLine("StartFirmwareUpdateTimerTick called");

            string filename = string.Empty;
            if (sitelFwuApi == null) {
                return;
            }

            switch (currentMainFlowState)
            {
                case MainFlowState.DOWNLOADING_BOOTLOADER_LOADER:
                    currentTargetName = "bootloader loader";
                    filename = bootloaderLoaderHexFilename;
                    break;

                case MainFlowState.DOWNLOADING_BOOTLOADER:
                    currentTargetName = "bootloader";
                    filename = bootloaderHexFilename;
                    break;

                case MainFlowState.DOWNLOADING_FIRMWARE:
                    currentTargetName = "firmware";
                    filename = firmwareFilename;
                    break;
            }

            if (sitelFwuApi == null) {
                return;
            }
            // All three images are sent with Target.SW; only the file differs. A false return ends
            // the update before any progress arrives.
            if (!sitelFwuApi.FirmwareUpdate(Target.SW, filename))
            {
                RaiseProgressChanged(
                    0,
                    FirmwareUpdateProgressStatus.StartUpdateFailed,
                    true,
                    "Start firmware update failed");
                
                EnterStateAsync(State.FAILED);
                return;
            }

            // This report happens only when FirmwareUpdate returns true.
            RaiseProgressChanged(
                overallProgress,
                FirmwareUpdateProgressStatus.Downloading,
                false,
                "Downloading " + currentTargetName);
        }

        /// <summary>
        /// Fires 120 s after a detection or open step with no presence report, and ends the update.
        /// </summary>
        private void TimerDevicePresentTimeoutTick( object state)
        {
            Trace.WriteLine("TimerDevicePresentTimeoutTick called");

            RaiseProgressChanged(
                0,
                FirmwareUpdateProgressStatus.NoCompatibleDeviceFound,
                true,
                "Unable to detect device in firmware update mode");

            Cleanup();
        }

        /// <summary>
        /// Keeps waiting in 5 s steps while a driver is still being installed. Otherwise it reports
        /// that the device never returned to normal mode.
        /// </summary>
        private void TimerReturnToNormalModeTimeoutTick( object state)
        {
            Trace.WriteLine("TimerReturnToNormalModeTimeoutTick called");

            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                // Poll again after quick timeout.
                // OnDeviceAbsent() callback must be ignored by this class while driver installation is in progress

                timerReturnToNormalModeTimeout.Change(5000, Timeout.Infinite);
            }
            else 
            {
                RaiseProgressChanged(
                    0,
                    FirmwareUpdateProgressStatus.DeviceReturnToNormalModeFailed,
                    true,
                    "Device did not return to normal mode");

                Cleanup();
            }
        }

        /// <summary>
        /// Polls every 3 s for the PID of the current detecting stage. When found, it moves to the
        /// matching opening stage and hands over to the driver poll 500 ms later. In any other
        /// stage it does nothing and does not reschedule.
        /// </summary>
        private void DetectDeviceTimerTick( object state)
        {
            Trace.WriteLine("DetectDeviceTimerTick called");

            int detectPid = 0;
            MainFlowState nextMainFlowState = MainFlowState.IDLE;

            switch (currentMainFlowState)
            {
                case MainFlowState.DETECTING_DEVICE_IN_UPDATE_MODE:
                    detectPid = fwUpdateModePid;
                    nextMainFlowState = MainFlowState.OPENING_DEVICE_IN_UPDATE_MODE;
                    break;

                case MainFlowState.DETECTING_DEVICE_IN_BOOTLOADER_LOADER_MODE:
                    detectPid = bootloaderLoaderPid;
                    nextMainFlowState = MainFlowState.OPENING_DEVICE_IN_BOOTLOADER_LOADER_MODE;
                    break;
            }

            if (detectPid != 0)
            {
                if (UsbUtilities.IsUsbDevicePresent( USB_VENDOR_ID, detectPid))
                {
                    // The device was seen on the bus, so the 120 s limit set when the stage ended
                    // is cancelled; OpenDeviceRetryTimerTick starts a new one after opening.
                    timerDevicePresentTimeout.Change(Timeout.Infinite, Timeout.Infinite);

                    Trace.WriteLine(string.Format(
                        "Device detected with PID 0x{0:X04}, next state: {1}",
                        detectPid,
                        nextMainFlowState));

                    EnterMainFlowState( nextMainFlowState);
                    driverInstallationPollTimer.Change(500, Timeout.Infinite);
                }
                else
                {
                    timerDetectDevice.Change(3000, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Ignores the device it is given and returns true.
        /// </summary>
        public bool OnDeviceAttachedAfterUpdate(IJabraHidDevice device)
        {
            return true;
        }

        /// <summary>
        /// Safe to call more than once: each resource is released only while its field is non-null,
        /// and the lock keeps concurrent callers from releasing the same one twice.
        /// </summary>
        private void Cleanup()
        {
            lock (cleanupLock)
            {
                if (driverInstallationPollTimer != null)
                {
                    driverInstallationPollTimer.Dispose();
                    driverInstallationPollTimer = null;
                }

                if (openDeviceRetryTimer != null)
                {
                    openDeviceRetryTimer.Dispose();
                    openDeviceRetryTimer = null;
                }

                if (startFirmwareUpdateTimer != null)
                {
                    startFirmwareUpdateTimer.Dispose();
                    startFirmwareUpdateTimer = null;
                }

                if (timerDevicePresentTimeout != null)
                {
                    timerDevicePresentTimeout.Dispose();
                    timerDevicePresentTimeout = null;
                }

                if (timerReturnToNormalModeTimeout != null)
                {
                    timerReturnToNormalModeTimeout.Dispose();
                    timerReturnToNormalModeTimeout = null;
                }

                if (timerDetectDevice != null)
                {
                    timerDetectDevice.Dispose();
                    timerDetectDevice = null;
                }

                // Clearing buildVectorFilename makes any later StartUpdate fail.
                device = null;

                buildVectorFilename = null;
                firmwareFilename = null;

                // Handlers are detached before CloseDevice and Cleanup on the library, and the
                // field is then set to null so no tick uses the released instance.
                if (sitelFwuApi != null)
                {
                    sitelFwuApi.SetDevicePresentHandler(null);
                    sitelFwuApi.SetDeviceAbsentHandler(null);
                    sitelFwuApi.SetProgressHandler(null);
                    sitelFwuApi.CloseDevice();
                    sitelFwuApi.Cleanup();
                    sitelFwuApi = null;
                }

                if (unzipTempFolder != null)
                {
                    // Deletion errors are swallowed, so Cleanup completes even when the folder
                    // cannot be removed.
                    if (System.IO.Directory.Exists(unzipTempFolder))
                    {
                        try
                        {
                            FileUtilities.DeleteFolder(unzipTempFolder);
                        }
                        catch
                        {                            
                            //There is nothing to do so we just proceed 
                            //as if nothing happened
                        }
                    }
                    unzipTempFolder = null;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Runs the same Cleanup as the failure paths, so disposing during an update stops it.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
        }

        #endregion
    }
}
