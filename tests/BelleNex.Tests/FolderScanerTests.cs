/*
 * Runs the singleton folder scanner end to end. Each test writes WAV files under its own temp
 * root, registers folders, starts the background worker, and then polls the shared log or the
 * folder counters until the expected state appears. A file counts as handled when the log holds an
 * entry naming it. A normalized file also gets an .SLIni file beside it. The scanner and logger
 * are shared statics, so the tests run one at a time and rely on WatchTest.Dispose to stop the
 * worker and remove every folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BelleNex.Tests
{
    public class FolderScanerTests : WatchTest
    {
        [Fact]
        public void AddedFoldersFilesAreFoundAndProcessedByScanDepth()
        {
            // The deep folder gets a.wav plus sub/b.WAV, whose upper-case extension must still be
            // picked up. The flat folder gets c.wav.
            string deep = Dir("deep"), flat = Dir("flat");
            string[] done =
            {
                WriteWav(Path.Combine(deep, "a.wav")),
                WriteWav(Path.Combine(Dir("deep/sub"), "b.WAV")),
                WriteWav(Path.Combine(flat, "c.wav")),
            };
            // d.wav sits in a sub-folder of a flat folder, so it must never be processed.
            string skipped = WriteWav(Path.Combine(Dir("flat/sub"), "d.wav"));
            // A non-WAV file in a deep folder must not count, so FileCount for deep stays 2.
            File.WriteAllText(Path.Combine(deep, "notes.txt"), "x");
            ProcessingFolder deepFolder = Add(deep), flatFolder = Add(flat, deep: false);
            Scaner.StartProcessing();
            // Waits until each file has exactly one log entry, which is one ProcessFile call.
            WaitFor(() => done.All(f => Log.FileEntries(f).Count == 1));
            // With a 100 ms scan step this covers a few more rescans, so the asserts below also
            // catch a file handled twice or counters that drift.
            Thread.Sleep(300);

            Assert.Equal(2, deepFolder.ProcessedFileCount);
            Assert.Equal(1, flatFolder.ProcessedFileCount);
            Assert.Equal(2, deepFolder.FileCount);
            Assert.Equal(1, flatFolder.FileCount);
            Assert.All(done, f => Assert.True(File.Exists(Path.ChangeExtension(f, ".SLIni"))));
            Assert.False(File.Exists(Path.ChangeExtension(skipped, ".SLIni")));
        }

        [Fact]
        public void CheckAddRefusesSameParentAndChildFolders()
        {
            ProcessingFolder deep = Add(Dir("a")), flat = Add(Dir("f"), deep: false);
            ProcessingFolder conflict;

            // "A" differs from the registered "a" only by case, and CheckAdd still reports it as
            // already there, returning that folder as the conflict.
            Assert.Equal(AddFolderResult.AlreadyExist, Scaner.CheckAdd(FSPath.CreateFolderPath(Path.Combine(Root, "A")), FolderProcessingMode.Flat, out conflict));
            Assert.Same(deep, conflict);
            // A path below a deep folder is refused as ParentExist even when it is asked for in
            // flat mode.
            Assert.Equal(AddFolderResult.ParentExist, Scaner.CheckAdd(FSPath.CreateFolderPath(Path.Combine(Root, "a", "b")), FolderProcessingMode.Flat, out conflict));
            // The root holds both registered folders. As a deep folder it would cover them
            // (ChildExist), but as a flat folder it is accepted.
            Assert.Equal(AddFolderResult.ChildExist, Scaner.CheckAdd(FSPath.CreateFolderPath(Root), FolderProcessingMode.Deep, out conflict));
            Assert.Equal(AddFolderResult.NewFolder, Scaner.CheckAdd(FSPath.CreateFolderPath(Root), FolderProcessingMode.Flat, out conflict));
            // f/g is accepted because its parent f is flat and does not reach into sub-folders,
            // and no conflict is returned.
            Assert.Equal(AddFolderResult.NewFolder, Scaner.CheckAdd(FSPath.CreateFolderPath(Path.Combine(Root, "f", "g")), FolderProcessingMode.Deep, out conflict));
            Assert.Null(conflict);
        }

        [Fact]
        public void FolderRemovedWhileMonitoringDropsItsEntriesAndTheWorkerGoesOn()
        {
            string kept = Dir("kept");
            WriteWav(Path.Combine(kept, "a.wav"));
            WriteWav(Path.Combine(Dir("gone"), "b.wav"));
            // Path.Combine is used here because Dir("gone") has already created the folder.
            ProcessingFolder keptFolder = Add(kept), gone = Add(Path.Combine(Root, "gone"));
            Scaner.StartProcessing();
            WaitFor(() => keptFolder.ProcessedFileCount == 1 && gone.ProcessedFileCount == 1);

            // After removal the folder leaves FoldersList, both counters drop to 0, and
            // StartProcessing refuses it by returning false.
            Scaner.RemoveFolder(gone);
            Assert.DoesNotContain(gone, Scaner.FoldersList);
            Assert.Equal(0, gone.FileCount);
            Assert.Equal(0, gone.ProcessedFileCount);
            Assert.False(Scaner.StartProcessing(gone));

            // The worker must keep running after the removal: a new file in the kept folder gets
            // processed, and the state stays Working.
            WriteWav(Path.Combine(kept, "c.wav"));
            WaitFor(() => keptFolder.ProcessedFileCount == 2);
            Assert.Equal(ProcessingState.Working, Scaner.ScanProcessState);
        }

        [Fact]
        public void ProcessAgainTakesEveryFileEvenThoseDone()
        {
            // A one-minute scan step keeps the regular rescan out of the way, so the second log
            // entry can only come from StartProcessing(folder).
            Scaner.ScanStepTimeout = TimeSpan.FromMinutes(1);
            string wav = WriteWav(Path.Combine(Dir("in"), "a.wav"));
            ProcessingFolder folder = Add(Path.GetDirectoryName(wav));
            Scaner.StartProcessing();
            // Waits until the file is counted and CurrentFileName reads "...", which these tests
            // treat as the worker being idle between files.
            WaitFor(() => folder.ProcessedFileCount == 1 && Scaner.CurrentFileName == "...");

            Assert.True(Scaner.StartProcessing(folder));
            WaitFor(() => Log.FileEntries(wav).Count == 2);
            Assert.Equal(2, folder.ProcessedFileCount);
        }

        [Fact]
        public void StartAndStopMonitoring()
        {
            // Remembers the log length so that only the entries of this start and stop are
            // compared.
            int logged = Log.Entries.Count;
            Scaner.StartProcessing();
            WaitFor(() => Scaner.ScanProcessState == ProcessingState.Working);
            Assert.True(Scaner.ProcessingStarted);

            Scaner.StopProcessing();
            Assert.Equal(ProcessingState.Stoped, Scaner.ScanProcessState);
            Assert.False(Scaner.ProcessingStarted);
            Assert.Equal(new[] { "StartingMonitor", "MonitorStarted", "MonitorFinished" },
                Log.Entries.Skip(logged).Select(e => e.Item2));
        }

        [Fact]
        public void FileSelectionModeDrainsAFolderOrTakesTheFoldersInTurn()
        {
            // A one-minute scan step means only the first scan and the explicit StartProcessing
            // calls queue files.
            Scaner.ScanStepTimeout = TimeSpan.FromMinutes(1);
            string[] a = { WriteWav(Path.Combine(Dir("a"), "1.wav")), WriteWav(Path.Combine(Root, "a", "2.wav")) };
            string[] b = { WriteWav(Path.Combine(Dir("b"), "1.wav")), WriteWav(Path.Combine(Root, "b", "2.wav")) };
            ProcessingFolder fa = Add(Path.Combine(Root, "a")), fb = Add(Path.Combine(Root, "b"));
            // order maps each log entry to the file it names, matching "File: " + path + newline
            // as TestLogger.FileEntries does, and returns that file's folder name ("a" or "b") in
            // log order.
            Func<string[]> order = () => Log.Entries.Select(e => a.Concat(b).FirstOrDefault(f => e.Item2.Contains("File: " + f + Environment.NewLine)))
                .Where(f => f != null).Select(f => Path.GetFileName(Path.GetDirectoryName(f))).ToArray();

            Scaner.StartProcessing();
            WaitFor(() => order().Length == 4);
            // In Folders mode the worker drains folder a before it starts on b.
            Assert.Equal(new[] { "a", "a", "b", "b" }, order());

            Scaner.StopProcessing();
            // The selection mode is changed while the worker is stopped, and the next start uses
            // it.
            Scaner.FileSelectionMode = FileSelectionMode.Files;
            Scaner.StartProcessing();
            WaitFor(() => Scaner.CurrentFileName == "...");
            // Queues both folders again, adding four more entries.
            Scaner.StartProcessing(fa);
            Scaner.StartProcessing(fb);
            WaitFor(() => order().Length == 8);
            string[] files = order();
            // For i = 5, 6 and 7, files[i] must differ from files[i - 1]. So entries five to eight
            // alternate between folders, for example a, b, a, b.
            Assert.All(new[] { 5, 6, 7 }, i => Assert.NotEqual(files[i - 1], files[i]));
        }

        [Fact]
        public void ProcessedCountStaysTheNumberOfFilesDoneOverRescans()
        {
            string dir = Dir("in");
            for (int i = 0; i < 3; i++)
                WriteWav(Path.Combine(dir, i + ".wav"));
            ProcessingFolder folder = Add(dir);
            Scaner.StartProcessing();
            WaitFor(() => folder.ProcessedFileCount == 3);
            // This spans several 100 ms rescans. The count must stay at 3, so rescanning finished
            // files never adds to it.
            Thread.Sleep(600);
            Assert.Equal(3, folder.ProcessedFileCount);
        }

        [Fact]
        public void FileChangedDuringTheWaitIsSkippedThisRound()
        {
            // With a 600 ms wait per file, appending 16 bytes 200 ms after the file becomes
            // current changes it during the wait.
            Scaner.FileProcessingTimeout = TimeSpan.FromMilliseconds(600);
            string wav = WriteWav(Path.Combine(Dir("in"), "a.wav"));
            ProcessingFolder folder = Add(Path.GetDirectoryName(wav));
            Scaner.StartProcessing();
            WaitFor(() => Scaner.CurrentFileName == wav);
            Thread.Sleep(200);
            using (FileStream stream = new FileStream(wav, FileMode.Append))
                stream.Write(new byte[16], 0, 16);
            WaitFor(() => Log.FileEntries(wav).Any(e => e.Item2.Contains("Target")));

            // The first entry has no "Target", so that round skipped the file. A later round
            // normalizes it, giving two entries but a count of 1.
            Assert.Equal(2, Log.FileEntries(wav).Count);
            Assert.DoesNotContain("Target", Log.FileEntries(wav)[0].Item2);
            Assert.Equal(1, folder.ProcessedFileCount);
        }
    }
}
