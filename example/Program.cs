/*
 * Runs one update end to end: it builds a headset from the description file and puts it on the
 * bus, picks the bootloader or firmware updater, and aims it at the headset itself or, with
 * recover, at a RecoverableDevice carrying the headset's product id. After applying the options it
 * prints the updater's precondition figures, starts the update and blocks the main thread until
 * the progress handler sees the completed report. It then lists the images the headset recorded
 * and disposes the updater. The exit code is 2 for too few arguments, 0 when the last report was
 * UpdateCompleted and 1 otherwise.
 */
using System;
using System.IO;
using System.Threading;

using FwuInterface;
using JabraUsbApi;

namespace Example
{
    /// <summary>
    /// Runs one firmware update on a stand-in headset, doing the caller's part.
    /// Arguments: sitel|bootloader BUILD_VECTOR HEADSET_DESCRIPTION [recover] [skip] [region=N]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example.exe sitel|bootloader BUILD_VECTOR HEADSET_DESCRIPTION [recover] [skip] [region=N]");
                return 2;
            }

            StandInHeadset headset = new StandInHeadset(File.ReadAllText(args[2]));
            headset.PlugIn();

            // Only a match past the three fixed arguments counts, and IndexOf gives -1 when the
            // word is absent; with args sitel bv.zip h.txt recover the index is 3, so recover is
            // true.
            bool recover = Array.IndexOf(args, "recover") > 2;
            RecoverableDevice recoverableDevice = new RecoverableDevice();
            // The headset's ProductId is 0 when its description starts it in normal mode.
            recoverableDevice.FirmwareUpdateModeUsbProductId = headset.ProductId;
            recoverableDevice.HasDockableHeadset = headset.IsParameterSupported(Parameters.CRADLE_FW_VERSION);

            IFirmwareUpdater updater;
            if (args[0] == "bootloader")
            {
                updater = recover ?
                    new SitelBootloaderAndFirmwareUpdater(recoverableDevice, args[1]) :
                    new SitelBootloaderAndFirmwareUpdater(headset, args[1]);
            }
            else
            {
                updater = recover ?
                    new SitelFirmwareUpdater(recoverableDevice, args[1]) :
                    new SitelFirmwareUpdater(headset, args[1]);
            }

            for (int i = 3; i < args.Length; i++)
            {
                if (args[i] == "skip")
                {
                    updater.SkipSubtargetUpdateIfUpToDate = true;
                }
                else if (args[i].StartsWith("region="))
                {
                    // region=4 leaves "4" after the seven-character prefix; a non-numeric value
                    // makes int.Parse throw before any update starts.
                    updater.LanguagePackRegion = int.Parse(args[i].Substring("region=".Length));
                }
            }

            Console.WriteLine(string.Format("PreconditionStatus: {0}", updater.PreconditionStatus));
            Console.WriteLine(string.Format("IsFirmwareUpToDate: {0}", updater.IsFirmwareUpToDate));
            Console.WriteLine(string.Format("FirmwareFileVersion: {0}", updater.FirmwareFileVersion));
            Console.WriteLine(string.Format("DeviceFirmwareVersion: {0}", updater.DeviceFirmwareVersion));
            Console.WriteLine(string.Format("FirmwareUpdateDurationInSeconds: {0}", updater.FirmwareUpdateDurationInSeconds));

            ManualResetEvent completedEvent = new ManualResetEvent(false);
            bool updateCompleted = false;
            updater.ProgressChanged += delegate(int percent, FirmwareUpdateProgressStatus status, bool completed, string message)
            {
                Console.WriteLine(string.Format("{0,3} % {1}: {2}", percent, status, message));
                if (completed)
                {
                    // Written on the thread that reports progress and read only after WaitOne
                    // returns; any other final status, such as UpdateFailed, gives exit code 1.
                    updateCompleted = (status == FirmwareUpdateProgressStatus.UpdateCompleted);
                    completedEvent.Set();
                }
            };

            updater.StartUpdate();
            completedEvent.WaitOne();

            foreach (string write in headset.Writes)
            {
                Console.WriteLine(string.Format("Written: {0}", write));
            }
            Console.WriteLine(string.Format("LibraryErrorCode: {0}", updater.LibraryErrorCode));

            ((IDisposable)updater).Dispose();
            return updateCompleted ? 0 : 1;
        }
    }
}
