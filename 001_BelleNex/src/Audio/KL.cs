using System;
using System.Diagnostics;
using System.IO;

namespace BelleNex.Audio
{
    /// <summary>
    /// Stored as a byte, with MAX as 0 and RMS as 1.
    /// </summary>
    public enum NormalizationMode : byte
    {
        MAX = 0,
        RMS = 1
    }

    public class SoundLevelNormalizer : IFileContentProcessor, IDisposable
    {
        // sound level accepted range
        public static double dBSoundLevelMax = 0, dBSoundLevelMin = -96;

        // data rate range to find stream
        public static uint MaxDataRate = 100000, MinDataRate = 100;

        /// <summary>
        /// Created once, eagerly. Every static property reads and writes this single instance's
        /// fields.
        /// </summary>
        private static readonly SoundLevelNormalizer _instance
            = new SoundLevelNormalizer();

        private static readonly object _lock1 = new object(), _lock2 = new object();

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static IFileContentProcessor Instance
        {
            get { return _instance; }
        }

        #region Managed properties

        /// <summary>
        /// Processing mode for updating files (Maximum, Root Mean Square sound level values).
        /// </summary>
        public static NormalizationMode Mode
        {
            get
            {
                lock (_lock2)
                    return _instance._mode;
            }

            set
            {
                lock (_lock2)
                    _instance._mode = value;
            }
        }

        /// <summary>
        /// Volume normalization level for Sound Leveling in dB.
        /// </summary>
        public static double LevelForMax
        {
            get
            {
                lock (_lock2)
                    return _instance._levelMax;
            }
            set
            {
                // Out-of-range input is clamped rather than rejected, so the stored level is
                // always within -96..0 dB.
                value = truncateLevel(value);
                lock (_lock2)
                    _instance._levelMax = value;
            }
        }

        /// <summary>
        /// Volume normalization level for Sound Checking in dB.
        /// </summary>
        public static double LevelForRms
        {
            get
            {
                lock (_lock2)
                    return (double)_instance._levelRms;
            }
            set
            {
                value = truncateLevel(value);
                lock (_lock2)
                    _instance._levelRms = value;
            }
        }

        /// <summary>
        /// currently volume normalization level for sound leveling in dB
        /// </summary>
        public static double CurrentLevel
        {
            // Mode and level are read under one lock, so a concurrent Mode change cannot pair one
            // mode with the other mode's level.
            get
            {
                lock (_lock2)
                    return _instance._mode == NormalizationMode.MAX ?
                        (double)_instance._levelMax :  (double)_instance._levelRms;
            }
            set
            {
                // The value is clamped before the lock is taken, so the lock covers only the
                // store, and the target depends on the mode at that moment.
                value = truncateLevel(value);
                lock (_lock2)
                {
                    if (_instance._mode == NormalizationMode.MAX)
                        _instance._levelMax = value;
                    else
                        _instance._levelRms = (double)value;
                }
            }
        }

        /// <summary>
        /// additional limit of data rate to find stream
        /// <remarks>
        /// Min = 100 | Max = 100 000.
        /// Value will be changed if it out of range.
        /// </remarks>
        /// </summary>
        public static uint? DataRateLimit
        {
            get
            {
                lock (_lock2)
                    return _instance._dataRateLimit;
            }
            set
            {
                // Null means no extra limit and is stored as is. Other values are clamped into
                // MinDataRate..MaxDataRate, so 50 becomes 100 and 200000 becomes 100000.
                if (value != null)
                {
                    if (value < MinDataRate)
                    {
                        Debug.Assert(true);
                        value = MinDataRate;
                    }
                    else if (value > MaxDataRate)
                    {
                        Debug.Assert(true);
                        value = MaxDataRate;
                    }
                }
                lock (_lock2)
                    _instance._dataRateLimit = value;
            }
        }

        #endregion

        #region Native engine wrappers

        /// <summary>
        /// Create normalizer engine ready to work.
        /// </summary>
        public static void InitializeProcessor()
        {
            // _lock1 keeps engine creation and destruction from overlapping. It is separate from
            // _lock2, so property reads and writes are not blocked while the engine starts or
            // stops.
            lock (_lock1)
                global::Module1.kx(global::Module1.lr());
        }

        /// <summary>
        /// Destroy normalizer engine
        /// </summary>
        public static void FinalizeProcessor()
        {
            lock (_lock1)
                global::Module1.lq();
        }
        #endregion

        #region private members

        /// <summary>
        /// Defaults are a 0 dB target for MAX, -25 dB for RMS, no data rate limit, and RMS as the
        /// active mode.
        /// </summary>
        private double _levelMax = 0, _levelRms = -25;
        private uint? _dataRateLimit = null;
        private NormalizationMode _mode = NormalizationMode.RMS;
        #endregion

        /// <summary>
        /// Block creation of not singleton object
        /// </summary>
        private SoundLevelNormalizer()
        {
        }

        private void release()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clamps a level into dBSoundLevelMin..dBSoundLevelMax, so -120 becomes -96 and 3 becomes
        /// 0. In debug builds an out-of-range value also trips the assertion.
        /// </summary>
        private static double truncateLevel(double value)
        {
            if (value < dBSoundLevelMin)
            {
                Debug.Assert(false);
                return dBSoundLevelMin;
            }
            else if (value > dBSoundLevelMax)
            {
                Debug.Assert(false);
                return dBSoundLevelMax;
            }
            return value;
        }

        private static string makeSLIniFilePath(string fileName)
        {
            // Replaces the existing extension, or appends one if there is none, so "song.mp3"
            // gives "song.SLIni".
            return Path.ChangeExtension(fileName, ".SLIni");
        }
    }
}
