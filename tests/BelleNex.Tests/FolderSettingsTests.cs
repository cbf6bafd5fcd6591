/*
 * Checks FolderSettings in two roles. As an IDataErrorInfo source, per-field errors decide
 * IsValid, and typed values change only when their strings parse. As an editable copy,
 * ApplySettings moves the edited values back onto the owning ProcessingFolder.
 */
using System.ComponentModel;
using System.IO;
using BelleNex.Audio;
using Xunit;

namespace BelleNex.Tests
{
    public class FolderSettingsTests : WatchTest
    {
        [Fact]
        public void FieldErrorsDecideIsValid()
        {
            // A new settings object has no folder path, so it is invalid, and the error is
            // reported under FolderPath.
            FolderSettings settings = new FolderSettings();
            IDataErrorInfo errors = settings;
            Assert.False(settings.IsValid);
            Assert.NotNull(errors["FolderPath"]);

            settings.FolderPath = Path.Combine(Root, "missing");
            // EnsureIsValid also needs the folder to exist on disk: it returns false until the
            // directory is created.
            Assert.False(settings.EnsureIsValid());
            Directory.CreateDirectory(settings.FolderPath);
            Assert.True(settings.EnsureIsValid());

            // A bad rate string does not matter while LimitDataRate is off. DataRateLimit stays
            // null, and the settings remain valid.
            settings.DataRateLimitString = "abc";
            Assert.True(settings.IsValid);
            Assert.Null(settings.DataRateLimit);
            settings.LimitDataRate = true;
            // Once the limit is on, the same string makes the settings invalid, with the error
            // reported under DataRateLimitString.
            Assert.False(settings.IsValid);
            Assert.NotNull(errors["DataRateLimitString"]);
            settings.DataRateLimitString = "128";
            Assert.True(settings.IsValid);
            Assert.Equal(128u, settings.DataRateLimit);

            // "5" is refused, the error is reported under SoundLevel, and SoundLevel keeps -12.
            // "-6" is accepted and becomes the new level.
            settings.SoundLevel = -12;
            settings.SoundLevelString = "5";
            Assert.False(settings.IsValid);
            Assert.NotNull(errors["SoundLevel"]);
            Assert.Equal(-12, settings.SoundLevel);
            settings.SoundLevelString = "-6";
            Assert.True(settings.IsValid);
            Assert.Equal(-6, settings.SoundLevel);
        }

        [Fact]
        public void EditedCopyKeepsEverySettingAndOkAppliesThem()
        {
            ProcessingFolder folder = Scaner.AddNewFolder(new FolderSettings
            {
                FolderPath = Dir("in"),
                SoundNormalizationMode = SoundNormalizationMode.RmsMode,
                LimitDataRate = true,
                DataRateLimit = 320,
                SoundLevelBS1770 = -20,
                Priority = 2
            });

            // The copy constructor keeps every value and sets Owner to the folder the settings
            // came from.
            FolderSettings edited = new FolderSettings(folder.Settings);
            Assert.Equal(SoundNormalizationMode.RmsMode, edited.SoundNormalizationMode);
            Assert.Equal(-20, edited.SoundLevelBS1770);
            Assert.Equal(2u, edited.Priority);
            Assert.Same(folder, edited.Owner);

            edited.LimitDataRate = false;
            edited.SoundLevelBS1770 = -16;
            edited.Priority = 5;
            // ScanDeep = false shows up as FolderProcessingMode.Flat after ApplySettings, and the
            // normalization mode, which was not touched, survives.
            edited.ScanDeep = false;
            folder.ApplySettings(edited);
            Assert.False(folder.Settings.LimitDataRate);
            Assert.Equal(-16, folder.Settings.SoundLevelBS1770);
            Assert.Equal(5u, folder.Settings.Priority);
            Assert.Equal(FolderProcessingMode.Flat, folder.Settings.ProcessingMode);
            Assert.Equal(SoundNormalizationMode.RmsMode, folder.Settings.SoundNormalizationMode);
        }
    }
}
