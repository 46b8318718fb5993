/*
 * Exercises the FirmwareUpdater singleton against a native library whose cards come from a text
 * file that each test rewrites through WriteCards before calling in. The static constructor names
 * that file in an environment variable before any test runs. Event tests subscribe delegates,
 * gather what is reported in thread-safe collections and wait on them with timeouts, since reports
 * may arrive later on other threads. All tests share the one instance and the one file, hence the
 * disabled parallelization.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Xunit;

// FirmwareUpdater is one instance over one native library.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fw_update_ui.Tests
{
    public class FirmwareUpdaterTests
    {
        // The card stand-in's file, in its line format (see stubs/fw-update-dll.c).
        static readonly string CardsFile = Path.Combine(Path.GetTempPath(), "fw-update-ui-cards.txt");
        /// <summary>
        /// Semicolon-separated card lines; the asserts in
        /// GetDisksMapsEachCardAndSkipsAnUnreadableOne show how their fields map onto CFX_Disk.
        /// </summary>
        const string Updatable = "SN0001;1.0;1.1;CFexpress Card B;2;1;1;0;0;0;512000000000";
        /// <summary>
        /// Same as Updatable but with one field fewer, the capacity, so GetDisks is expected to
        /// leave it out.
        /// </summary>
        const string Unreadable = "SN0003;1.0;1.1;CFexpress Card B;2;1;1;0;0;0";
        const string NoImage = "SN0002;2.0;2.0;CFexpress Card A;1;0;0;0;1;1;160000000000";

        static FirmwareUpdaterTests()
        {
            // Set once per process, so the file WriteCards writes is the one named in
            // FWU_CARDS_FILE for the whole run.
            Environment.SetEnvironmentVariable("FWU_CARDS_FILE", CardsFile);
        }

        static void WriteCards(params string[] lines)
        {
            // WriteAllLines truncates, so a card left out here is gone on the next read.
            File.WriteAllLines(CardsFile, lines);
        }

        /// <summary>
        /// Waits for the count to be reported; a file read while it is being written may report
        /// another count first.
        /// </summary>
        static void WaitForCount(BlockingCollection<UInt32> counts, UInt32 expected)
        {
            UInt32 count;
            do
            {
                // Each take waits up to 5000 ms and fails the test on timeout; other counts are
                // discarded, e.g. a 1 seen while expecting 2 is skipped and the loop waits again.
                Assert.True(counts.TryTake(out count, 5000), "no report of " + expected + " disks");
            }
            while (count != expected);
        }

        [Fact]
        public void InitExtractsTheLibraryAndDeinitRemovesIt()
        {
            string extracted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "fw-update-ui", "fw-update-dll.dll");
            string stub = Path.Combine(Path.GetDirectoryName(typeof(FirmwareUpdaterTests).Assembly.Location), "fw-update-dll.dll");

            Assert.True(FirmwareUpdater.Instance.Init());
            // The extracted file must match, byte for byte, the DLL copied beside the test
            // assembly.
            Assert.Equal(File.ReadAllBytes(stub), File.ReadAllBytes(extracted));

            Assert.True(FirmwareUpdater.Instance.Deinit());
            Assert.False(File.Exists(extracted));
        }

        [Fact]
        public void GetDisksMapsEachCardAndSkipsAnUnreadableOne()
        {
            WriteCards(Updatable, Unreadable, NoImage);

            List<CFX_Disk> disks = FirmwareUpdater.Instance.GetDisks();

            // Three lines in, two disks out: the unreadable middle line is dropped.
            Assert.Equal(2, disks.Count);
            CFX_Disk b = disks[0];
            Assert.Equal(new object[] { "SN0001", "1.0", "1.1", "CFexpress Card B", 512000000000UL, FirmwareUpdateStatus.CompatibleImagesFound, FormFactor.TypeB, true, false, false, false, 0U },
                new object[] { b.serialNumber, b.firmwareVersion, b.firmwareVersionLatest, b.modelName, b.capacityBytes, b.imageAvailability, b.formFactor, b.upgrades, b.downgrades, b.latest, b.incomplete, b.index });
            CFX_Disk a = disks[1];
            // index is 2 for SN0002 although it sits at list position 1, because it counts file
            // lines, the skipped one included.
            Assert.Equal(new object[] { "SN0002", "2.0", "2.0", "CFexpress Card A", 160000000000UL, FirmwareUpdateStatus.NoCompatibleImagesFound, FormFactor.TypeA, false, false, true, true, 2U },
                new object[] { a.serialNumber, a.firmwareVersion, a.firmwareVersionLatest, a.modelName, a.capacityBytes, a.imageAvailability, a.formFactor, a.upgrades, a.downgrades, a.latest, a.incomplete, a.index });
        }

        [Fact]
        public void MonitorReportsInsertedAndRemovedCardsUntilUnsubscribed()
        {
            var counts = new BlockingCollection<UInt32>();
            FirmwareUpdater.DiskCountChanged_T changed = count => counts.Add(count);
            FirmwareUpdater updater = FirmwareUpdater.Instance;
            WriteCards(Updatable);

            Assert.True(updater.Init());
            updater.SubscribeToDiskCountChangedEvent(changed);
            try
            {
                // The first expected report is 1, the single card written before the monitor
                // started.
                Assert.True(updater.StartDiskMonitor());
                WaitForCount(counts, 1);
                WriteCards(Updatable, NoImage);
                WaitForCount(counts, 2);
                WriteCards(NoImage);
                WaitForCount(counts, 1);

                updater.UnsubscribeFromDiskCountChangedEvent();
                WriteCards(Updatable, NoImage);
                // After unsubscribing, a changed file must produce no report within 500 ms.
                Assert.False(counts.TryTake(out _, 500));
            }
            finally
            {
                // In finally so Deinit runs even when an assert fails.
                updater.Deinit();
            }
            // Keeps the delegate reachable until after Deinit, so the garbage collector cannot
            // reclaim it while the library may still call it.
            GC.KeepAlive(changed);
        }

        [Fact]
        public void DoUpdateReportsStatusThenWritesTheLatestFirmware()
        {
            var messages = new ConcurrentQueue<string>();
            var finished = new BlockingCollection<bool>();
            FirmwareUpdater.StatusChanged_T status = message => messages.Enqueue(message);
            FirmwareUpdater.UpdateFinished_T done = success => finished.Add(success);
            FirmwareUpdater updater = FirmwareUpdater.Instance;
            updater.SubscribeToUpdateStatusEvent(status);
            updater.SubscribeToUpdateFinishedEvent(done);
            WriteCards(NoImage, Updatable);

            // Index 1 is the Updatable card, the second line of the file.
            Assert.True(updater.DoUpdate(1));

            // Waits up to 5 s for the finished event, which comes apart from DoUpdate's return
            // value.
            Assert.True(finished.TryTake(out bool succeeded, 5000));
            Assert.True(succeeded);
            Assert.Contains(messages, message => message.Contains("SN0001") && message.Contains("1.0") && message.Contains("1.1"));
            // After the update the card reports 1.1 as current, so it is latest and has no upgrade
            // left.
            CFX_Disk disk = updater.GetDisk(1).Value;
            Assert.Equal("1.1", disk.firmwareVersion);
            Assert.True(disk.latest);
            Assert.False(disk.upgrades);
            GC.KeepAlive(status);
            GC.KeepAlive(done);
        }

        [Fact]
        public void DoUpdateRefusesACardWithoutImageAndAnIndexOutOfRange()
        {
            WriteCards(NoImage, Updatable);

            // Index 0 is NoImage, which has no compatible image; index 2 is past the two cards.
            Assert.False(FirmwareUpdater.Instance.DoUpdate(0));
            Assert.False(FirmwareUpdater.Instance.DoUpdate(2));
        }

        [Fact]
        public void StatusDescriptionsNameEachStatusAndRejectOthers()
        {
            Assert.Equal("Disk not supported", FirmwareUpdater.getUpdateStatusDescription(FirmwareUpdateStatus.DiskNotSupported));
            Assert.Equal("No compatible firmware images found", FirmwareUpdater.getUpdateStatusDescription(FirmwareUpdateStatus.NoCompatibleImagesFound));
            Assert.Equal("Compatible firmware images found", FirmwareUpdater.getUpdateStatusDescription(FirmwareUpdateStatus.CompatibleImagesFound));
            Assert.Equal("Disk in ROM mode", FirmwareUpdater.getUpdateStatusDescription(FirmwareUpdateStatus.DiskInRomMode));
            Assert.Equal("DiskInRomMode", FirmwareUpdater.getUpdateStatusString(FirmwareUpdateStatus.DiskInRomMode));

            var unknown = (FirmwareUpdateStatus)4;
            // Assert.Throws checks the exact type, so a plain Exception must be thrown;
            // ReloadDisks catches it and shows the number instead.
            Assert.Throws<Exception>(() => FirmwareUpdater.getUpdateStatusDescription(unknown));
            Assert.Null(FirmwareUpdater.getUpdateStatusString(unknown));
        }
    }
}
