/*
 * Lets a checkable control show whether a bound SoundNormalizationMode equals the mode set on this
 * converter instance, typically with one instance per option. Convert requires a non-null value
 * and a bool? target, and conversion back always throws.
 */
using System;
using System.Diagnostics;
using System.Windows.Data;
using BelleNex.Audio;

namespace BelleNex
{
    /// <summary>
    /// Use one instance per option; Convert is true when the bound mode equals Value. Only
    /// PeakMode, RmsMode and BS1770_3 can be set, and the default is PeakMode.
    /// </summary>
    [ValueConversion(typeof(Nullable<bool>), typeof(SoundNormalizationMode))]
    public sealed class SoundNormalizationModeConverter : System.Windows.Data.IValueConverter
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SoundNormalizationMode _value;

        #endregion

        #region Public

        public SoundNormalizationModeConverter()
        {
            this.Value = SoundNormalizationMode.PeakMode;
        }

        public SoundNormalizationMode Value
        {
            get { return _value; }
            set
            {
                // Anything outside the three modes throws, including a value set from XAML.
                switch (value)
                {
                    case SoundNormalizationMode.PeakMode : _value = SoundNormalizationMode.PeakMode ; break;
                    case SoundNormalizationMode.RmsMode  : _value = SoundNormalizationMode.RmsMode  ; break;
                    case SoundNormalizationMode.BS1770_3 : _value = SoundNormalizationMode.BS1770_3 ; break;
                    default                              : throw new ArgumentOutOfRangeException();
                }
            }
        }

        #region IValueConverter Members

        public object Convert (object                 value,
                               Type                   targetType,
                               object                 parameter,
                               System.Globalization.CultureInfo culture)
        {
            // A null value throws instead of giving false.
            if (null == value)
            {
                throw new ArgumentNullException("value");
            }
            if (targetType != typeof(Nullable<bool>))
            {
                throw new ArgumentException();
            }

            // For example, Value RmsMode gives true for a bound RmsMode and false for PeakMode.
            return new Nullable<bool> ( (SoundNormalizationMode)value == _value );
        }

        public object ConvertBack(object                 value,
                                  Type                   targetType,
                                  object                 parameter,
                                  System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion

        #endregion
    }
}
