using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace BelleNex.Audio
{
    /// <summary>
    /// Stored as a byte, with MAX as 0, RMS as 1 and BS1770_3 (loudness in LUFS) as 2.
    /// </summary>
    public enum NormalizationMode : byte
    {
        MAX = 0,
        RMS = 1,
        BS1770_3 = 2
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

        private static readonly object _engineLock = new object(), _settingsLock = new object();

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
                lock (_settingsLock)
                    return _instance._mode;
            }

            set
            {
                lock (_settingsLock)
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
                lock (_settingsLock)
                    return _instance._levelMax;
            }
            set
            {
                // Out-of-range input is clamped rather than rejected, so the stored level is
                // always within -96..0 dB.
                value = truncateLevel(value);
                lock (_settingsLock)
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
                lock (_settingsLock)
                    return _instance._levelRms;
            }
            set
            {
                value = truncateLevel(value);
                lock (_settingsLock)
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
                lock (_settingsLock)
                    return _instance._mode == NormalizationMode.MAX ?
                        _instance._levelMax : _instance._levelRms;
            }
            set
            {
                // The value is clamped before the lock is taken, so the lock covers only the
                // store, and the target depends on the mode at that moment.
                value = truncateLevel(value);
                lock (_settingsLock)
                {
                    if (_instance._mode == NormalizationMode.MAX)
                        _instance._levelMax = value;
                    else
                        _instance._levelRms = value;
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
                lock (_settingsLock)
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
                lock (_settingsLock)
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
            // _engineLock keeps engine creation and destruction from overlapping. It is separate
            // from _settingsLock, so property reads and writes are not blocked while the engine
            // starts or stops.
            lock (_engineLock)
                global::Module1.kx(global::Module1.lr());
        }

        /// <summary>
        /// Destroy normalizer engine
        /// </summary>
        public static void FinalizeProcessor()
        {
            lock (_engineLock)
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

        #region IFileContentProcessor

        public bool IsFileSuitable(TextWriter writer, string fullName, string extension, ILogger logger)
        {
            return string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A file is done while its .SLIni is not older than it.
        /// </summary>
        public bool CheckFileForProcessing(TextWriter writer, string fullName, string extension, ILogger logger)
        {
            FileInfo slIni = new FileInfo(makeSLIniFilePath(fullName));
            return !slIni.Exists || slIni.LastWriteTimeUtc < File.GetLastWriteTimeUtc(fullName);
        }

        /// <summary>
        /// Checks the file, then measures and rewrites it on a thread of its own with the mode and
        /// level in force now.
        /// </summary>
        public object Start(TextWriter writer, string fullName)
        {
            Job job = new Job(fullName);
            uint? limit = DataRateLimit;
            if ((limit != null && job.AvgBytesPerSec * 8 / 1000 > limit) || !job.HasSound())
            {
                throw new FileProcessingException("NOSOUND");
            }
            lock (_settingsLock)
            {
                job.Mode = Mode;
                job.Target = CurrentLevel;
            }
            job.Thread = new Thread(job.Run) { IsBackground = true };
            job.Thread.Start();
            return job;
        }

        /// <summary>
        /// True while the work goes on, or with the error met in it as the message.
        /// </summary>
        public bool GetProgress(TextWriter writer, object context, out byte progress, out string message)
        {
            Job job = (Job)context;
            bool working = job.Thread.IsAlive;
            message = job.Error;
            progress = (byte)(job.Done * 100 / (2 * job.DataLength));
            return working || message != null;
        }

        /// <summary>
        /// Ends the work and waits for it; the file stays as it was unless it was replaced already.
        /// </summary>
        public void Stop(TextWriter writer, object context)
        {
            Job job = (Job)context;
            job.Stopped = true;
            job.Thread.Join();
        }

        /// <summary>
        /// With WriteLastEntry the result is written to the .SLIni beside the file and to the log.
        /// </summary>
        public void Close(TextWriter writer, object context, WriteLogMode mode)
        {
            Job job = context as Job;
            if (job == null)
            {
                return;
            }
            Stop(writer, job);
            if (mode == WriteLogMode.WriteLastEntry)
            {
                string line = string.Format(CultureInfo.InvariantCulture,
                    "Mode={0}; Target={1:0.00}; Measured={2:0.00}; Gain={3:0.00}",
                    job.Mode, job.Target, job.Measured, job.Target - job.Measured);
                File.WriteAllText(makeSLIniFilePath(job.Path), line + Environment.NewLine);
                writer.WriteLine(line);
            }
        }

        #endregion

        /// <summary>
        /// One 16-bit PCM WAV file: its format, read when created, and the work on it.
        /// </summary>
        private sealed class Job
        {
            public readonly string Path;
            public readonly int Channels, SampleRate;
            public readonly uint AvgBytesPerSec;
            public readonly long DataOffset, DataLength;
            public NormalizationMode Mode;
            public double Target, Measured;
            public Thread Thread;
            public volatile bool Stopped;
            public volatile string Error;
            private long _done;

            public long Done
            {
                get { return Interlocked.Read(ref _done); }
            }

            public Job(string path)
            {
                Path = path;
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    Stream stream = reader.BaseStream;
                    string riff = Encoding.ASCII.GetString(reader.ReadBytes(12));
                    if (riff.Length < 12 || !riff.StartsWith("RIFF") || !riff.EndsWith("WAVE"))
                    {
                        throw new FileProcessingException("INVALID");
                    }
                    int formatTag = -1, bits = 0;
                    while (stream.Length - stream.Position >= 8)
                    {
                        string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        long size = reader.ReadUInt32();
                        long next = stream.Position + size + (size & 1);
                        if (id == "fmt " && size >= 16)
                        {
                            formatTag = reader.ReadUInt16();
                            Channels = reader.ReadUInt16();
                            SampleRate = (int)reader.ReadUInt32();
                            AvgBytesPerSec = reader.ReadUInt32();
                            reader.ReadUInt16();
                            bits = reader.ReadUInt16();
                            if (formatTag == 0xFFFE && size >= 40)
                            {
                                // WAVE_FORMAT_EXTENSIBLE: after cbSize, valid bits and channel
                                // mask, the sub-format GUID begins with the format code.
                                reader.ReadBytes(8);
                                formatTag = reader.ReadUInt16();
                            }
                        }
                        else if (id == "data")
                        {
                            DataOffset = stream.Position;
                            DataLength = Math.Min(size, stream.Length - DataOffset);
                            break;
                        }
                        stream.Position = next;
                    }
                    if (formatTag < 0 || Channels == 0 || SampleRate <= 0)
                    {
                        throw new FileProcessingException("INVALID");
                    }
                    if (formatTag != 1)
                    {
                        throw new FileProcessingException("COMPRESSED");
                    }
                    if (bits != 16)
                    {
                        throw new FileProcessingException("NOTSUPPORTED");
                    }
                    DataLength -= DataLength % (2 * Channels);
                }
            }

            /// <summary>
            /// False when there is no data or every sample is zero.
            /// </summary>
            public bool HasSound()
            {
                bool sound = false;
                readData(delegate(short[] samples, int count)
                {
                    for (int i = 0; i < count && !sound; i++)
                    {
                        sound = samples[i] != 0;
                    }
                    return !sound;
                });
                return sound;
            }

            /// <summary>
            /// Hands the data on in blocks of samples, until the end or until the handler returns
            /// false. A stop ends it with an exception.
            /// </summary>
            private void readData(Func<short[], int, bool> handler)
            {
                using (BinaryReader reader = new BinaryReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    reader.BaseStream.Position = DataOffset;
                    short[] samples = new short[4096 * Channels];
                    for (long left = DataLength / 2; left > 0; )
                    {
                        if (Stopped)
                        {
                            throw new OperationCanceledException();
                        }
                        int count = (int)Math.Min(left, samples.Length);
                        for (int i = 0; i < count; i++)
                        {
                            samples[i] = reader.ReadInt16();
                        }
                        left -= count;
                        if (!handler(samples, count))
                        {
                            return;
                        }
                    }
                }
            }

            public void Run()
            {
                string temp = Path + ".SLtmp";
                try
                {
                    try
                    {
                        Measured = measure();
                        if (double.IsNegativeInfinity(Measured))
                        {
                            throw new FileProcessingException("NOSOUND");
                        }
                        write(temp, Math.Pow(10, (Target - Measured) / 20));
                        File.Replace(temp, Path, null);
                    }
                    finally
                    {
                        if (File.Exists(temp))
                        {
                            File.Delete(temp);
                        }
                    }
                }
                catch (Exception e)
                {
                    Error = FolderScaner.Substitute(e.Message);
                }
            }

            /// <summary>
            /// The level by Mode: peak or RMS in dBFS, or the integrated loudness in LUFS after
            /// ITU-R BS.1770-3.
            /// </summary>
            private double measure()
            {
                double peak = 0, squares = 0, segment = 0;
                KWeighting[] filters = new KWeighting[Channels];
                for (int c = 0; c < Channels; c++)
                {
                    filters[c] = new KWeighting(SampleRate);
                }
                // 100 ms segments: a 400 ms block is four of them, and the blocks step by one.
                int segmentFrames = Math.Max(1, SampleRate / 10), frames = 0;
                List<double> segments = new List<double>();
                readData(delegate(short[] samples, int count)
                {
                    for (int i = 0; i < count; i++)
                    {
                        double x = samples[i] / 32768.0;
                        int c = i % Channels;
                        peak = Math.Max(peak, Math.Abs(x));
                        squares += x * x;
                        double y = filters[c].Process(x);
                        // Channel weights: 1 for left, right and centre; in 5.1 the LFE is left
                        // out and the surround channels weigh 1.41.
                        segment += (Channels == 6 && c >= 3 ? (c == 3 ? 0 : 1.41) : 1) * y * y;
                        if (c == Channels - 1 && ++frames == segmentFrames)
                        {
                            segments.Add(segment / segmentFrames);
                            segment = 0;
                            frames = 0;
                        }
                    }
                    Interlocked.Add(ref _done, count * 2);
                    return true;
                });
                switch (Mode)
                {
                    case NormalizationMode.MAX:
                        return 20 * Math.Log10(peak);
                    case NormalizationMode.RMS:
                        return 10 * Math.Log10(squares / (DataLength / 2));
                    default:
                        List<double> blocks = new List<double>();
                        for (int j = 0; j + 4 <= segments.Count; j++)
                        {
                            blocks.Add((segments[j] + segments[j + 1] + segments[j + 2] + segments[j + 3]) / 4);
                        }
                        double absoluteGated = gatedLoudness(blocks, -70);
                        return gatedLoudness(blocks, Math.Max(-70, absoluteGated - 10));
                }
            }

            /// <summary>
            /// Loudness of the mean of the blocks louder than the gate; -Infinity when none is.
            /// </summary>
            private static double gatedLoudness(List<double> blocks, double gate)
            {
                double sum = 0;
                int count = 0;
                foreach (double z in blocks)
                {
                    if (-0.691 + 10 * Math.Log10(z) > gate)
                    {
                        sum += z;
                        count++;
                    }
                }
                return count == 0 ? double.NegativeInfinity : -0.691 + 10 * Math.Log10(sum / count);
            }

            /// <summary>
            /// Writes the file to temp with every sample scaled by factor and clipped to 16 bits;
            /// the bytes before and after the data stay as they are.
            /// </summary>
            private void write(string temp, double factor)
            {
                using (FileStream source = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryWriter writer = new BinaryWriter(File.Create(temp)))
                {
                    byte[] head = new byte[DataOffset];
                    source.Read(head, 0, head.Length);
                    writer.Write(head);
                    readData(delegate(short[] samples, int count)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            writer.Write((short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(samples[i] * factor))));
                        }
                        Interlocked.Add(ref _done, count * 2);
                        return true;
                    });
                    source.Position = DataOffset + DataLength;
                    source.CopyTo(writer.BaseStream);
                }
            }
        }

        /// <summary>
        /// The K-weighting of ITU-R BS.1770: a high shelf and a high pass, two biquads designed for
        /// the sample rate.
        /// </summary>
        private sealed class KWeighting
        {
            private readonly double[] _b = new double[6], _a = new double[4];
            private readonly double[] _z = new double[4];

            public KWeighting(int sampleRate)
            {
                double k = Math.Tan(Math.PI * 1681.974450955533 / sampleRate), q = 0.7071752369554196;
                double vh = Math.Pow(10, 3.999843853973347 / 20), vb = Math.Pow(vh, 0.4996667741545416);
                double a0 = 1 + k / q + k * k;
                _b[0] = (vh + vb * k / q + k * k) / a0;
                _b[1] = 2 * (k * k - vh) / a0;
                _b[2] = (vh - vb * k / q + k * k) / a0;
                _a[0] = 2 * (k * k - 1) / a0;
                _a[1] = (1 - k / q + k * k) / a0;

                k = Math.Tan(Math.PI * 38.13547087602444 / sampleRate);
                q = 0.5003270373238773;
                a0 = 1 + k / q + k * k;
                _b[3] = 1;
                _b[4] = -2;
                _b[5] = 1;
                _a[2] = 2 * (k * k - 1) / a0;
                _a[3] = (1 - k / q + k * k) / a0;
            }

            public double Process(double x)
            {
                for (int s = 0; s < 2; s++)
                {
                    double y = _b[3 * s] * x + _z[2 * s];
                    _z[2 * s] = _b[3 * s + 1] * x - _a[2 * s] * y + _z[2 * s + 1];
                    _z[2 * s + 1] = _b[3 * s + 2] * x - _a[2 * s + 1] * y;
                    x = y;
                }
                return x;
            }
        }

        private static string makeSLIniFilePath(string fileName)
        {
            // Replaces the existing extension, or appends one if there is none, so "song.mp3"
            // gives "song.SLIni".
            return Path.ChangeExtension(fileName, ".SLIni");
        }
    }
}
