/*
 * Shared harness for the scanner tests. TestLogger captures what the scanner logs. WatchTest sets
 * up the singleton FolderScaner with short timeouts, gives each test a fresh temp root, and
 * removes everything afterwards. Its helpers write and read minimal WAV files. Parallel runs are
 * off because every test drives the same FolderScaner.Instance and one static log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelleNex;
using BelleNex.Audio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelleNex.Tests
{
    /// <summary>
    /// Keeps the log entries that the folder watcher writes.
    /// </summary>
    public sealed class TestLogger : ILogger
    {
        /// <summary>
        /// The list also serves as the lock, because the worker thread appends while the test
        /// thread reads.
        /// </summary>
        private readonly List<Tuple<LogEventType, string>> _entries = new List<Tuple<LogEventType, string>>();

        public void WriteEntry(LogEventType eventType, string message)
        {
            WriteEntry(eventType, message, null);
        }

        public void WriteEntry(LogEventType eventType, string message, Exception exception)
        {
            lock (_entries)
                _entries.Add(Tuple.Create(eventType, message ?? exception.Message));
        }

        public List<Tuple<LogEventType, string>> Entries
        {
            // Returns a copy, so callers can enumerate it while the worker keeps writing.
            get { lock (_entries) return _entries.ToList(); }
        }

        /// <summary>
        /// The entries of each ProcessFile call for this file.
        /// </summary>
        public List<Tuple<LogEventType, string>> FileEntries(string path)
        {
            // The "File: " prefix and the trailing newline keep a path from matching a longer path
            // that merely contains it.
            return Entries.Where(e => e.Item2.Contains("File: " + path + Environment.NewLine)).ToList();
        }
    }

    /// <summary>
    /// Drives FolderScaner as App and MainWindow do, with short timeouts, in a folder of its own
    /// for each test; everything is stopped and removed again after the test.
    /// </summary>
    public abstract class WatchTest : IDisposable
    {
        public static readonly TestLogger Log = new TestLogger();
        protected static FolderScaner Scaner { get { return FolderScaner.Instance; } }
        protected readonly string Root;

        static WatchTest()
        {
            // The static constructor sets the logger once, before any test runs.
            FolderScaner.Logger = Log;
        }

        protected WatchTest()
        {
            // These values are reset for every test because the singleton keeps whatever an
            // earlier test set, such as a one-minute scan step.
            Scaner.ScanStepTimeout = TimeSpan.FromMilliseconds(100);
            Scaner.FileProcessingTimeout = TimeSpan.FromMilliseconds(10);
            Scaner.FileSelectionMode = FileSelectionMode.Folders;
            Root = Path.Combine(Path.GetTempPath(), "bellenex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public void Dispose()
        {
            // Stops first so the worker does not touch files while they are deleted. ToList takes
            // a copy because RemoveFolder changes FoldersList.
            Scaner.StopProcessing();
            foreach (ProcessingFolder folder in Scaner.FoldersList.ToList())
                Scaner.RemoveFolder(folder);
            Directory.Delete(Root, true);
        }

        protected string Dir(string name)
        {
            // Creates missing parents too, so "deep/sub" works, and returns the full path.
            return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        }

        protected static ProcessingFolder Add(string path, bool deep = true,
            SoundNormalizationMode mode = SoundNormalizationMode.PeakMode, double level = -1)
        {
            return Scaner.AddNewFolder(new FolderSettings
            {
                FolderPath = path,
                ScanDeep = deep,
                SoundNormalizationMode = mode,
                SoundLevel = level
            });
        }

        protected static void WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            // Polls every 5 ms and fails the test with "timed out" after 20 s by default.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// A sine of the given peak amplitude (0 gives silence) as a WAV file; the header may name
        /// another format tag or sample size, the samples are always 16-bit. A tag of 0xFFFE
        /// writes the extensible fmt chunk with PCM as its sub-format.
        /// </summary>
        public static string WriteWav(string path, double amplitude = 0.5, double seconds = 1,
            int sampleRate = 48000, int channels = 1, int formatTag = 1, int bits = 16)
        {
            // For example, 48000 Hz for 1 s gives 48000 frames.
            int frames = (int)(sampleRate * seconds);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray());
                int fmtSize = formatTag == 0xFFFE ? 40 : 16;
                // The RIFF size counts "WAVE", the fmt chunk and the data chunk. For 1 s of mono
                // audio: 20 + 16 + 96000 = 96036.
                w.Write(20 + fmtSize + frames * channels * 2);
                w.Write("WAVEfmt ".ToCharArray());
                w.Write(fmtSize);
                w.Write((short)formatTag);
                w.Write((short)channels);
                w.Write(sampleRate);
                // The byte rate and block align follow the bits given for the header, but the data
                // is always 2 bytes per sample, so bits: 8 writes a header that disagrees with its
                // data.
                w.Write(sampleRate * channels * bits / 8);
                w.Write((short)(channels * bits / 8));
                w.Write((short)bits);
                if (fmtSize == 40)
                {
                    // The extensible part writes an extension size of 22, the valid bits, a zero
                    // channel mask and the sub-format GUID.
                    w.Write((short)22);
                    w.Write((short)bits);
                    w.Write(0);
                    w.Write(Guid.Parse("00000001-0000-0010-8000-00aa00389b71").ToByteArray());
                }
                w.Write("data".ToCharArray());
                w.Write(frames * channels * 2);
                for (int i = 0; i < frames; i++)
                    for (int c = 0; c < channels; c++)
                        w.Write((short)Math.Round(32767 * amplitude * Math.Sin(2 * Math.PI * 997 * i / sampleRate)));
            }
            return path;
        }

        public static short[] ReadSamples(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The data starts at 12 (RIFF header) + 8 (fmt chunk header) + fmt size + 8 (data
            // chunk header). That is 44 for a 16-byte fmt chunk and 68 for a 40-byte one.
            int start = 28 + bytes[16];
            // An odd trailing byte is dropped.
            short[] samples = new short[(bytes.Length - start) / 2];
            Buffer.BlockCopy(bytes, start, samples, 0, samples.Length * 2);
            return samples;
        }
    }
}
