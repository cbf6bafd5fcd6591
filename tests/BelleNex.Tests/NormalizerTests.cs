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
        /// a 997 Hz sine on one channel is 3.01 dB below its peak (ITU-R BS.1770).
        /// </summary>
        private static double Level(SoundNormalizationMode mode, short[] samples)
        {
            double peak = 20 * Math.Log10(samples.Max(s => Math.Abs((double)s)) / 32768);
            double rms = 10 * Math.Log10(samples.Average(s => (double)s * s) / (32768.0 * 32768));
            return mode == SoundNormalizationMode.RmsMode ? rms : mode == SoundNormalizationMode.PeakMode ? peak : peak - 3.01;
        }

        [Theory]
        [InlineData(SoundNormalizationMode.PeakMode, -3)]
        [InlineData(SoundNormalizationMode.RmsMode, -20)]
        [InlineData(SoundNormalizationMode.BS1770_3, -23)]
        public void WatchedFileComesOutAtTheFolderLevel(SoundNormalizationMode mode, double level)
        {
            string wav = WriteWav(Path.Combine(Dir("in"), "sine.wav"), 0.5, 3);
            FolderSettings settings = new FolderSettings { FolderPath = Path.GetDirectoryName(wav), SoundNormalizationMode = mode };
            if (mode == SoundNormalizationMode.BS1770_3)
                settings.SoundLevelBS1770 = level;
            else
                settings.SoundLevel = level;
            ProcessingFolder folder = Scaner.AddNewFolder(settings);
            Scaner.StartProcessing();
            WaitFor(() => folder.ProcessedFileCount == 1);

            Assert.InRange(Level(mode, ReadSamples(wav)), level - 0.1, level + 0.1);
            Assert.Contains("Target=" + level.ToString("0.00"), File.ReadAllText(Path.ChangeExtension(wav, ".SLIni")));
        }
    }
}
