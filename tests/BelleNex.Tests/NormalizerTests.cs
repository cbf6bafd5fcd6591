/*
 * Feeds generated sine WAV files through the watcher and checks the audio written back. It checks
 * that each normalization mode reaches the folder's target level and that the .SLIni file records
 * the target and blocks a second pass until the file changes. It also checks that unsupported
 * inputs are logged with a key and left alone, and that stopping in the middle of a file keeps the
 * original bytes.
 */
using System;
using System.IO;
using System.Linq;
using BelleNex.Audio;
using Xunit;

namespace BelleNex.Tests
{
    public class NormalizerTests : WatchTest
    {
        /// <summary>
        /// The level of a sine of the given samples: its peak, its RMS, or its loudness, which for
        /// a 997 Hz sine on each channel is 3.01 dB below its peak, plus the sum of the channel
        /// weights in dB (ITU-R BS.1770; 5.1: 1 for L, R, C, 0 for LFE, 1.41 for the surrounds).
        /// </summary>
        private static double Level(SoundNormalizationMode mode, short[] samples, int channels)
        {
            // Example for amplitude 0.5: the largest sample is 16384, giving 20·log10(0.5) ≈ -6.02
            // dB, and the RMS of the same sine is about -9.03 dB.
            double peak = 20 * Math.Log10(samples.Max(s => Math.Abs((double)s)) / 32768);
            double rms = 10 * Math.Log10(samples.Average(s => (double)s * s) / (32768.0 * 32768));
            // For 5.1 the added term is 10·log10(5.82) ≈ 7.65 dB. For mono it is 10·log10(1) = 0.
            double loudness = peak - 3.01 + 10 * Math.Log10(channels == 6 ? 3 + 2 * 1.41 : channels);
            return mode == SoundNormalizationMode.RmsMode ? rms : mode == SoundNormalizationMode.PeakMode ? peak : loudness;
        }

        [Theory]
        [InlineData(SoundNormalizationMode.PeakMode, -3)]
        [InlineData(SoundNormalizationMode.RmsMode, -20)]
        [InlineData(SoundNormalizationMode.BS1770_3, -23)]
        [InlineData(SoundNormalizationMode.BS1770_3, -23, 0xFFFE, 6)]
        public void WatchedFileComesOutAtTheFolderLevel(SoundNormalizationMode mode, double level, int formatTag = 1, int channels = 1)
        {
            // A 3-second sine at amplitude 0.5. The 0xFFFE case with six channels writes the
            // extensible header.
            string wav = WriteWav(Path.Combine(Dir("in"), "sine.wav"), 0.5, 3, channels: channels, formatTag: formatTag);
            FolderSettings settings = new FolderSettings { FolderPath = Path.GetDirectoryName(wav), SoundNormalizationMode = mode };
            // BS1770_3 takes its target from SoundLevelBS1770, and the other modes take theirs
            // from SoundLevel.
            if (mode == SoundNormalizationMode.BS1770_3)
                settings.SoundLevelBS1770 = level;
            else
                settings.SoundLevel = level;
            ProcessingFolder folder = Scaner.AddNewFolder(settings);
            Scaner.StartProcessing();
            WaitFor(() => Log.FileEntries(wav).Count == 1);

            Assert.Equal(1, folder.ProcessedFileCount);
            // Reads the processed samples back and accepts the result within ±0.1 dB of the
            // target.
            Assert.InRange(Level(mode, ReadSamples(wav), channels), level - 0.1, level + 0.1);
            // For example, a target of -23 must appear as "Target=-23.00", formatted with the
            // current culture.
            Assert.Contains("Target=" + level.ToString("0.00"), File.ReadAllText(Path.ChangeExtension(wav, ".SLIni")));
        }
    
        [Fact]
        public void SLIniKeepsASecondPassOffUntilTheFileChanges()
        {
            string wav = WriteWav(Path.Combine(Dir("in"), "a.wav"));
            ProcessingFolder folder = Add(Path.GetDirectoryName(wav));
            Scaner.StartProcessing();
            WaitFor(() => folder.ProcessedFileCount == 1);
            // Keeps the processed bytes. The sleep spans several rescans, after which the file
            // must be unchanged with a single log entry.
            byte[] done = File.ReadAllBytes(wav);
            System.Threading.Thread.Sleep(500);
            Assert.Single(Log.FileEntries(wav));
            Assert.Equal(done, File.ReadAllBytes(wav));

            // Rewriting the file at amplitude 0.25 changes it, so it no longer matches its .SLIni
            // and a second pass runs.
            WriteWav(wav, 0.25);
            WaitFor(() => Log.FileEntries(wav).Count == 2);
            Assert.Equal(2, folder.ProcessedFileCount);
        }

        [Fact]
        public void FilesThatCantBeNormalizedAreLoggedByKeyAndNotCounted()
        {
            string dir = Dir("in");
            // Pairs each input with the key its log entry must hold. The inputs are a float format
            // tag, an 8-bit header over 16-bit data, silence, plain text, and a normal sine in a
            // folder limited to a data rate of 100.
            var expected = new[]
            {
                Tuple.Create(WriteWav(Path.Combine(dir, "float.wav"), formatTag: 3), "COMPRESSED"),
                Tuple.Create(WriteWav(Path.Combine(dir, "eight.wav"), bits: 8), "NOTSUPPORTED"),
                Tuple.Create(WriteWav(Path.Combine(dir, "silent.wav"), 0), "NOSOUND"),
                Tuple.Create(Path.Combine(dir, "text.wav"), "INVALID"),
                Tuple.Create(WriteWav(Path.Combine(Dir("limited"), "loud.wav")), "NOSOUND"),
            };
            // text.wav is not written by WriteWav, so its content is created here after the tuple
            // names it.
            File.WriteAllText(expected[3].Item1, "not a wave file");
            ProcessingFolder folder = Add(dir);
            ProcessingFolder limited = Scaner.AddNewFolder(new FolderSettings
            {
                FolderPath = Path.Combine(Root, "limited"),
                LimitDataRate = true,
                DataRateLimit = 100
            });
            Scaner.StartProcessing();
            WaitFor(() => expected.All(e => Log.FileEntries(e.Item1).Count > 0));

            foreach (var e in expected)
            {
                // Single also proves each file was tried only once.
                var entry = Log.FileEntries(e.Item1).Single();
                Assert.Equal(LogEventType.Information, entry.Item1);
                // The key must stand on a line of its own inside the message.
                Assert.Contains(Environment.NewLine + e.Item2 + Environment.NewLine, entry.Item2);
                Assert.False(File.Exists(Path.ChangeExtension(e.Item1, ".SLIni")));
            }
            Assert.Equal(0, folder.ProcessedFileCount + limited.ProcessedFileCount);
        }

        [Fact]
        public void StopInTheMiddleOfAFileLeavesItAsItWas()
        {
            // A 120-second file keeps processing running long enough to stop it once progress is
            // above 0.
            string wav = WriteWav(Path.Combine(Dir("in"), "long.wav"), 0.5, 120);
            byte[] before = File.ReadAllBytes(wav);
            ProcessingFolder folder = Add(Path.GetDirectoryName(wav));
            Scaner.StartProcessing();
            WaitFor(() => folder.FileProcessingProgress > 0);
            Scaner.StopProcessing();

            Assert.Equal(0, folder.ProcessedFileCount);
            Assert.Equal(before, File.ReadAllBytes(wav));
            // Only the original file remains: no .SLIni and no other file is left beside it.
            Assert.Equal(new[] { wav }, Directory.GetFiles(Path.GetDirectoryName(wav)));
        }
    }
}
