/*
 * Runs a multi-step USB firmware update through the sitelFwuApi library. The firmware package's
 * build vector is turned into a stack of update targets, and the targets are flashed one at a
 * time. Initialize runs from the constructor, loads the package and, when a normal-mode device is
 * given, queues only targets whose versions differ. StartUpdate finalises the stack, switches the
 * device into update mode and starts a chain of one-shot timers. Library callbacks then drive a
 * State machine through EnterState until the device reboots or Cleanup tears everything down.
 * Progress and every outcome reach callers only through ProgressChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using JabraUsbApi;
using SitelHidFwuWrapper;

namespace FwuInterface
{
    /// <summary>
    /// An instance is single-use. StartUpdate only proceeds from State.READY, and Cleanup, reached
    /// on every failure path, nulls firmwareFile, so any later StartUpdate reports Busy. Timer
    /// ticks, library callbacks and EnterStateAsync run on pool threads, so the fields below are
    /// read and written from several threads during a run.
    /// </summary>
    public class SitelFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        // Constants
        private const int DOLPHIN_BASIC_DFU_PID = 0x1020;
        private const int DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID = 0x1040;
        private const int SCORPIO_DFU_PID = 0x1015;
        private const int MARVIN_GARDENS_DFU_PID = 0x101A;
        private const int CHIBA_DFU_PID = 0x1050;
        private const int MANILA_DFU_PID = 0x1036;
        /// <summary>
        /// Upper bound for retryCount. A flash error in OnProgress and a device-absent event in
        /// OnDeviceAbsent both increment retryCount before comparing it with this. Only a count
        /// that stays at or below it schedules updateRetryTimer; otherwise the run fails.
        /// </summary>
        private const int MAX_RETRIES = 0;
        /// <summary>
        /// Vendor ID paired with fwUpdateModePid for every USB presence check and for the library's
        /// OpenDevice call.
        /// </summary>
        private const int JABRA_VENDOR_ID = 0x0B0E;
        /// <summary>
        /// Failed polls allowed in OpenDeviceRetryTimerTick. Attempts 1 to 29 reschedule after 3
        /// seconds, and the 30th reports DeviceNotDetected, so the wait is about 90 seconds.
        /// </summary>
        private const int maxOpenDeviceRetryCount = 30;
        /// <summary>
        /// Allowed gap between a successful OpenDevice and the OnDevicePresent callback: 120000 ms
        /// is two minutes before TimerDevicePresentTimeoutTick ends the run.
        /// </summary>
        private const int maxTimeDevicePresentMsec = 120000;

        // Private member variables
        private JabraUsbApi.IJabraHidDevice device;
        private string firmwareFile;
        /// <summary>
        /// Folder that BuildVectorInfo.Load unpacks into. The Filename values in queued targets
        /// point there, so they only stay usable until Cleanup deletes the folder.
        /// </summary>
        private string unzipTempFolder;
        private string currentTargetName;
        /// <summary>
        /// Cached result of the precondition checks. Initialize, StartUpdate and even the
        /// PreconditionStatus getter overwrite it.
        /// </summary>
        private PreconditionStatusCode preconditionStatus;
        private BuildVectorInfo buildVector;
        private bool isFirmwareUpToDate;
        /// <summary>
        /// Set just before each FirmwareUpdate call and cleared once a retry is scheduled or
        /// BootNormal is sent. At most one device-absent event per write can therefore schedule a
        /// retry.
        /// </summary>
        private bool retryOnDeviceAbsent;
        /// <summary>
        /// True from arming updateRetryTimer until its tick runs. OnDeviceAbsent ignores
        /// device-absent events while it is set.
        /// </summary>
        private bool updateRetryTimerRunning;
        /// <summary>
        /// True when the device exposes CRADLE_FW_VERSION, or as reported by a RecoverableDevice.
        /// It gates the cradle version check in Initialize and makes OnDevicePresent fail without a
        /// docked headset unless AllowNoDockedHeadset is set.
        /// </summary>
        private bool hasDockableHeadset;
        /// <summary>
        /// Records that a language pack target is already queued, so StartUpdate does not push a
        /// second one when the region differs.
        /// </summary>
        private bool languagePackTargetAdded;
        /// <summary>
        /// Product ID of the device in update mode. It selects the target layout in Initialize and
        /// StartUpdate, and it is the PID polled on USB and opened through the library.
        /// </summary>
        private int fwUpdateModePid;
        private int lastSitelErrorCode;
        /// <summary>
        /// Number of targets in this run, fixed when the first target is popped. It is the divisor
        /// for all progress arithmetic.
        /// </summary>
        private int totalDownloads;
        /// <summary>
        /// Percent reached before the current target began, from the number of targets already
        /// finished.
        /// </summary>
        private int overallProgress;
        /// <summary>
        /// Highest percent reported so far. Phase events use Math.Max with it so the bar does not
        /// move backwards. The RETRY state resets it to overallProgress.
        /// </summary>
        private int lastProgressPercent;
        private int failedOpenDeviceAttempts;
        /// <summary>
        /// Shared by flash errors and device-absent events, and not reset between targets. Retries
        /// therefore count over the whole run.
        /// </summary>
        private int retryCount;
        /// <summary>
        /// Language region read from the device in Initialize. It is compared with
        /// LanguagePackRegion to detect a region change that forces a language pack write.
        /// </summary>
        private int currentRegionCode;
        /// <summary>
        /// Written by EnterState, and also directly by OnProgress for the CHECKING to VERIFYING
        /// phases. OnDeviceAbsent reads it to decide whether a disappearance is a failure.
        /// </summary>
        private State currentState;
        private UpdateTarget currentUpdateTarget;
        /// <summary>
        /// Targets still to flash. As a stack, the last pushed is written first; for
        /// DOLPHIN_BASIC_DFU_PID the DSP target is pushed before the cradle, so the cradle is
        /// flashed first. Popping an empty stack throws, so StartUpdate refuses to start with
        /// nothing queued.
        /// </summary>
        private Stack<UpdateTarget> updateTargetStack;
        private SitelHidFwUpdateApi sitelFwuApi;
        /// <summary>
        /// System.Threading.Timer instances armed one-shot with Change(due, Timeout.Infinite).
        /// Their callbacks run on pool threads, and Cleanup disposes and nulls each of them.
        /// </summary>
        private Timer driverInstallationPollTimer;
        private Timer openDeviceRetryTimer;
        private Timer updateRetryTimer;
        private Timer startFirmwareUpdateTimer;
        private Timer timerDevicePresentTimeout;
        private Timer timerReturnToNormalModeTimeout;
        /// <summary>
        /// Bound to EnterState so that EnterStateAsync can run a transition asynchronously.
        /// </summary>
        private StateTransitionDelegate stateTransitionHandler;
        /// <summary>
        /// Serialises Cleanup, which the caller, timer ticks, library callbacks and EnterState can
        /// all reach.
        /// </summary>
        private object cleanupLock;

        #region Public methods

        /// <summary>
        /// Single channel for progress and outcome. The arguments are a percent, a status code, a
        /// flag, and a message. The flag is true with final results (completion, failures,
        /// refusals) and false with intermediate steps.
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Constructor for a device running normally: Initialize reads the update-mode PID and the
        /// component versions from it. Null arguments throw, but a missing or unreadable file only
        /// sets preconditionStatus.
        /// </summary>
        internal SitelFirmwareUpdater(JabraUsbApi.IJabraHidDevice device, string firmwareFile)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }

            this.device = device;
            this.firmwareFile = firmwareFile;

            Initialize();
        }

        /// <summary>
        /// Constructor for a device already in update mode. device stays null, so Initialize skips
        /// every version comparison and StartUpdate later queues all targets for the PID.
        /// fwUpdateModePid and hasDockableHeadset come from the recoverable device instead of
        /// device parameters.
        /// </summary>
        internal SitelFirmwareUpdater(RecoverableDevice device, string firmwareFile)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }

            this.firmwareFile = firmwareFile;
            this.fwUpdateModePid = device.FirmwareUpdateModeUsbProductId;
            this.hasDockableHeadset = device.HasDockableHeadset;

            Initialize();
        }        

        /// <summary>
        /// Re-evaluated on every read, and the result is written back into preconditionStatus, so
        /// merely reading it changes what StartUpdate later sees. It drops FirmwareIsUpToDate when
        /// SkipSubtargetUpdateIfUpToDate is off. It probes docking by reading the cradle version.
        /// It drops FirmwareIsUpToDate again when LanguagePackRegion differs from the device's
        /// region.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                // If firmware update has been started by a different Jabra product than the one that initially found it up-to-date
                if ((preconditionStatus == PreconditionStatusCode.FirmwareIsUpToDate) && !SkipSubtargetUpdateIfUpToDate)
                {
                    // Reset
                    preconditionStatus = PreconditionStatusCode.Ok;
                }

                if (device != null)
                {
                    
                    // Check if docked on supported headset if a language-pack or cradle firmware is likely to require update
                    if ((preconditionStatus == PreconditionStatusCode.Ok) || (preconditionStatus == PreconditionStatusCode.HeadsetNotDocked))
                    {
                        // Only devices exposing the cradle version are probed; for others the
                        // docking state never changes here.
                        if (device.IsParameterSupported(Parameters.CRADLE_FW_VERSION))
                        {
                            try
                            {
                                // Only whether the read succeeds matters: the value is discarded,
                                // and a thrown exception is taken as "no headset docked".
                                device.GetStringParameter(Parameters.CRADLE_FW_VERSION);

                                if (preconditionStatus == PreconditionStatusCode.HeadsetNotDocked)
                                {
                                    // Headset is docked.  Reset.
                                    preconditionStatus = PreconditionStatusCode.Ok;
                                }                        
                            }
                            catch (Exception)
                            {
                                preconditionStatus = PreconditionStatusCode.HeadsetNotDocked;

                                // The device may be a dockable headset.
                                try
                                {
                                    // A dockable headset that answers
                                    // HEADSET_SUPPORTS_UPDATE_CRADLE_WHILE_DOCKED with true is let
                                    // through as Ok. A failure while asking leaves
                                    // HeadsetNotDocked.
                                    if (device.IsParameterSupported(Parameters.HEADSET_SUPPORTS_UPDATE_CRADLE_WHILE_DOCKED) && device.GetBooleanParameter(Parameters.HEADSET_SUPPORTS_UPDATE_CRADLE_WHILE_DOCKED) && (preconditionStatus == PreconditionStatusCode.HeadsetNotDocked))
                                    {
                                        // The device is a dockable headset and it indicates that the cradle *can* be updated while not attached.  Reset.
                                        preconditionStatus = PreconditionStatusCode.Ok;
                                    }
                                }
                                catch (Exception)
                                {
                                    ;
                                }
                            }
                        }
                    }

                    // Check for different LanguagePackRegion in cases where cradle, headset FW and headset language pack are up-to-date
                    if ((preconditionStatus == PreconditionStatusCode.FirmwareIsUpToDate) && device.IsParameterSupported(Parameters.LANGUAGE_REGION))
                    {
                        // Example: Initialize read region 1 from the device and the caller then
                        // set LanguagePackRegion to 2. The mismatch turns FirmwareIsUpToDate into
                        // Ok, so StartUpdate can queue the language pack.
                        if (currentRegionCode != LanguagePackRegion)
                        {
                            preconditionStatus = PreconditionStatusCode.Ok;
                        }
                    }
                }

                return preconditionStatus;
            }
        }

        /// <summary>
        /// Set from buildVector.MainVersion once the package loads. It stays null when the file is
        /// missing or fails to load.
        /// </summary>
        public Version FirmwareFileVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Null whenever there is no normal-mode device, including after Cleanup or after
        /// OnDeviceAbsent gives up.
        /// </summary>
        public Version DeviceFirmwareVersion
        {
            get
            {
                if (device != null)
                {
                    return device.FirmwareVersion;
                }
                else
                {
                    return null;
                }
            }
        }

        public int LanguageCode
        {
            get;
            set;
        }

        /// <summary>
        /// Key into buildVector.LanguagePacks. Initialize sets it to 1 before its own comparisons,
        /// so a value set later only affects StartUpdate and the PreconditionStatus getter.
        /// </summary>
        public int LanguagePackRegion
        {
            get;
            set;
        }

        public BuildVectorInfo BuildVectorInfo
        {
            get
            {
                return buildVector;
            }
        }

        /// <summary>
        /// True once Initialize or StartUpdate finds nothing to push onto updateTargetStack.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get
            {
                return isFirmwareUpToDate;
            }
        }

        /// <summary>
        /// With a device present and this set, StartUpdate keeps the out-of-date stack that
        /// Initialize built. When it is false, that stack is discarded and every target for the PID
        /// is queued.
        /// </summary>
        public bool SkipSubtargetUpdateIfUpToDate
        {
            get;
            set;
        }

        public bool CreateLogFile
        {
            get;
            set;
        }

        public bool IsCustomDriverRequired
        {
            get { return false; }
        }

        public bool IsAdminRightsRequiredForDriverInstallation
        {
            get { return false; }
        }

        /// <summary>
        /// Lets StartUpdate continue with HeadsetNotDocked, and keeps OnDevicePresent from failing
        /// when the headset is not present.
        /// </summary>
        public bool AllowNoDockedHeadset
        {
            get;
            set;
        }

        public bool HeadsetMustBeUndockedBeforeRecovery
        {
            get { return false; }
        }

        /// <summary>
        /// Returns 0 when there is no device, the parameter is unsupported or the read throws; an
        /// exception is only traced.
        /// </summary>
        public int FirmwareUpdateDurationInSeconds
        {
            get
            {
                if (device != null && device.IsParameterSupported(Parameters.FIRMWARE_UPDATE_DURATION_SECS))
                {
                    try
                    {
                        return device.GetIntegerParameter(Parameters.FIRMWARE_UPDATE_DURATION_SECS);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("Get FIRMWARE_UPDATE_DURATION_SECS exception: " + e.Message);
                    }
                }

                return 0;
            }
        }

        // Expose lastSitelErrorCode to be able to guess what caused a failed update.
        // The lastSitelErrorCode variable stores the last error status reported in OnProgress().
        public int LibraryErrorCode
        {
            get
            {
                return lastSitelErrorCode;
            }
        }

        /// <summary>
        /// Builds the final target stack, checks preconditions, initialises the library and starts
        /// moving the device into update mode. A true return only means the asynchronous sequence
        /// has begun; the outcome arrives through ProgressChanged. Every false return calls Cleanup
        /// first, leaving the instance unusable.
        /// </summary>
        public bool StartUpdate()
        {
            // Only the first call after a successful construction sees READY with a file set. A
            // second call, or a call after a failed Initialize nulled firmwareFile, reports Busy.
            if ((currentState != State.READY) || (firmwareFile == null))
            {
                preconditionStatus = PreconditionStatusCode.Busy;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.ReportStatus, true, "New instance required to start firmware update again");
                }
                Cleanup();
                return false;
            }

            // Progress floor and open attempts start from zero for this run.
            lastProgressPercent = 0;
            failedOpenDeviceAttempts = 0;
            
            // With no device, Initialize had nothing to compare. Without the skip flag, every
            // target is wanted. Both cases rebuild the stack from scratch for the PID.
            if ((device == null) || !SkipSubtargetUpdateIfUpToDate)
            {
                updateTargetStack.Clear();
                languagePackTargetAdded = false;

                try
                {
                    // Each case pushes in reverse flashing order. For
                    // DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID the pushes are DSP, tonal, language
                    // pack, boot BT and cradle, so the pops give cradle, boot BT, language pack,
                    // tonal and DSP. A missing FirmwareFiles key throws KeyNotFoundException,
                    // caught after the switch.
                    switch (fwUpdateModePid)
                    {
                        case DOLPHIN_BASIC_DFU_PID:
                            {
                                BuildVectorInfo.FirmwareInfo dspInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.General];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_DSP_EXT, dspInfo.Filename, dspInfo.TargetName, dspInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_CRADLE, cradleInfo.Filename, cradleInfo.TargetName, cradleInfo.SubtargetName));
                            }
                            break;

                        case DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID:
                            {
                                BuildVectorInfo.FirmwareInfo dspInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.General];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_DSP, dspInfo.Filename, dspInfo.TargetName, dspInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo tonalInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.HeaderTonal];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_TONAL_PARAMS, tonalInfo.Filename, tonalInfo.TargetName, tonalInfo.SubtargetName));

                                BuildVectorInfo.LanguagePackInfo languagePackInfo;
                                // A region missing from the build vector aborts the whole update
                                // with CradleNotPresent; the pack is not skipped.
                                if (buildVector.LanguagePacks.TryGetValue(LanguagePackRegion, out languagePackInfo))
                                {
                                    updateTargetStack.Push(new UpdateTarget(Target.TARGET_LANG_PACK, languagePackInfo.LanguagePackFilename, "language pack", null));
                                    languagePackTargetAdded = true;
                                }
                                else
                                {
                                    preconditionStatus = PreconditionStatusCode.CradleNotPresent;
                                    if (ProgressChanged != null)
                                    {
                                        ProgressChanged(0, FirmwareUpdateProgressStatus.ReportStatus, true, "Region not found in build vector");
                                    }
                                    Cleanup();
                                    return false;
                                }

                                BuildVectorInfo.FirmwareInfo bluecoreInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Bluecore];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_BT_BOOT_FW, bluecoreInfo.Filename, bluecoreInfo.TargetName, bluecoreInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_CRADLE, cradleInfo.Filename, cradleInfo.TargetName, cradleInfo.SubtargetName));
                            }
                            break;

                        // Both PIDs share one layout; the pops give cradle, DECT firmware, then
                        // general firmware.
                        case SCORPIO_DFU_PID:
                        case MARVIN_GARDENS_DFU_PID:
                            {
                                BuildVectorInfo.FirmwareInfo firmwareInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.General];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_FW, firmwareInfo.Filename, firmwareInfo.TargetName, firmwareInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo dectInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Dect];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_FW_DECT, dectInfo.Filename, dectInfo.TargetName, dectInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_CRADLE, cradleInfo.Filename, cradleInfo.TargetName, cradleInfo.SubtargetName));
                            }
                            break;

                        // Same pattern with the _GEN target IDs. The pops give language pack,
                        // tonal parameters, DECT, then general firmware; this PID has no cradle
                        // entry.
                        case CHIBA_DFU_PID:
                            {
                                BuildVectorInfo.FirmwareInfo firmwareInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.General];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_FW_GEN, firmwareInfo.Filename, firmwareInfo.TargetName, firmwareInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo dectInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Dect];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_FW_DECT, dectInfo.Filename, dectInfo.TargetName, dectInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo ttcInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.HeaderTonal];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_TONAL_PARAMS_GEN, ttcInfo.Filename, ttcInfo.TargetName, ttcInfo.SubtargetName));

                                BuildVectorInfo.LanguagePackInfo languagePackInfo;
                                if (buildVector.LanguagePacks.TryGetValue(LanguagePackRegion, out languagePackInfo))
                                {
                                    updateTargetStack.Push(new UpdateTarget(Target.TARGET_LANG_PACK_GEN, languagePackInfo.LanguagePackFilename, "language pack", null));
                                    languagePackTargetAdded = true;
                                }
                                else
                                {
                                    preconditionStatus = PreconditionStatusCode.CradleNotPresent;
                                    if (ProgressChanged != null)
                                    {
                                        ProgressChanged(0, FirmwareUpdateProgressStatus.ReportStatus, true, "Region not found in build vector");
                                    }
                                    Cleanup();
                                    return false;
                                }
                            }
                            break;

                        // The pops run in reverse of these pushes: cradle application, cradle
                        // bootloader, DTTB parameters, BT stack, boot BT, then full Bluetooth
                        // stack.
                        case MANILA_DFU_PID:
                            {
                                BuildVectorInfo.FirmwareInfo stackInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.FullBluetoothStack];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_FULL_BLUETOOTH_STACK, stackInfo.Filename, stackInfo.TargetName, stackInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo bluecoreInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Bluecore];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_BT_BOOT_FW_GEN, bluecoreInfo.Filename, bluecoreInfo.TargetName, bluecoreInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo generalInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.General];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_BT_STACK, generalInfo.Filename, generalInfo.TargetName, generalInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo dttbInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Dttb];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_DTTB_PARAMETERS, dttbInfo.Filename, dttbInfo.TargetName, dttbInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                                // For this PID the build vector's Cradle entry is written as the
                                // STTH bootloader target, and CradleApplication as the STTH
                                // application.
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_STTH_BOOTLOADER, cradleInfo.Filename, cradleInfo.TargetName, cradleInfo.SubtargetName));

                                BuildVectorInfo.FirmwareInfo cradleApplicationInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.CradleApplication];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_STTH_APPLICATION, cradleApplicationInfo.Filename, cradleApplicationInfo.TargetName, cradleApplicationInfo.SubtargetName));
                            }
                            break;

                        default:
                            // An unlisted PID is still accepted when FirmwareFiles holds exactly
                            // one entry, Cradle, or exactly three, Cradle plus the two STTH
                            // entries. Either way only the Cradle file is queued, as a
                            // TARGET_DSP_EXT target.
                            if ((buildVector.FirmwareFiles.Count == 1 && buildVector.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.Cradle)) ||
                                (buildVector.FirmwareFiles.Count == 3 && 
                                    buildVector.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.Cradle) &&
                                    buildVector.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.StthBootloader) && 
                                    buildVector.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.StthApplication)))
                        {
                            // The build vector for this device family contains only a Cradle binary,
                            // which actually *is* the firmware of the devices of this family.
                            BuildVectorInfo.FirmwareInfo cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                            updateTargetStack.Push(new UpdateTarget(Target.TARGET_DSP_EXT, cradleInfo.Filename, cradleInfo.TargetName, cradleInfo.SubtargetName));
                        }
                        else if (Helpers.IsBuildVectorValidForGenericUpdate(buildVector))
                        {
                            // For a generic build vector, Helpers pushes the targets; a false
                            // result means the vector lacked something it needed.
                            if (!Helpers.PushUpdateTargets(buildVector, updateTargetStack, LanguagePackRegion))
                            {
                                preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                                if (ProgressChanged != null)
                                {
                                    ProgressChanged(0, FirmwareUpdateProgressStatus.ReportStatus, true, "Missing information in firmware file");
                                }
                                Cleanup();
                                return false;
                            }

                            // Marks the language pack as handled so the region-change branch below
                            // does not add another.
                            languagePackTargetAdded = true;
                        }
                        else
                        {
                            preconditionStatus = PreconditionStatusCode.UnknownDfuMode;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.ReportStatus, true, "Unknown firmware update mode PID");
                            }
                            Cleanup();
                            return false;
                        }
                        break;
                }
            }
            catch (KeyNotFoundException)
            {
                // Any FirmwareFiles indexer lookup in the switch that finds no entry ends here,
                // including those in the default case.
                preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.ReportStatus, true, "Missing file in build vector");
                }
                Cleanup();
                return false;
            }

                if (updateTargetStack.Count > 0)
                {
                    // No need to worry about hasDockableHeadset here as
                    // preconditionStatus is Ok if there is something to update.
                    // preconditionStatus is set to FirmwareIsUpToDate if the cradle FW is up-to-date.
                    isFirmwareUpToDate = false;

                    // Only relevant if firmware update has been started by a 
                    // different Jabra product than the one that initially found 
                    // it up-to-date
                    if (preconditionStatus == PreconditionStatusCode.FirmwareIsUpToDate)
                    {
                        preconditionStatus = PreconditionStatusCode.Ok;
                    }
                }
            }
            else if (device.IsParameterSupported(Parameters.LANGUAGE_REGION))
            {
                // This branch keeps the out-of-date stack from Initialize. A language pack is
                // added only if none is queued yet and the caller's region differs from the one
                // read from the device.
                if (!languagePackTargetAdded &&
                    currentRegionCode != LanguagePackRegion)
                {
                    BuildVectorInfo.LanguagePackInfo languagePackInfo;
                    if (buildVector.LanguagePacks.TryGetValue(LanguagePackRegion, out languagePackInfo))
                    {
                        // This PID takes the _GEN variant of the language pack target; all others
                        // use TARGET_LANG_PACK.
                        if (fwUpdateModePid == CHIBA_DFU_PID)
                        {
                            updateTargetStack.Push(new UpdateTarget(Target.TARGET_LANG_PACK_GEN, languagePackInfo.LanguagePackFilename, "language pack", null));
                        }
                        else
                        {
                            updateTargetStack.Push(new UpdateTarget(Target.TARGET_LANG_PACK, languagePackInfo.LanguagePackFilename, "language pack", null));
                        }
                        languagePackTargetAdded = true;
                    }
                    else
                    {
                        // Only preconditionStatus reports this outcome; no ProgressChanged event
                        // is raised here.
                        preconditionStatus = PreconditionStatusCode.CradleNotPresent;
                        Cleanup();
                        return false;
                    }
                }
            }

            // An empty stack means nothing to flash. Marking FirmwareIsUpToDate makes the check
            // below stop with "Firmware is already up-to-date", so StartFirmwareUpdateTimerTick
            // never pops an empty stack.
            if (updateTargetStack.Count == 0)
            {
                isFirmwareUpToDate = true;
                preconditionStatus = PreconditionStatusCode.FirmwareIsUpToDate;
            }

            // HeadsetNotDocked is the only non-Ok status allowed to continue, and only when
            // AllowNoDockedHeadset is set.
            bool headsetCanBeUpdatedWhileNotDocked = (preconditionStatus == PreconditionStatusCode.HeadsetNotDocked) && AllowNoDockedHeadset;

            if (!headsetCanBeUpdatedWhileNotDocked && (preconditionStatus != PreconditionStatusCode.Ok))
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.ReportStatus,
                        true,
                        (preconditionStatus == PreconditionStatusCode.FirmwareIsUpToDate) ?
                            "Firmware is already up-to-date" :
                            "Preconditions are not fulfilled");
                }
                Cleanup();
                return false;
            }

            // STARTED is set only after every check passed, so the READY test above rejects any
            // further StartUpdate.
            currentState = State.STARTED;

            sitelFwuApi = new SitelHidFwUpdateApi();
                    
            string logFolder = null;
            // Logging is enabled only with CreateLogFile; otherwise Init gets null. Only the base
            // folder under local application data is created here; the subfolder path is just
            // passed on.
            if (CreateLogFile)
            {
                string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jabra");

                if (!Directory.Exists(basePath))
                {
                    Directory.CreateDirectory(basePath);
                }

                logFolder = Path.Combine(basePath, "SitelFwu");
            }

            sitelFwuApi.Init(logFolder);

            // Progress is hooked up now. The device-present and device-absent handlers are
            // registered later, on the first OpenDeviceRetryTimerTick.
            sitelFwuApi.SetProgressHandler(OnProgress);

            // Create timers for firmware update
            startFirmwareUpdateTimer = new Timer(StartFirmwareUpdateTimerTick);
            // Timers built with only a callback stay idle until Change arms them, so creating all
            // of them here starts nothing.
            timerDevicePresentTimeout = new Timer(TimerDevicePresentTimeoutTick);
            timerReturnToNormalModeTimeout = new Timer(TimerReturnToNormalModeTimeoutTick);
            openDeviceRetryTimer = new Timer(OpenDeviceRetryTimerTick);
            updateRetryTimer = new Timer(UpdateRetryTimerTick);

            // If a device is already in firmware update mode
            if (UsbUtilities.IsUsbDevicePresent(JABRA_VENDOR_ID, fwUpdateModePid))
            {
                // A device already on the bus with the update-mode PID, as with a recoverable
                // device, skips the enter-mode command and the driver poll and goes straight to
                // opening after 3 seconds.
                openDeviceRetryTimer.Change(3000, Timeout.Infinite);
                return true;
            }

            // With no update-mode device on the bus and no normal-mode device to command, there is
            // nothing to switch, and the run ends with DeviceNotDetected.
            if (device != null)
            {
                // Command to enter firmware update mode
                int sendCount = 0;
                // Example: a TransferErrorException makes sendCount 1, below 2, so the command is
                // resent after 500 ms. A second one makes it 2, and the run fails with
                // CommandToEnterUpdateModeFailed. Any other exception fails on the first attempt.
                while (true)
                {
                    try
                    {
                        device.SendCommand(Command.ENTER_FIRMWARE_UPDATE_MODE);
                        System.Diagnostics.Trace.WriteLine("Command ENTER_FIRMWARE_UPDATE_MODE sent to device");
                    }
                    catch (TransferErrorException te)
                    {
                        System.Diagnostics.Trace.WriteLine("Sending ENTER_FIRMWARE_UPDATE_MODE failed. Exception: " + te.Message);

                        sendCount++;
                        if (sendCount < 2)
                        {
                            System.Diagnostics.Trace.WriteLine("Re-sending ENTER_FIRMWARE_UPDATE_MODE command");
                            Thread.Sleep(500);
                            continue;
                        }
                        else
                        {
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.CommandToEnterUpdateModeFailed, true,
                                    "Enter firmware update mode command failed");
                            }
                            Cleanup();
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("Sending ENTER_FIRMWARE_UPDATE_MODE failed. Exception: " + ex.Message);
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.CommandToEnterUpdateModeFailed, true,
                                "Enter firmware update mode command failed");
                        }
                        Cleanup();
                        return false;
                    }

                    // Reached only after a send that did not throw; it leaves the retry loop.
                    break;
                }
            }
            else
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceNotDetected, true,
                        "No compatible device found");
                }
                Cleanup();
                return false;
            }

            if (ProgressChanged != null)
            {
                ProgressChanged(0, FirmwareUpdateProgressStatus.CommandToEnterUpdateModeSent, false,
                    "Switching device to firmware update mode");
            }

            // The first driver-installation check runs after 5 seconds.
            // DriverInstallationPollTimerTick then hands over to the open-retry timer once no
            // installation is in progress.
            driverInstallationPollTimer = new Timer(DriverInstallationPollTimerTick);
            driverInstallationPollTimer.Change(5000, Timeout.Infinite);

            return true;
        }

        /// <summary>
        /// Does nothing for this updater and reports success for any device, including null.
        /// </summary>
        public bool OnDeviceAttachedAfterUpdate(IJabraHidDevice device)
        {
            // No actions required for Sitel based FW update
            return true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Loads the package and, for a normal-mode device, fills updateTargetStack with only the
        /// targets whose versions differ from the device. Each early return sets a specific
        /// preconditionStatus and calls Cleanup, which also nulls firmwareFile, so StartUpdate will
        /// later refuse to run.
        /// </summary>
        private void Initialize()
        {
            // The lock, stack, delegate and defaults are set before any check that can fail.
            // Cleanup and the PreconditionStatus getter therefore have valid objects even when the
            // file is missing.
            cleanupLock = new object();

            updateTargetStack = new Stack<UpdateTarget>();

            stateTransitionHandler = new StateTransitionDelegate(EnterState);

            preconditionStatus = PreconditionStatusCode.Ok;

            currentState = State.READY;

            LanguagePackRegion = 0x01;  // Default US English
            retryCount = 0;
            retryOnDeviceAbsent = false;
            languagePackTargetAdded = false;

            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FileDoesNotExist;
                Cleanup();
                return;
            }

            buildVector = new BuildVectorInfo();

            // Fixed folder name under the system temp path; Cleanup deletes the whole folder.
            unzipTempFolder = Path.Combine(Path.GetTempPath(), "JabraTempFiles");

            try
            {
                // Every load error becomes MissingInformationInFirmwareFile; the exception text
                // only reaches the trace.
                buildVector.Load(firmwareFile, unzipTempFolder);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("BuildVector.Load exception: " + e.Message);
                preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                Cleanup();
                return;
            }

            FirmwareFileVersion = buildVector.MainVersion;

            isFirmwareUpToDate = false;

            if (device != null)
            {
                try
                {
                    // A device that cannot report its update-mode PID gives no target layout, so
                    // it counts as UnknownDfuMode.
                    fwUpdateModePid = device.GetIntegerParameter(Parameters.FIRMWARE_UPDATE_MODE_USB_PRODUCT_ID);
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.UnknownDfuMode;
                    Cleanup();
                    return;
                }

                // The package must list the device's update-mode PID; otherwise initialisation
                // stops with DfuModePidNotInFile.
                if (!buildVector.IsUsbPidSupported(fwUpdateModePid))
                {
                    preconditionStatus = PreconditionStatusCode.DfuModePidNotInFile;
                    Cleanup();
                    return;
                }

                hasDockableHeadset = device.IsParameterSupported(Parameters.CRADLE_FW_VERSION);

                // A build vector valid for the generic layout skips every per-PID check below.
                // Helpers compares versions and pushes targets itself, and any non-Ok status it
                // returns aborts.
                if (Helpers.IsBuildVectorValidForGenericUpdate(buildVector))
                {
                    System.Diagnostics.Trace.WriteLine("Build vector is valid for generic Sitel update");

                    preconditionStatus = Helpers.PushUpdateTargetsThatAreNotUpToDate(device, buildVector, updateTargetStack, LanguagePackRegion);
                    if (preconditionStatus != PreconditionStatusCode.Ok)
                    {
                        Cleanup();
                        return;
                    }

                    languagePackTargetAdded = true;
                }
                else
                {
                    try
                    {
                        // Same single-Cradle or Cradle-plus-STTH test that StartUpdate uses for
                        // unlisted PIDs. Here it also decides whether the Cradle file's version is
                        // compared with the device firmware version.
                        if ((buildVector.FirmwareFiles.Count == 1 && buildVector.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.Cradle)) ||
                            (buildVector.FirmwareFiles.Count == 3 && 
                                buildVector.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.Cradle) &&
                                buildVector.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.StthBootloader) &&
                                buildVector.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.StthApplication)))
                        {
                            // The build vector for this device family contains only a Cradle binary,
                            // which actually *is* the firmware of the devices of this family.
                            BuildVectorInfo.FirmwareInfo cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                            if (cradleInfo != null)
                            {
                                // Any difference queues the target. CompareTo != 0 is true for
                                // older and newer files alike, so a lower file version is flashed
                                // too.
                                if (cradleInfo.Version.CompareTo(device.FirmwareVersion) != 0)
                                {
                                    updateTargetStack.Push(new UpdateTarget(Target.TARGET_DSP_EXT,
                                        cradleInfo.Filename,
                                        cradleInfo.TargetName,
                                        cradleInfo.SubtargetName));
                                }
                            }
                        }
                        else if (fwUpdateModePid == MANILA_DFU_PID)
                        {
                            // The Bluecore file's version is compared with the device firmware
                            // version. On a mismatch, both the full Bluetooth stack and boot BT
                            // files are queued; boot BT is pushed last, so it is written first.
                            BuildVectorInfo.FirmwareInfo bluecoreInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Bluecore];
                            if ((bluecoreInfo != null) && (bluecoreInfo.Version.CompareTo(device.FirmwareVersion) != 0))
                            {
                                bluecoreInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.FullBluetoothStack];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_FULL_BLUETOOTH_STACK,
                                        bluecoreInfo.Filename,
                                        bluecoreInfo.TargetName,
                                        bluecoreInfo.SubtargetName));

                                bluecoreInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Bluecore];
                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_BT_BOOT_FW_GEN,
                                        bluecoreInfo.Filename,
                                        bluecoreInfo.TargetName,
                                        bluecoreInfo.SubtargetName));
                            }
                        }
                        else
                        {
                            // The General file's version is compared with the device firmware
                            // version, and the PID selects the target ID it is written as.
                            BuildVectorInfo.FirmwareInfo generalInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.General];
                            if ((generalInfo != null) && (generalInfo.Version.CompareTo(device.FirmwareVersion) != 0))
                            {
                                switch (fwUpdateModePid)
                                {
                                    case DOLPHIN_BASIC_DFU_PID:
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_DSP_EXT,
                                            generalInfo.Filename,
                                            generalInfo.TargetName,
                                            generalInfo.SubtargetName));
                                        break;

                                    case DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID:
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_DSP,
                                            generalInfo.Filename,
                                            generalInfo.TargetName,
                                            generalInfo.SubtargetName));
                                        break;

                                    case SCORPIO_DFU_PID:
                                    case MARVIN_GARDENS_DFU_PID:
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_FW,
                                            generalInfo.Filename,
                                            generalInfo.TargetName,
                                            generalInfo.SubtargetName));
                                        break;

                                    case CHIBA_DFU_PID:
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_FW_GEN,
                                            generalInfo.Filename,
                                            generalInfo.TargetName,
                                            generalInfo.SubtargetName));
                                        break;

                                    default:
                                        // An unlisted PID whose General version differs has no
                                        // target ID to map to, so initialisation stops.
                                        preconditionStatus = PreconditionStatusCode.UnknownDfuMode;
                                        Cleanup();
                                        return;
                                }
                            }
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        // A missing FirmwareFiles key anywhere in the block above gives
                        // MissingInformationInFirmwareFile; any other exception gives
                        // ErrorDuringInit.
                        preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                        Cleanup();
                        return;
                    }
                    catch (Exception)
                    {
                        preconditionStatus = PreconditionStatusCode.ErrorDuringInit;
                        Cleanup();
                        return;
                    }

                    // Support for LANGUAGE_PACK_FILENAME gates both the tonal-parameter and the
                    // language-pack comparisons.
                    if (device.IsParameterSupported(Parameters.LANGUAGE_PACK_FILENAME))
                    {
                        try
                        {
                            // new Version throws on a string it cannot parse; the catch below
                            // turns that into CannotDetermineFirmwareUpToDate.
                            Version deviceTonalParamsVersion = new Version(device.GetStringParameter(Parameters.TONAL_PARAMS_VERSION));

                            BuildVectorInfo.FirmwareInfo tonalParamsInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.HeaderTonal];
                            if ((tonalParamsInfo != null) && (tonalParamsInfo.Version.CompareTo(deviceTonalParamsVersion) != 0))
                            {
                                if (fwUpdateModePid == CHIBA_DFU_PID)
                                {
                                    updateTargetStack.Push(new UpdateTarget(Target.TARGET_TONAL_PARAMS_GEN,
                                        tonalParamsInfo.Filename,
                                        tonalParamsInfo.TargetName,
                                        tonalParamsInfo.SubtargetName));
                                }
                                else
                                {
                                    updateTargetStack.Push(new UpdateTarget(Target.TARGET_TONAL_PARAMS,
                                        tonalParamsInfo.Filename,
                                        tonalParamsInfo.TargetName,
                                        tonalParamsInfo.SubtargetName));
                                }
                            }

                            Version deviceLanguagePackVersion = new Version(device.GetStringParameter(Parameters.LANGUAGE_PACK_VERSION));

                            // Kept in a field because StartUpdate and the PreconditionStatus
                            // getter compare it with LanguagePackRegion later.
                            currentRegionCode = device.GetIntegerParameter(Parameters.LANGUAGE_REGION);
                            BuildVectorInfo.LanguagePackInfo buildVectorLanguagePackInfo;
                            if (buildVector.LanguagePacks.TryGetValue(LanguagePackRegion, out buildVectorLanguagePackInfo))
                            {
                                // Example: the device pack version matches the file, but the
                                // device region is 1 and LanguagePackRegion is 2. The region test
                                // alone queues the pack.
                                if (((buildVectorLanguagePackInfo != null) && (buildVectorLanguagePackInfo.LanguagePackVersion.CompareTo(deviceLanguagePackVersion) != 0)) ||
                                    (currentRegionCode != LanguagePackRegion))
                                {
                                    if (fwUpdateModePid == CHIBA_DFU_PID)
                                    {
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_LANG_PACK_GEN,
                                            buildVectorLanguagePackInfo.LanguagePackFilename,
                                            "language pack",
                                            null));
                                    }
                                    else
                                    {
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_LANG_PACK,
                                            buildVectorLanguagePackInfo.LanguagePackFilename,
                                            "language pack",
                                            null));
                                    }
                                    languagePackTargetAdded = true;
                                }
                            }
                            else
                            {
                                // A device region setting with no matching pack in the build
                                // vector stops initialisation as CradleNotPresent.
                                preconditionStatus = PreconditionStatusCode.CradleNotPresent;
                                Cleanup();
                                return;
                            }
                        }
                        catch (KeyNotFoundException)
                        {
                            preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                            Cleanup();
                            return;
                        }
                        catch (Exception)
                        {
                            preconditionStatus = PreconditionStatusCode.CannotDetermineFirmwareUpToDate;
                            Cleanup();
                            return;
                        }
                    }

                    // Boot BT, DECT or BT stack targets are considered only for devices that
                    // expose a BlueCore version, and only for the PIDs listed below.
                    if (device.IsParameterSupported(Parameters.BLUE_CORE_FW_VERSION))
                    {
                        switch (fwUpdateModePid)
                        {
                            case DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID:
                                {
                                    // A missing or unparsable BlueCore version becomes null, which
                                    // counts as out of date in the comparison below.
                                    Version deviceBlueCoreFirmwareVersion;
                                    try
                                    {
                                        string deviceBlueCoreFirmwareVersionString = device.GetStringParameter(Parameters.BLUE_CORE_FW_VERSION);
                                        deviceBlueCoreFirmwareVersion = new Version(deviceBlueCoreFirmwareVersionString);
                                    }
                                    catch (Exception)
                                    {
                                        deviceBlueCoreFirmwareVersion = null;
                                    }

                                    try
                                    {
                                        byte[] deviceCradleFirmwareVersionBytes = device.GetByteArrayParameter(Parameters.GN_CRADLE_FW_VERSION_BYTES);
                                        // The boot BT target is considered only when the cradle
                                        // returns exactly two version bytes, 0 and 12. Any other
                                        // answer queues nothing here.
                                        if ((deviceCradleFirmwareVersionBytes.Length == 2) && (deviceCradleFirmwareVersionBytes[0] == 0) && (deviceCradleFirmwareVersionBytes[1] == 12))
                                        {
                                            BuildVectorInfo.FirmwareInfo bluecoreInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Bluecore];
                                            if ((deviceBlueCoreFirmwareVersion == null) || ((bluecoreInfo != null) && (bluecoreInfo.Version.CompareTo(deviceBlueCoreFirmwareVersion) != 0)))
                                            {
                                                updateTargetStack.Push(new UpdateTarget(Target.TARGET_BT_BOOT_FW,
                                                    bluecoreInfo.Filename,
                                                    bluecoreInfo.TargetName,
                                                    bluecoreInfo.SubtargetName));
                                            }
                                        }
                                    }
                                    catch (KeyNotFoundException)
                                    {
                                        // A build vector without a Bluecore entry aborts; other
                                        // exceptions in this case, such as a failed byte read, are
                                        // ignored and queue nothing.
                                        preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                                        Cleanup();
                                        return;
                                    }
                                    catch (Exception)
                                    {
                                        // Ignore
                                    }
                                }
                                break;

                            case SCORPIO_DFU_PID:
                            case MARVIN_GARDENS_DFU_PID:
                            case CHIBA_DFU_PID:
                                {
                                    Version deviceBlueCoreFirmwareVersion;
                                    try
                                    {
                                        string deviceBlueCoreFirmwareVersionString = device.GetStringParameter(Parameters.BLUE_CORE_FW_VERSION);
                                        deviceBlueCoreFirmwareVersion = new Version(deviceBlueCoreFirmwareVersionString);
                                    }
                                    catch (Exception)
                                    {
                                        deviceBlueCoreFirmwareVersion = null;
                                    }

                                    // For these PIDs the BlueCore version is compared with the
                                    // Dect file's version, and a mismatch queues the DECT target.
                                    BuildVectorInfo.FirmwareInfo dectInfo;
                                    if (!buildVector.FirmwareFiles.TryGetValue(BuildVectorInfo.TargetID.Dect, out dectInfo))
                                    {
                                        preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                                        Cleanup();
                                        return;
                                    }
                                    if ((deviceBlueCoreFirmwareVersion == null) || ((dectInfo != null) && (dectInfo.Version.CompareTo(deviceBlueCoreFirmwareVersion) != 0)))
                                    {
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_FW_DECT,
                                            dectInfo.Filename,
                                            dectInfo.TargetName,
                                            dectInfo.SubtargetName));
                                    }
                                }
                                break;

                            case MANILA_DFU_PID:
                                {
                                    Version deviceBlueCoreFirmwareVersion;
                                    try
                                    {
                                        string deviceBlueCoreFirmwareVersionString = device.GetStringParameter(Parameters.BLUE_CORE_FW_VERSION);
                                        deviceBlueCoreFirmwareVersion = new Version(deviceBlueCoreFirmwareVersionString);
                                    }
                                    catch (Exception)
                                    {
                                        deviceBlueCoreFirmwareVersion = null;
                                    }

                                    BuildVectorInfo.FirmwareInfo bluecoreInfo;
                                    // For this PID the BlueCore version is compared with the
                                    // General file's version, and a mismatch queues the BT stack
                                    // target.
                                    if (!buildVector.FirmwareFiles.TryGetValue(BuildVectorInfo.TargetID.General, out bluecoreInfo))
                                    {
                                        preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                                        Cleanup();
                                        return;
                                    }
                                    if ((deviceBlueCoreFirmwareVersion == null) || ((bluecoreInfo != null) && (bluecoreInfo.Version.CompareTo(deviceBlueCoreFirmwareVersion) != 0)))
                                    {
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_BT_STACK,
                                            bluecoreInfo.Filename,
                                            bluecoreInfo.TargetName,
                                            bluecoreInfo.SubtargetName));
                                    }
                                }
                                break;

                            default:
                                break;
                        }
                    }

                    // The cradle check runs only for devices that expose a cradle firmware
                    // version.
                    if (hasDockableHeadset)
                    {
                        try
                        {
                            // If reading or parsing the cradle version throws, the catch below
                            // sets HeadsetNotDocked instead of aborting, and no cradle target is
                            // queued.
                            Version deviceCradleFirmwareVersion = new Version(device.GetStringParameter(Parameters.CRADLE_FW_VERSION));
                            BuildVectorInfo.FirmwareInfo cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                            if (cradleInfo != null)
                            {
                                if (cradleInfo.Version.CompareTo(deviceCradleFirmwareVersion) != 0)
                                {
                                    // For this PID a cradle mismatch queues three targets. The
                                    // application is pushed last, so it is written first, followed
                                    // by the bootloader and then the DTTB parameters.
                                    if (fwUpdateModePid == MANILA_DFU_PID)
                                    {
                                        cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Dttb];
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_DTTB_PARAMETERS,
                                            cradleInfo.Filename,
                                            cradleInfo.TargetName,
                                            cradleInfo.SubtargetName));
                                        
                                        cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_STTH_BOOTLOADER,
                                            cradleInfo.Filename,
                                            cradleInfo.TargetName,
                                            cradleInfo.SubtargetName));
                                        
                                        cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.CradleApplication];
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_STTH_APPLICATION,
                                            cradleInfo.Filename,
                                            cradleInfo.TargetName,
                                            cradleInfo.SubtargetName));
                                    }
                                    else
                                    {
                                        updateTargetStack.Push(new UpdateTarget(Target.TARGET_CRADLE,
                                            cradleInfo.Filename,
                                            cradleInfo.TargetName,
                                            cradleInfo.SubtargetName));
                                    }
                                }
                                else if ((fwUpdateModePid == MANILA_DFU_PID) && (updateTargetStack.Count > 0))
                                {
                                    // The component to update has been added to the stack already
                                    // but the cradle stack app and bootloader may have been updated. Add them after
                                    // the other components in the stack to ensure update is complete.
                                    cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Dttb];
                                    // Pushed after the earlier targets, these three are popped and
                                    // written before them, application first.
                                    updateTargetStack.Push(new UpdateTarget(Target.TARGET_DTTB_PARAMETERS,
                                        cradleInfo.Filename,
                                        cradleInfo.TargetName,
                                        cradleInfo.SubtargetName));

                                    cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.Cradle];
                                    updateTargetStack.Push(new UpdateTarget(Target.TARGET_STTH_BOOTLOADER,
                                        cradleInfo.Filename,
                                        cradleInfo.TargetName,
                                        cradleInfo.SubtargetName));

                                    cradleInfo = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.CradleApplication];
                                    updateTargetStack.Push(new UpdateTarget(Target.TARGET_STTH_APPLICATION,
                                        cradleInfo.Filename,
                                        cradleInfo.TargetName,
                                        cradleInfo.SubtargetName));
                                }
                            }
                        }
                        catch (KeyNotFoundException)
                        {
                            preconditionStatus = PreconditionStatusCode.MissingInformationInFirmwareFile;
                            Cleanup();
                            return;
                        }
                        catch (Exception)
                        {
                            // Not fatal; targets queued so far are kept and initialisation
                            // continues.
                            preconditionStatus = PreconditionStatusCode.HeadsetNotDocked;
                        }
                    }
                }

                // An empty stack here means every compared component matched.
                if (updateTargetStack.Count == 0)
                {
                    isFirmwareUpToDate = true;
                }
            }

            // For the recovery constructor this is the only PID check, because the device block
            // above did not run.
            if (!buildVector.IsUsbPidSupported(fwUpdateModePid))
            {
                preconditionStatus = PreconditionStatusCode.DfuModePidNotInFile;
                Cleanup();
                return;
            }

            // The final status depends only on isFirmwareUpToDate. A HeadsetNotDocked set while
            // reading the cradle version is replaced here, and the PreconditionStatus getter
            // probes docking again when it is read.
            preconditionStatus = isFirmwareUpToDate ? PreconditionStatusCode.FirmwareIsUpToDate : PreconditionStatusCode.Ok;
        }

        void OnDevicePresent(bool headsetPresent)
        {
            // Stop timer if device is present before the timer expired.
            timerDevicePresentTimeout.Change(Timeout.Infinite, Timeout.Infinite);
            // Unregistering makes this handler run once per open, so a repeated present
            // notification cannot schedule a second start.
            sitelFwuApi.SetDevicePresentHandler(null);

            System.Diagnostics.Trace.WriteLine("OnDevicePresent, headsetPresent = " + headsetPresent);

            // Only products with a dockable headset fail on a missing headset, and only when the
            // caller has not allowed it.
            if ((!headsetPresent) && (!AllowNoDockedHeadset) && hasDockableHeadset)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.HeadsetNotDocked, true, "Headset not docked");
                }
                EnterStateAsync(State.FAILED);
            }
            else
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.FwuModeDevicePresent, false,
                        "Device detected in firmware update mode");
                }

                // Starting the update immediately may give Sitel error 101/FELA_DEVICENOTPRESENT.
                // The solution is to wait a second before starting the update.
                startFirmwareUpdateTimer.Change(1000, Timeout.Infinite);
            }
        }

        // Called by SitelHidFwu.dll when OpenDevice() succeeded but the subsequently call to HidDevice.InitDevice() fails.
        // Indicates that the device has been removed in FWU mode.
        void OnDeviceAbsent()
        {
            // A disappearance is handled only while a target is being written or targets remain
            // after COMPLETED. In other states, such as after BootNormal or before the first
            // write, it is only traced.
            System.Diagnostics.Trace.WriteLine(string.Format("OnDeviceAbsent callback from SitelHidFwu DLL. currentState: {0}, updateRetryTimerRunning: {1}, retryCount: {2}, retryOnDeviceAbsent: {3}",
                currentState, updateRetryTimerRunning, retryCount, retryOnDeviceAbsent));

            // Specific firmware files may require recovery from this state
            if ((currentState == State.STARTED) || 
                (currentState == State.CHECKING) || 
                (currentState == State.ERASING) ||
                (currentState == State.WRITING) || 
                (currentState == State.VERIFYING) ||
                ((currentState == State.COMPLETED) && (updateTargetStack.Count > 0)))
            {
                if (updateRetryTimerRunning)
                {
                    // A retry is already pending, so this event is absorbed.
                    return;
                }

                // A retry needs a write to be in progress, no retry already scheduled for it, and
                // retryCount within MAX_RETRIES. The 2-second delay gives the device time to
                // reappear before UpdateRetryTimerTick checks USB.
                if (retryOnDeviceAbsent)
                {
                    retryCount++;
                    if (retryCount <= MAX_RETRIES)
                    {
                        System.Diagnostics.Trace.WriteLine("Starting updateRetryTimer from OnDeviceAbsent");
                        updateRetryTimer.Change(2000, Timeout.Infinite);
                        updateRetryTimerRunning = true;
                        retryOnDeviceAbsent = false;
                        return;
                    }
                }

                // Giving up: device is dropped, and a pending start is cancelled so
                // StartFirmwareUpdateTimerTick cannot begin a write on a removed device.
                device = null;
                startFirmwareUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.FirmwareDeviceRemovedWhileUpdateMode, true, "Device removed");
                }
                EnterStateAsync(State.FAILED);
            }
        }

        /// <summary>
        /// Runs EnterState asynchronously through the delegate's BeginInvoke. Library callbacks and
        /// timer ticks therefore return before the next target starts or teardown runs.
        /// </summary>
        private void EnterStateAsync(State newState)
        {
            stateTransitionHandler.BeginInvoke(newState, null, null);
        }

        /// <summary>
        /// Central transition handler. FAILED is terminal: once currentState is FAILED, later
        /// transitions are dropped. currentState is updated before acting, so code reacting to the
        /// transition already sees the new state.
        /// </summary>
        private void EnterState(State newState)
        {
            System.Diagnostics.Trace.WriteLine("Entering state: " + newState.ToString());

            if (currentState == State.FAILED)
            {
                // Nothing to do
                return;
            }

            currentState = newState;

            switch (newState)
            {
                case State.COMPLETED:
                    // An empty stack means every target is written, so the device is told to boot
                    // normally. Otherwise the next target is popped and written.
                    if (updateTargetStack.Count == 0)
                    {
                        System.Diagnostics.Trace.WriteLine("Calling BootNormal");
                        retryOnDeviceAbsent = false;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(100, FirmwareUpdateProgressStatus.ReturningToNormalMode, false, "Returning device to normal mode");
                        }

                        // Removing the absent handler first keeps the reboot's disconnection from
                        // reaching OnDeviceAbsent as a removal.
                        sitelFwuApi.SetDeviceAbsentHandler(null);
                        Thread.Sleep(1000);
                        sitelFwuApi.BootNormal();
                        System.Diagnostics.Trace.WriteLine("Starting timerReturnToNormalModeTimeout - will fire after 20 seconds if device has not returned to normal mode");

                        // If EnterState(ResetComplete) isn't called within 20 seconds then
                        // tear down the updater
                        timerReturnToNormalModeTimeout.Change(20000, Timeout.Infinite);
                    }
                    else
                    {
                        // The next target goes through the same bluecore presence check as the
                        // first one does in StartFirmwareUpdateTimerTick.
                        currentUpdateTarget = updateTargetStack.Pop();

                        // Special case to handle gracefully devices that don't have a blue-core.
                        if (String.Compare(currentUpdateTarget.SubtargetName, "bluecore", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            System.Diagnostics.Trace.WriteLine("Calling IsBluetoothPresent() for target ID " + MapBluecoreTarget(currentUpdateTarget.TargetId));
                            if (!sitelFwuApi.IsBluetoothPresent(MapBluecoreTarget(currentUpdateTarget.TargetId)))
                            {
                                System.Diagnostics.Trace.WriteLine("IsBluetoothPresent() returned false for target " + MapBluecoreTarget(currentUpdateTarget.TargetId));


                                if ((currentUpdateTarget.TargetId == Target.TARGET_BT_BOOT_FW) &&
                                    (fwUpdateModePid == DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID))
                                {
                                    // This is a special case where the file may contain multiple BT
                                    // images but we only want to write one of them. Skip it and proceed with the next.
                                    // The skipped image no longer counts toward the total, so the
                                    // remaining targets still reach 100 percent.
                                    totalDownloads--;

                                    if (updateTargetStack.Count == 0)
                                    {
                                        EnterStateAsync(State.COMPLETED);
                                        return;
                                    }
                                    currentUpdateTarget = updateTargetStack.Pop();
                                }
                                else
                                {
                                    if (ProgressChanged != null)
                                    {
                                        ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorDuringUpdate, true, "Bluetooth target not present");
                                    }
                                    EnterStateAsync(State.FAILED);
                                    return;
                                }
                            }
                        }

                        // Prevent that Sitel error 102 is not reported as device absent.
                        System.Threading.Thread.Sleep(1000);

                        // Calculate current download progress
                        overallProgress = ((100 * (totalDownloads - updateTargetStack.Count - 1)) / totalDownloads);
                        // overallProgress is the share of finished targets. Example:
                        // totalDownloads 4 with one target left after this pop gives 100 * (4 - 1
                        // - 1) / 4 = 50.
                        System.Diagnostics.Trace.WriteLine("Updating " + currentUpdateTarget.TargetName);
                        currentTargetName = currentUpdateTarget.TargetName;

                        if (ProgressChanged != null)
                        {
                            // lastProgressPercent is raised to at least overallProgress, while the
                            // event itself carries overallProgress.
                            lastProgressPercent = Math.Max(lastProgressPercent, overallProgress);

                            ProgressChanged(
                                overallProgress,
                                FirmwareUpdateProgressStatus.UpdateInProgress,
                                false,
                                "Updating " + currentUpdateTarget.TargetName);
                        }

                        // Armed before each write, so one device-absent event during this write
                        // may schedule a retry.
                        retryOnDeviceAbsent = true;
                        if (!sitelFwuApi.FirmwareUpdate(currentUpdateTarget.TargetId, currentUpdateTarget.Filename))
                        {
                            // For this PID, a failed boot BT write moves on to the next target
                            // through COMPLETED rather than failing the run.
                            if ((currentUpdateTarget.TargetId == Target.TARGET_BT_BOOT_FW) &&
                                (fwUpdateModePid == DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID))
                            {
                                // A SitelFirmwareUpdater.State.FAILED may be set by OnProgress() before arriving here.
                                if (currentState != State.FAILED)
                                {
                                    // This is a special case where the file may contain multiple BT
                                    // images but we only want to write one of them. Skip it and proceed with the next.
                                    EnterStateAsync(State.COMPLETED);
                                }
                                return;
                            }

                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorDuringUpdate, true,
                                    String.Format("Firmware update of {0} failed", currentTargetName));
                            }
                            EnterStateAsync(State.FAILED);
                        }
                    }
                    break;

                // Success path: the state goes straight to DONE, handlers are cleared, and the
                // library is closed and released before the final event. Cleanup is not called
                // here, so the timers and the temp folder remain until Dispose.
                case State.REBOOTED:
                    currentState = State.DONE;
                    sitelFwuApi.SetDevicePresentHandler(null);
                    sitelFwuApi.SetDeviceAbsentHandler(null);
                    sitelFwuApi.SetProgressHandler(null);
                    sitelFwuApi.CloseDevice();
                    sitelFwuApi.Cleanup();
                    sitelFwuApi = null;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(100, FirmwareUpdateProgressStatus.UpdateCompleted, true, "Update completed");
                    }
                    break;

                // Rewrites the current target from its start. The event reports overallProgress,
                // and lastProgressPercent is reset to it, so the bar can step back to the start of
                // this target.
                case State.RETRY:
                    System.Diagnostics.Trace.WriteLine("SitelFirmwareUpdater: Retrying update of " + currentTargetName);
                    if (ProgressChanged != null)
                    {
                        lastProgressPercent = overallProgress;
                        ProgressChanged(overallProgress, FirmwareUpdateProgressStatus.UpdateInProgress, false,
                            "Retrying update of " + currentUpdateTarget.TargetName);
                    }

                    if (!sitelFwuApi.FirmwareUpdate(currentUpdateTarget.TargetId, currentUpdateTarget.Filename))
                    {
                        // A failed write of a TARGET_BT_BOOT_FW target moves on to COMPLETED,
                        // unless OnProgress has already set FAILED.
                        if (currentUpdateTarget.TargetId == Target.TARGET_BT_BOOT_FW)
                        {
                            // A SitelFirmwareUpdater.State.FAILED may be set by OnProgress() before arriving here.
                            if (currentState != State.FAILED)
                            {
                                // This is a special case where the file may contain multiple BT
                                // images but we only want to write one of them. Skip it and proceed with the next.
                                EnterStateAsync(State.COMPLETED);
                            }
                            return;
                        }
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, 
                                            FirmwareUpdateProgressStatus.ErrorDuringUpdate, 
                                            true,
                                            String.Format("Firmware update of {0} failed", currentTargetName));
                        }
                        EnterStateAsync(State.FAILED);
                    }
                    break;

                case State.FAILED:
                    // Entering FAILED always tears down. Because FAILED is terminal, any later
                    // transition only traces.
                    Cleanup();
                    break;
            }
        }

        /// <summary>
        /// Library progress callback. Phase statuses set currentState directly and scale the
        /// target's percent into the overall bar, and 100 percent while checking or verifying
        /// finishes the target. Flash errors may schedule a retry, other listed errors and any
        /// unknown status fail the run, and the completed and ECC statuses are ignored.
        /// </summary>
        private void OnProgress(Status status, int percent)
        {
            System.Diagnostics.Trace.WriteLine(String.Format("OnProgress: status: {0}, percent: {1}", status.ToString(), percent));

            switch (status)
            {
                case Status.StatusUpdChecking:
                    if (currentState != State.CHECKING)
                    {
                        System.Diagnostics.Trace.WriteLine("Checking " + currentTargetName);
                        currentState = State.CHECKING;
                    }

                    if (ProgressChanged != null)
                    {
                        // Example: 4 targets, overallProgress 50 and percent 60 give 50 + 60 / 4 =
                        // 65. Math.Max keeps the value from falling below an earlier report.
                        // Integer division means percent 3 adds nothing.
                        int progressPercent = Math.Max(lastProgressPercent, overallProgress + (percent / totalDownloads));
                        lastProgressPercent = progressPercent;

                        ProgressChanged(progressPercent, FirmwareUpdateProgressStatus.UpdateInProgress, false, "Checking " + currentTargetName);
                    }

                    if (percent == 100)
                    {
                        // Checking of this file is complete.  Move on to the next one.
                        EnterStateAsync(State.COMPLETED);
                    }
                    break;

                case Status.StatusUpdErasingFlash:
                    // Erasing only updates the state for OnDeviceAbsent; no progress is reported.
                    if (currentState != State.ERASING)
                    {
                        System.Diagnostics.Trace.WriteLine("Erasing " + currentTargetName);
                        currentState = State.ERASING;
                    }
                    break;

                case Status.StatusUpdWritingFw:
                    if (currentState != State.WRITING)
                    {
                        System.Diagnostics.Trace.WriteLine("Writing " + currentTargetName);
                        currentState = State.WRITING;
                    }

                    if (ProgressChanged != null)
                    {
                        // Same scaling as the checking phase, so writing and verifying each rise
                        // through this target's share of the bar.
                        int progressPercent = Math.Max(lastProgressPercent, overallProgress + (percent / totalDownloads));
                        lastProgressPercent = progressPercent;

                        ProgressChanged(progressPercent, FirmwareUpdateProgressStatus.UpdateInProgress, false, "Writing " + currentTargetName);
                    }
                    break;

                case Status.StatusUpdVerifyingFw:
                    if (currentState != State.VERIFYING)
                    {
                        System.Diagnostics.Trace.WriteLine("Verifying " + currentTargetName);
                        currentState = State.VERIFYING;
                    }

                    if (ProgressChanged != null)
                    {
                        int progressPercent = Math.Max(lastProgressPercent, overallProgress + (percent / totalDownloads));
                        lastProgressPercent = progressPercent;

                        ProgressChanged(progressPercent, FirmwareUpdateProgressStatus.UpdateInProgress, false, "Verifying " + currentTargetName);
                    }

                    if (percent == 100)
                    {
                        // Downloading of this file is complete.  Move on to the next one.
                        EnterStateAsync(State.COMPLETED);
                    }
                    break;

                case Status.StatusUpdResetCompleted:
                    // We only want to call EnterStateAsync to switch to the REBOOTED state
                    // once, so timerReturnToNormalModeTimeout is cancelled.
                    timerReturnToNormalModeTimeout.Change(Timeout.Infinite, Timeout.Infinite);
                    EnterStateAsync(State.REBOOTED);
                    break;

                case Status.StatusUpdFlashEraseError:
                case Status.StatusUpdWriteFlashError:                
                    // Stored as the numeric status so LibraryErrorCode can expose it.
                    lastSitelErrorCode = (int)status;
                    // Shares retryCount with OnDeviceAbsent, so retries are counted across both
                    // causes for the whole run.
                    retryCount++;
                    if (retryCount <= MAX_RETRIES)
                    {
                        // Don't retry if device is removed and the first step has not been completed.
                        retryOnDeviceAbsent = false;
                        System.Diagnostics.Trace.WriteLine("Starting updateRetryTimer from OnProgress");
                        // The retry runs after 3 seconds. The device disappearing during the wait
                        // is absorbed by OnDeviceAbsent through updateRetryTimerRunning.
                        updateRetryTimer.Change(3000, Timeout.Infinite);
                        updateRetryTimerRunning = true;
                        return;
                    }

                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0,
                                        FirmwareUpdateProgressStatus.ErrorDuringUpdate, 
                                        true,
                                        status.ToString());
                    }
                    EnterStateAsync(State.FAILED);
                    break;

                case Status.StatusUpdNoTarget:
                case Status.StatusUpdTargetNotSupported:
                case Status.StatusUpdTimeoutError:
                case Status.StatusUpdDeviceProtocolError:
                case Status.StatusUpdDeviceUnsupported:
                    // These statuses fail at once with no retry; the status name becomes the event
                    // message.
                    lastSitelErrorCode = (int)status;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, 
                                        FirmwareUpdateProgressStatus.ErrorDuringUpdate, 
                                        true,
                                        status.ToString());
                    }
                    EnterStateAsync(State.FAILED);
                    break;

                case Status.StatusUpdWritingCompleted:
                case Status.StatusUpdErasingCompleted:
                case Status.StatusUpdCheckingCompleted:
                case Status.StatusUpdWritingEcc:
                case Status.StatusUpdVerifyingCompleted:
                case Status.StatusUpdVerifyingEcc:
                    // Intermediate completion and ECC statuses carry no action; phase ends are
                    // detected from the 100 percent reports instead.
                    break;

                default:
                    // Any status not named above is treated as an error.
                    lastSitelErrorCode = (int)status;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, 
                                        FirmwareUpdateProgressStatus.ErrorDuringUpdate, 
                                        true,
                                        status.ToString());
                    }
                    EnterStateAsync(State.FAILED);
                    break;
             }
        }

        /// <summary>
        /// Polls every 5 seconds while a driver installation is in progress. Once none is, it hands
        /// over to OpenDeviceRetryTimerTick 3 seconds later.
        /// </summary>
        private void DriverInstallationPollTimerTick(object state)
        {
            System.Diagnostics.Trace.WriteLine("DriverInstallationPollTimerTick called");
            if (!UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.DetectingFwuModeDevice, false,
                        "Detecting device in firmware update mode");
                }

                openDeviceRetryTimer.Change(3000, Timeout.Infinite);
            }
            else
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.DriverInstallationInProgress, false,
                        "Loading firmware update driver");
                }
                driverInstallationPollTimer.Change(5000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Waits for the update-mode device on USB and opens it through the library, retrying every
        /// 3 seconds. "Not on USB" and "present but OpenDevice failed" both add to
        /// failedOpenDeviceAttempts, while "OpenDevice failed and device gone" aborts at once.
        /// After a successful open, the flow continues in OnDevicePresent.
        /// </summary>
        private void OpenDeviceRetryTimerTick(object state)
        {
            System.Diagnostics.Trace.WriteLine("OpenDeviceRetryTimerTick called");
            if (failedOpenDeviceAttempts == 0)
            {
                // Handlers are registered on the first tick only, before OpenDevice, so callbacks
                // raised by the open already have a target.
                sitelFwuApi.SetDevicePresentHandler(OnDevicePresent);
                sitelFwuApi.SetDeviceAbsentHandler(OnDeviceAbsent);
            }

            if (!UsbUtilities.IsUsbDevicePresent(JABRA_VENDOR_ID, fwUpdateModePid))
            {
                failedOpenDeviceAttempts++;
                if (failedOpenDeviceAttempts < maxOpenDeviceRetryCount)
                {
                    // Trace the failed OpenDevice attempt
                    System.Diagnostics.Trace.WriteLine(String.Format("Detecting device in update mode (iteration {0} of {1})", failedOpenDeviceAttempts, maxOpenDeviceRetryCount));
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.DetectingFwuModeDevice, false,
                            "Opening device in firmware update mode");
                    }
                    openDeviceRetryTimer.Change(3000, Timeout.Infinite);
                }
                else
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceNotDetected, true,
                            "Max. device open retries reached");
                    }
                    Cleanup();
                }
                return;
            }

            if (sitelFwuApi.OpenDevice(JABRA_VENDOR_ID, fwUpdateModePid) == false)
            {
                // A second USB check separates a device that vanished, which fails at once, from
                // one that is present but could not be opened yet, which is retried.
                if (UsbUtilities.IsUsbDevicePresent(JABRA_VENDOR_ID, fwUpdateModePid) == false)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.FirmwareDeviceRemovedWhileUpdateMode, true, "Device removed");
                    }
                    Cleanup();
                    return;
                }
                else
                {
                    failedOpenDeviceAttempts++;
                    if (failedOpenDeviceAttempts < maxOpenDeviceRetryCount)
                    {
                        System.Diagnostics.Trace.WriteLine(String.Format("OpenDevice failed in attempt {0} of {1}", failedOpenDeviceAttempts, maxOpenDeviceRetryCount));
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.DetectingFwuModeDevice, false,
                                "Opening device in firmware update mode");
                        }
                        openDeviceRetryTimer.Change(3000, Timeout.Infinite);
                    }
                    else
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceNotDetected, true,
                                "Max. device open retries reached");
                        }
                        Cleanup();
                    }
                    return;
                }
            }
            else
            {
                // Start timer to abort if OnDevicePresent doesn't fire within maxTimeDevicePresentMsec
                System.Diagnostics.Trace.WriteLine("OpenDevice() succeeded - now waiting for DevicePresent callback, timerDevicePresentTimeout is started.");
                // Armed one-shot; OnDevicePresent cancels it, otherwise
                // TimerDevicePresentTimeoutTick ends the run.
                timerDevicePresentTimeout.Change(maxTimeDevicePresentMsec, Timeout.Infinite);
            }
        }
        

        // In the Sitel library, SHF_GetState() returns Ok after cedec->ui->set_state(HID_STATE_MONITORING, 0) fails,
        // which is followed by cedec->cbs->dev_absent().        
        // Therefore, SHF_GetState() cannot be used here.
        void StartFirmwareUpdateTimerTick(object state)
        {
            // Begins the first write. It pops the first target, applies the bluecore presence
            // check and fixes totalDownloads as the targets left plus the one being written.
            // StartUpdate refuses to start with an empty stack, so the first Pop has something to
            // take.
            System.Diagnostics.Trace.WriteLine("StartFirmwareUpdateTimerTick called");

            // If the application has aborted library is already cleaned up.
            if (sitelFwuApi == null)
            {
                return;
            }

            currentUpdateTarget = updateTargetStack.Pop();

            // Special case to handle gracefully devices that don't have a blue-core.
            if (String.Compare(currentUpdateTarget.SubtargetName, "bluecore", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                System.Diagnostics.Trace.WriteLine("Calling IsBluetoothPresent() for target ID " + MapBluecoreTarget(currentUpdateTarget.TargetId));

                // A bluecore target whose Bluetooth part is absent is skipped only for boot BT on
                // DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID; for other targets the run fails.
                if (!sitelFwuApi.IsBluetoothPresent(MapBluecoreTarget(currentUpdateTarget.TargetId)))
                {
                    System.Diagnostics.Trace.WriteLine("IsBluetoothPresent() returned false for target " + MapBluecoreTarget(currentUpdateTarget.TargetId));
                    if ((currentUpdateTarget.TargetId == Target.TARGET_BT_BOOT_FW) &&
                        (fwUpdateModePid == DOLPHIN_PERFORMANCE_ADVANCED_DFU_PID))
                    {
                        // This is a special case where the file may contain multiple BT
                        // images but we only want to write one of them. Skip it and proceed with the next.
                        if (updateTargetStack.Count == 0)
                        {
                            EnterStateAsync(State.COMPLETED);
                            return;
                        }
                        currentUpdateTarget = updateTargetStack.Pop();
                    }
                    else
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorDuringUpdate, true, "Bluetooth target not present");
                        }
                        EnterStateAsync(State.FAILED);
                        return;
                    }
                }
            }

            overallProgress = 0;
            // Example: 5 targets were queued, and after the first pop Count is 4, giving
            // totalDownloads 5. A target skipped by a second pop is not counted.
            totalDownloads = updateTargetStack.Count + 1;
            currentTargetName = currentUpdateTarget.TargetName;
            System.Diagnostics.Trace.WriteLine("Updating " + currentTargetName);

            // Checked again because Cleanup can run on another thread while this tick is working.
            if (sitelFwuApi == null)
            {
                return;
            }

            retryOnDeviceAbsent = true;
            // Here a failed write fails the run as StartUpdateFailed, with no boot BT fallback.
            if (!sitelFwuApi.FirmwareUpdate(currentUpdateTarget.TargetId, currentUpdateTarget.Filename))
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.StartUpdateFailed, true, "Start firmware update failed");
                }
                EnterStateAsync(State.FAILED);
            }
            else
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateInProgress, false,
                        "Updating " + currentTargetName);
                }
            }
        }

        /// <summary>
        /// Clears the pending flag, then, if the library is still open, retries synchronously on
        /// this timer thread when the update-mode device is back on USB, or fails the run
        /// otherwise.
        /// </summary>
        private void UpdateRetryTimerTick(object state)
        {
            updateRetryTimerRunning = false;

            System.Diagnostics.Trace.WriteLine("UpdateRetryTimerTick called");
            if (sitelFwuApi != null)
            {
                if (UsbUtilities.IsUsbDevicePresent(JABRA_VENDOR_ID, fwUpdateModePid))
                {
                    EnterState(State.RETRY);
                }
                else
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.FirmwareDeviceRemovedWhileUpdateMode, true, "Device removed");
                    }
                    EnterState(State.FAILED);
                }
            }
        }

        /// <summary>
        /// Fires when OnDevicePresent did not arrive within maxTimeDevicePresentMsec of a
        /// successful OpenDevice.
        /// </summary>
        private void TimerDevicePresentTimeoutTick(object state)
        {
            System.Diagnostics.Trace.WriteLine("TimerDevicePresentTimeoutTick called");
            if (ProgressChanged != null)
            {
                ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceNotDetected, true,
                    "Unable to detect device in firmware update mode");
            }
            Cleanup();
        }

        /// <summary>
        /// Fires 20 seconds after BootNormal unless StatusUpdResetCompleted cancelled it. An
        /// ongoing driver installation postpones the verdict in 5-second steps; otherwise the run
        /// ends with DeviceDidNotReturnToNormalMode.
        /// </summary>
        private void TimerReturnToNormalModeTimeoutTick(object state)
        {
            System.Diagnostics.Trace.WriteLine("TimerReturnToNormalModeTimeoutTick called");
            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                timerReturnToNormalModeTimeout.Change(5000, Timeout.Infinite);
                return;
            }

            if (ProgressChanged != null)
            {
                ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDidNotReturnToNormalMode, true,
                    "Device did not return to normal mode");
            }
            Cleanup();
        }

        /// <summary>
        /// Gives the target ID passed to IsBluetoothPresent. The _GEN boot and full-stack targets
        /// are checked as TARGET_BT_STACK, and the STTH bootloader and DTTB parameters as
        /// TARGET_STTH_APPLICATION. Every other target is checked as itself.
        /// </summary>
        private Target MapBluecoreTarget(Target inputTarget)
        {
            Target outputTarget = inputTarget;

            switch (inputTarget)
            {
                case Target.TARGET_BT_BOOT_FW_GEN:
                case Target.TARGET_FULL_BLUETOOTH_STACK:
                    outputTarget = Target.TARGET_BT_STACK;
                    break;

                case Target.TARGET_STTH_BOOTLOADER:
                case Target.TARGET_DTTB_PARAMETERS:
                    outputTarget = Target.TARGET_STTH_APPLICATION;
                    break;
            }

            return outputTarget;
        }

        /// <summary>
        /// Each resource is released only if still set and then nulled, so repeated calls from
        /// failure paths, timers and Dispose release nothing after the first. Nulling device and
        /// firmwareFile is what makes a later StartUpdate refuse with Busy.
        /// </summary>
        private void Cleanup()
        {
            lock (cleanupLock)
            {
                System.Diagnostics.Trace.WriteLine("Cleanup() called");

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
                if (updateRetryTimer != null)
                {
                    updateRetryTimer.Dispose();
                    updateRetryTimer = null;
                }

                device = null;
                firmwareFile = null;

                // Null after the success path in EnterState, which already released the library
                // itself.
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
                    if (Directory.Exists(unzipTempFolder))
                    {
                        try
                        {
                            // Deletion errors are ignored, and the folder reference is dropped
                            // either way.
                            FileUtilities.DeleteFolder(unzipTempFolder);
                        }
                        catch
                        {
                            // Ignored
                        }
                    }

                    unzipTempFolder = null;
                }
            }
        }

        /// <summary>
        /// Disposing mid-update stops all timers, releases the library and deletes the unzip
        /// folder, ending the run without a ProgressChanged event.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
        }

        #endregion

        /// <summary>
        /// Run lifecycle. READY lasts until StartUpdate and STARTED covers entering update mode.
        /// CHECKING to VERIFYING are set by OnProgress during each write, and COMPLETED follows
        /// each target. REBOOTED leads to DONE on success, RETRY marks a rewrite, and FAILED is the
        /// terminal error state.
        /// </summary>
        private enum State
        {           
            READY,
            STARTED,
            CHECKING,
            ERASING,
            WRITING,
            VERIFYING,
            COMPLETED,
            REBOOTED,
            RETRY,
            FAILED,
            DONE
        }
        
        /// <summary>
        /// One write step: the library target ID, the file to send, a display name for messages and
        /// a subtarget name that marks bluecore targets for the presence check.
        /// </summary>
        internal class UpdateTarget
        {
            private int updateOrder;
            private Target targetId;
            private string filename;
            private string targetName;
            private string subtargetName;

            public UpdateTarget(Target targetId, string filename, string targetName, string subtargetName)
            {
                this.targetId = targetId;
                this.filename = filename;
                this.targetName = targetName;
                this.subtargetName = subtargetName;
            }

            /// <summary>
            /// UpdateOrder is set only by this constructor; the four-argument one leaves it 0.
            /// </summary>
            public UpdateTarget(int updateOrder, Target targetId, string filename, string targetName, string subtargetName)
            {
                this.updateOrder = updateOrder;
                this.targetId = targetId;
                this.filename = filename;
                this.targetName = targetName;
                this.subtargetName = subtargetName;
            }

            public int UpdateOrder
            {
                get
                {
                    return updateOrder;
                }
            }

            public Target TargetId
            {
                get
                {
                    return targetId;
                }
            }

            public string Filename
            {
                get
                {
                    return filename;
                }
            }

            public string TargetName
            {
                get
                {
                    return targetName;
                }
            }

            public string SubtargetName
            {
                get
                {
                    return subtargetName;
                }
            }
        }

        /// <summary>
        /// Signature of EnterState, so that EnterStateAsync can invoke it through BeginInvoke.
        /// </summary>
        private delegate void StateTransitionDelegate(State newState);
    }
}
