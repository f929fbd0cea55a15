using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;

using JabraUsbApi;
using Xunit;

// The updaters unpack into fixed temp folders and the stand-in bus is shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FwuInterface.Tests
{
    /// <summary>
    /// One ProgressChanged report.
    /// </summary>
    public class Report
    {
        public int Percent;
        public FirmwareUpdateProgressStatus Status;
        public bool Completed;
        public string Message;
    }

    /// <summary>
    /// Makes build vector packages and stand-in headsets, runs updates to their last report and takes the
    /// headsets off the stand-in bus after each test.
    /// </summary>
    public abstract class UpdaterTest : IDisposable
    {
        private readonly List<StandInHeadset> headsets = new List<StandInHeadset>();
        private readonly string packageFolder = Path.Combine(Path.GetTempPath(), "FwuInterfaceTestPackages");

        protected UpdaterTest()
        {
            Directory.CreateDirectory(packageFolder);
        }

        protected StandInHeadset PlugIn(string description)
        {
            StandInHeadset headset = new StandInHeadset(description);
            headset.PlugIn();
            headsets.Add(headset);
            return headset;
        }

        /// <summary>
        /// Packs the manifest with one image for each File it names; an image holds its own name.
        /// </summary>
        protected string Package(string manifest)
        {
            string path = Path.Combine(packageFolder, Guid.NewGuid() + ".zip");
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Add(archive, "buildvector.xml", manifest);
                foreach (Match file in Regex.Matches(manifest, "File='([^']+)'"))
                {
                    Add(archive, file.Groups[1].Value, file.Groups[1].Value);
                }
            }
            return path;
        }

        /// <summary>
        /// Starts the update and returns every report up to the one that says completed.
        /// </summary>
        protected static List<Report> Run(IFirmwareUpdater updater)
        {
            List<Report> reports = new List<Report>();
            ManualResetEvent completedEvent = new ManualResetEvent(false);
            updater.ProgressChanged += delegate(int percent, FirmwareUpdateProgressStatus status, bool completed, string message)
            {
                lock (reports)
                {
                    if (!completedEvent.WaitOne(0))
                    {
                        reports.Add(new Report { Percent = percent, Status = status, Completed = completed, Message = message });
                        if (completed)
                        {
                            completedEvent.Set();
                        }
                    }
                }
            };
            updater.StartUpdate();
            Assert.True(completedEvent.WaitOne(TimeSpan.FromSeconds(120)), "No report said completed");
            lock (reports)
            {
                return reports;
            }
        }

        /// <summary>
        /// Unplugs the headset when the updater reports that it is writing.
        /// </summary>
        protected static void UnplugWhenWriting(IFirmwareUpdater updater, StandInHeadset headset)
        {
            updater.ProgressChanged += delegate(int percent, FirmwareUpdateProgressStatus status, bool completed, string message)
            {
                if (message.StartsWith("Writing"))
                {
                    headset.Unplug();
                }
            };
        }

        protected static void AssertLast(List<Report> reports, FirmwareUpdateProgressStatus status, string message)
        {
            Report last = reports[reports.Count - 1];
            Assert.Equal(status, last.Status);
            Assert.Equal(message, last.Message);
            Assert.True(last.Completed);
        }

        public void Dispose()
        {
            foreach (StandInHeadset headset in headsets)
            {
                headset.Unplug();
            }
            Directory.Delete(packageFolder, true);
        }

        private static void Add(ZipArchive archive, string name, string content)
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
        }
    }
}
