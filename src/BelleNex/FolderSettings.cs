/*
 * Holds the settings for one processing folder so a UI can bind to them. Each setter stores its
 * value and raises PropertyChanged with cached event args. The setters for path, depth, data rate
 * and sound level also recompute IsValid. Data rate and sound level each keep a typed text form
 * and a numeric form. The string setters parse the text and check it against SoundLevelNormalizer
 * limits, keeping an error message that IDataErrorInfo reports, while the numeric setters throw on
 * out-of-range values and rewrite the text. checkValidChanged runs property names through
 * GetPropertyError, which also checks that the folder exists on disk.
 */
using System;
using System.ComponentModel;
using BelleNex.Audio;

namespace BelleNex
{
    public class FolderSettings : INotifyPropertyChanged, IDataErrorInfo
    {
        private ProcessingFolder _owner;

        private string _folderPath;

        private bool _scanDeep;
        
        /// <summary>
        /// Backing field of LimitDataRate; while it is false, GetPropertyError ignores any
        /// data-rate parse error.
        /// </summary>
        public bool _limitDataRate;

        /// <summary>
        /// Typed text, its last parse error and the parsed value; _dataRateLimit is cleared to null
        /// whenever the text fails to parse or falls out of range.
        /// </summary>
        private string _dataRateLimitString;
        private string _dataRateLimitError;
        private uint? _dataRateLimit;

        private SoundNormalizationMode _soundNormalizationMode;

        /// <summary>
        /// The same text, error and value set for SoundLevel, except that a failed parse keeps the
        /// last valid _soundLevel instead of clearing it.
        /// </summary>
        private string _soundLevelString;
        private string _soundLevelError;
        private double _soundLevel;

        /// <summary>
        /// The private constructor never assigns this field, so new instances start at the BS.1770
        /// default unless the copy constructor copies the source's value.
        /// </summary>
        private double _soundLevelBS1770 = DefaultSoundLevelBS1770;

        private uint _priority;

        /// <summary>
        /// Loudness target of the BS.1770-3 mode in LUFS.
        /// </summary>
        public const double DefaultSoundLevelBS1770 = -23;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            // The delegate is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot lead to a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, args);
        }


        #region Constructors

        /// <summary>
        /// _soundNormalizationMode is not set here, so it keeps the enum's default value unless the
        /// copy constructor copies it.
        /// </summary>
        private FolderSettings(ProcessingFolder owner, string folderPath, bool scanDeep, 
                        bool limitDataRate, uint? dataRateLimit, double soundLevel)
        {
            _owner = owner;
            _folderPath = folderPath;
            _scanDeep = scanDeep;
            _limitDataRate = limitDataRate;
            _dataRateLimit = dataRateLimit;
            // Calling ToString on a uint? with no value gives an empty string, so the text still
            // matches a null limit.
            _dataRateLimitString = _dataRateLimit.ToString();
            _soundLevel = soundLevel;
            _soundLevelString = _soundLevel.ToString();
            // Validity is computed at once, so IsValid is correct from the start; no handlers can
            // be attached yet, so the IsValid event goes nowhere.
            checkValidChanged();
        }

        /// <summary>
        /// The owner is copied too, so the copy already has an Owner and cannot be given another
        /// one. Error fields are not copied, and the rate and level texts are rebuilt from the
        /// numbers, so rejected input in the source is not carried over.
        /// </summary>
        public FolderSettings(FolderSettings source)
            : this(source._owner, source._folderPath, source._scanDeep, 
            source._limitDataRate, source._dataRateLimit, source._soundLevel)
        {
            _soundNormalizationMode = source._soundNormalizationMode;
            _soundLevelBS1770 = source._soundLevelBS1770;
            _priority = source._priority;
        }

        /// <summary>
        /// Starts with no owner and no path, a deep scan, rate limiting off, and the maximum rate
        /// and sound level; the null path makes IsValid false at first.
        /// </summary>
        public FolderSettings()
            : this(null, null, true, false, SoundLevelNormalizer.MaxDataRate, SoundLevelNormalizer.dBSoundLevelMax)
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Each cached args object saves an allocation per event, and its PropertyName is also the
        /// key that GetPropertyError compares against.
        /// </summary>
        private static readonly PropertyChangedEventArgs _pcea_FolderPath = new PropertyChangedEventArgs("FolderPath");
        private static readonly PropertyChangedEventArgs _pcea_ProcessingMode = new PropertyChangedEventArgs("ProcessingMode");
        private static readonly PropertyChangedEventArgs _pcea_LimitDataRate = new PropertyChangedEventArgs("LimitDataRate");
        private static readonly PropertyChangedEventArgs _pcea_DataRateLimit = new PropertyChangedEventArgs("DataRateLimit");
        private static readonly PropertyChangedEventArgs _pcea_DataRateLimitString = new PropertyChangedEventArgs("DataRateLimitString");
        private static readonly PropertyChangedEventArgs _pcea_ScanDeep = new PropertyChangedEventArgs("ScanDeep");
        private static readonly PropertyChangedEventArgs _pcea_SoundNormalizationMode = new PropertyChangedEventArgs("SoundNormalizationMode");
        private static readonly PropertyChangedEventArgs _pcea_SoundLevel = new PropertyChangedEventArgs("SoundLevel");
        private static readonly PropertyChangedEventArgs _pcea_SoundLevelString = new PropertyChangedEventArgs("SoundLevelString");
        private static readonly PropertyChangedEventArgs _pcea_SoundLevelBS1770 = new PropertyChangedEventArgs("SoundLevelBS1770");
        private static readonly PropertyChangedEventArgs _pcea_Priority = new PropertyChangedEventArgs("Priority");
        private static readonly PropertyChangedEventArgs _pcea_IsValid = new PropertyChangedEventArgs("IsValid");

        public ProcessingFolder Owner
        {
            get { return _owner; }
            internal set 
            {
                // Owner can be set only once: any assignment after a non-null owner throws, even
                // with the same instance. Assigning null while it is unset is allowed.
                if (_owner != null)
                {
                    throw new InvalidOperationException();
                }

                _owner = value; 
                checkValidChanged();
            }
        }

        public string FolderPath
        {
            get { return _folderPath; }
            set
            {
                if (_folderPath == value) return;
                _folderPath = value;
                OnPropertyChanged(_pcea_FolderPath);
                checkValidChanged();
            }
        }

        public bool ScanDeep 
        {
            get { return _scanDeep; }
            set
            {
                if (_scanDeep == value) return;
                _scanDeep = value;
                OnPropertyChanged(_pcea_ScanDeep);
                // ProcessingMode is derived from _scanDeep, so views bound to it are notified as
                // well.
                OnPropertyChanged(_pcea_ProcessingMode);
                checkValidChanged();
            }
        }

        public FolderProcessingMode ProcessingMode 
        {
            get { return _scanDeep ? FolderProcessingMode.Deep : FolderProcessingMode.Flat; }
            set
            {
                switch (value)
                {
                    case FolderProcessingMode.Deep:
                        ScanDeep = true;
                        break;
                    case FolderProcessingMode.Flat:
                        ScanDeep = false;
                        break;
                    default:
                        // Values outside the two named members, which casts can produce, are
                        // rejected.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public bool LimitDataRate 
        {
            get { return _limitDataRate; }
            set
            {
                if (_limitDataRate == value) return;
                _limitDataRate = value;
                OnPropertyChanged(_pcea_LimitDataRate);
                checkValidChanged();
            }
        }

        public string DataRateLimitString
        {
            get { return _dataRateLimitString; }
            set 
            {
                if (_dataRateLimitString == value) return;
                _dataRateLimitString = value;
                OnPropertyChanged(_pcea_DataRateLimitString);
                // A failed parse, an overflow, a null text and an out-of-range number all end in
                // the catch. For example, "-5" makes uint.Parse throw OverflowException, and the
                // exception's message becomes the reported error.
                try
                {
                    var x = uint.Parse(value);
                    if (SoundLevelNormalizer.MinDataRate > x || x > SoundLevelNormalizer.MaxDataRate)
                    {
                        // Thrown inside the try so that out-of-range numbers follow the same catch
                        // path as unparsable text.
                        throw new ArgumentOutOfRangeException();
                    }
                    _dataRateLimit = x;
                    _dataRateLimitError = null;
                }
                catch (Exception ex)
                {
                    _dataRateLimitError = ex.Message;
                    _dataRateLimit = null;
                }
                // Raised even when parsing fails, because the numeric value may have been cleared
                // to null.
                OnPropertyChanged(_pcea_DataRateLimit);
                checkValidChanged();
            }
        }

        public uint? DataRateLimit
        {
            get { return _dataRateLimit; }
            set
            {
                // Lifted comparisons with null are false, so null passes this check, gets stored,
                // and its text becomes empty.
                if (SoundLevelNormalizer.MinDataRate > value  || value > SoundLevelNormalizer.MaxDataRate)
                {
                    throw new ArgumentOutOfRangeException();
                }

                if (_dataRateLimit == value) return;
                _dataRateLimit = value;
                // The old text is kept so DataRateLimitString is raised only when rebuilding
                // actually changes it; with text "128" and value 128, no event is raised.
                var stringChanged = _dataRateLimitString;
                _dataRateLimitString = _dataRateLimit.ToString();
                // A value that passed the range check replaces any earlier text error.
                _dataRateLimitError = null;
                OnPropertyChanged(_pcea_DataRateLimit);
                if (stringChanged != _dataRateLimitString) OnPropertyChanged(_pcea_DataRateLimitString);
                checkValidChanged();
            }
        }

        public SoundNormalizationMode SoundNormalizationMode
        {
            get { return _soundNormalizationMode; }
            set
            {
                // Normalization mode plays no part in validity, so IsValid is not recomputed.
                if (_soundNormalizationMode == value) return;
                _soundNormalizationMode = value;
                OnPropertyChanged(_pcea_SoundNormalizationMode);
            }
        }

        public string SoundLevelString
        {
            get { return _soundLevelString; }
            set
            {
                if (_soundLevelString == value) return;
                _soundLevelString = value;
                OnPropertyChanged(_pcea_SoundLevelString);
                try
                {
                    // double.Parse uses the current culture, so the decimal separator follows the
                    // locale. On failure SoundLevel keeps its last good value while the error is
                    // set.
                    var x = double.Parse(value);
                    if (SoundLevelNormalizer.dBSoundLevelMin > x || x > SoundLevelNormalizer.dBSoundLevelMax)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    _soundLevel = x;
                    _soundLevelError = null;
                }
                catch (Exception ex)
                {
                    _soundLevelError = ex.Message;
                }
                // Raised even on failure, although _soundLevel is unchanged in that case.
                OnPropertyChanged(_pcea_SoundLevel);
                checkValidChanged();
            }
        }

        public double SoundLevel
        {
            get { return _soundLevel; }
            set 
            {
                if (SoundLevelNormalizer.dBSoundLevelMin > value || value > SoundLevelNormalizer.dBSoundLevelMax)
                {
                    throw new ArgumentOutOfRangeException();
                }

                // Exact double equality, so any tiny difference counts as a change.
                if (_soundLevel == value) return;
                _soundLevel = value;
                var stringChanged = _soundLevelString;
                // ToString also uses the current culture, so the rebuilt text parses back through
                // SoundLevelString.
                _soundLevelString = _soundLevel.ToString();
                _soundLevelError = null;
                OnPropertyChanged(_pcea_SoundLevel);
                if (stringChanged != _soundLevelString) OnPropertyChanged(_pcea_SoundLevelString);
                checkValidChanged();
            }
        }

        public double SoundLevelBS1770
        {
            get { return _soundLevelBS1770; }
            set
            {
                // Uses the same dB limits as SoundLevel but has no text form and no effect on
                // validity.
                if (SoundLevelNormalizer.dBSoundLevelMin > value || value > SoundLevelNormalizer.dBSoundLevelMax)
                {
                    throw new ArgumentOutOfRangeException();
                }

                if (_soundLevelBS1770 == value) return;
                _soundLevelBS1770 = value;
                OnPropertyChanged(_pcea_SoundLevelBS1770);
            }
        }

        public uint Priority
        {
            get { return _priority; }
            set
            {
                // Priority has no range check and does not affect validity.
                if (_priority == value) return;
                _priority = value;
                OnPropertyChanged(_pcea_Priority);
            }
        }

        #endregion Properties

        #region IsValid

        private void checkValidChanged()
        {
            // Only FolderPath, DataRateLimit and SoundLevel can return errors here; the other
            // three names fall through to null. Each run also checks the disk, because of the
            // directory-existence test.
            IsValid = GetPropertyError(_pcea_FolderPath.PropertyName) ==  null &&
                   GetPropertyError(_pcea_ProcessingMode.PropertyName) ==  null &&
                   GetPropertyError(_pcea_LimitDataRate.PropertyName) == null &&
                   GetPropertyError(_pcea_DataRateLimit.PropertyName) == null &&
                   GetPropertyError(_pcea_SoundLevel.PropertyName) == null &&
                   null == GetPropertyError(_pcea_ScanDeep.PropertyName);
        }

        /// <summary>
        /// The folder can appear or vanish on disk without any setter running, so callers re-run
        /// the check here before relying on IsValid.
        /// </summary>
        public bool EnsureIsValid()
        {
            checkValidChanged();
            return IsValid;
        }

        private bool _valid;
        public bool IsValid
        {
            get { return _valid; }
            private set
            {
                // Raised only on a real change, so repeated checks with the same result stay
                // silent.
                if (_valid != value)
                {
                    _valid = value;
                    OnPropertyChanged(_pcea_IsValid);
                }
            }
        }

        #endregion IsValid

        #region IDataErrorInfo

        string IDataErrorInfo.Error
        {
            // Errors are reported per property only; there is never an object-level error message.
            get { return null; }
        }

        string IDataErrorInfo.this[string propertyName]
        {
            get { return GetPropertyError(propertyName); }
        }

        private string GetPropertyError(string propertyName)
        {
            if (propertyName == _pcea_FolderPath.PropertyName)
            {
                try
                {
                    if (string.IsNullOrEmpty(_folderPath)) 
                    { 
                        return "Directory path is undefined.";
                    }

                    // GetFullPath resolves a relative path against the current directory. The
                    // exceptions it throws, for example on a malformed path, are caught below and
                    // their message is returned as the error.
                    var path = System.IO.Path.GetFullPath(_folderPath);

                    if (!System.IO.Directory.Exists(path))
                    {
                        return "Directory is not found.";
                    }
                }
                catch(Exception ex)
                {
                    return ex.Message;
                }
                return null;
            }
            if (propertyName == _pcea_DataRateLimit.PropertyName ||
                propertyName == _pcea_DataRateLimitString.PropertyName)
            {
                // A bad rate text counts only while limiting is on; toggling LimitDataRate re-runs
                // validation through its setter.
                if (!_limitDataRate) return null;
                return _dataRateLimitError;
            }
            if (propertyName == _pcea_SoundLevel.PropertyName ||
                propertyName == _pcea_SoundLevelString.PropertyName)
            {
                // A sound-level parse error always counts, whatever the normalization mode.
                return _soundLevelError;
            }
            // Any other property name has no error.
            return null;
        }
        #endregion IDataErrorInfo
    }
}
