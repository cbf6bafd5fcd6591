/*
 * Loads the program's options from the executable's configuration file at first use, exposes them
 * to the rest of the program, and writes them back on exit. It also defines WPF value converters
 * and the application class that starts and stops processing. App's static constructor is the
 * first reader: it sets the thread culture from AppOptions.Culture, which builds the AppOptions
 * singleton and pushes the saved selection mode and timeout into FolderScaner. OnStartup then
 * reads the numbered folder keys from appSettings into FolderScaner. OnExit writes the scanner's
 * folder list back under fresh numbers before the whole file is saved.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using BelleNex.Audio;
using System.Windows.Data;
using System.Configuration;
using System.Diagnostics;
using BelleNex;

namespace BelleNex
{
    #region AppOptions

    /// <summary>
    /// The program's options, kept in the AppSettings and LogSettings sections of its
    /// configuration file (created with their defaults where absent); the folder list is kept in
    /// the file's appSettings. The file selection mode and the processing timeout reach
    /// FolderScaner at start and whenever they are set.
    /// </summary>
    public sealed class AppOptions
    {
        /// <summary>
        /// Built once by the static initializer when the class is first touched. The constructor
        /// opens the file, so a configuration error there surfaces as a type initialization
        /// failure.
        /// </summary>
        private static readonly AppOptions _instance = new AppOptions();

        /// <summary>
        /// This one Configuration object supplies both sections and the appSettings collection, so
        /// a single Save writes all of them.
        /// </summary>
        private readonly Configuration _configuration;
        private readonly AppSettings _appSettings;
        private readonly LogSettings _logSettings;

        private AppOptions()
        {
            // None opens the configuration file that sits beside the executable, not a per-user
            // file.
            _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // These are the section names in the file. If a section is absent, a fresh one with
            // default values takes its place.
            _appSettings = section<AppSettings>("appOptions");
            _logSettings = section<LogSettings>("logSettings");
            // Pushes the loaded values into the scanner, so it runs with the saved mode and
            // timeout before any setter here is called.
            FolderScaner.Instance.FileSelectionMode = _appSettings.FileSelectionMode;
            FolderScaner.Instance.FileProcessingTimeout = _appSettings.ProcessingTimeout;
        }

        /// <summary>
        /// Returns the named section. If the file has none, it creates one with default values and
        /// registers it in the configuration, so the next Save writes it out.
        /// </summary>
        private T section<T>(string name) where T : ConfigurationSection, new()
        {
            T section = _configuration.GetSection(name) as T;
            if (section == null)
            {
                section = new T();
                _configuration.Sections.Add(name, section);
            }
            return section;
        }

        public static AppOptions Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Modified writes only the properties changed since the file was opened.
        /// </summary>
        public static void Save()
        {
            _instance._configuration.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// This is the appSettings collection of the same Configuration, not
        /// ConfigurationManager.AppSettings, so edits made here are written by Save. App stores its
        /// numbered folder keys in it.
        /// </summary>
        public KeyValueConfigurationCollection AppSettings
        {
            get { return _configuration.AppSettings.Settings; }
        }

        public LogSettings LogSettings
        {
            get { return _logSettings; }
        }

        public int LCID
        {
            get { return _appSettings.GuiLanguage; }
            set { _appSettings.GuiLanguage = value; }
        }

        public System.Globalization.CultureInfo Culture
        {
            // Builds a new CultureInfo on each call from the stored language code. A code the
            // system does not know throws here.
            get { return new System.Globalization.CultureInfo(LCID); }
        }

        public bool RunImmediately
        {
            get { return _appSettings.RunImmediately; }
        }

        public bool RunInSystemTray
        {
            get { return _appSettings.RunInSystemTray; }
        }

        public FileSelectionMode FileSelectionMode
        {
            get { return _appSettings.FileSelectionMode; }
            // Stores the mode and hands it to the scanner at once, so a change takes effect
            // without a restart and is also saved with the file.
            set
            {
                _appSettings.FileSelectionMode = value;
                FolderScaner.Instance.FileSelectionMode = value;
            }
        }

        /// <summary>
        /// The wait before each file, in whole seconds.
        /// </summary>
        public int ProcessingTimeout
        {
            // Truncates to whole seconds; for example, a stored 00:00:05.9 reads back as 5.
            get { return (int)_appSettings.ProcessingTimeout.TotalSeconds; }
            set
            {
                // For example, 5 is stored as 00:00:05, and the resulting TimeSpan, not the int,
                // is passed to the scanner.
                _appSettings.ProcessingTimeout = TimeSpan.FromSeconds(value);
                FolderScaner.Instance.FileProcessingTimeout = _appSettings.ProcessingTimeout;
            }
        }

        public WindowState WindowState
        {
            get { return _appSettings.WindowState; }
            set { _appSettings.WindowState = value; }
        }

        public Rect WindowPosition
        {
            get { return _appSettings.WindowPosition; }
            set { _appSettings.WindowPosition = value; }
        }
    }

    #endregion

    #region AppSettings

    /// <summary>
    /// Configuration section for the interface language, start-up flags, scanner settings and
    /// window placement. Each property reads and writes the base indexer under its attribute key,
    /// and an absent attribute yields the DefaultValue.
    /// </summary>
    public class AppSettings : ConfigurationSection
	{
		#region Fields

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private const string guiLangName      = "languageCode";
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private const int    guiLangDefault   = 1033;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string runImmediately   = "runImmediately";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string runInSystemTray  = "runInSystemTray";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string processingTimeout = "processingTimeout";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string fileSelectionMode = "fileSelectionMode";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string windowState      = "windowState";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string windowPosition  = "windowPosition";
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private const string createSLIniOnFail = "createSLIniOnFail";
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private const string normalizeWAVWithoutAVI = "normalizeWAVWithoutAVI";
		
		#endregion

		#region Public

		[ConfigurationProperty(guiLangName, DefaultValue = guiLangDefault)]
		public int GuiLanguage
		{
			get { return (int)this[guiLangName]; }
			set { this[guiLangName] = value; }
		}

		[ConfigurationProperty(runImmediately, DefaultValue = false)]
		public bool RunImmediately
        {
            get { return (bool)this[runImmediately]; }
            set { this[runImmediately] = value; }
        }

        [ConfigurationProperty(runInSystemTray, DefaultValue = false)]
        public bool RunInSystemTray
        {
            get { return (bool)this[runInSystemTray]; }
            set { this[runInSystemTray] = value; }
        }

        /// <summary>
        /// The configuration type converter turns this string default into a TimeSpan of five
        /// seconds.
        /// </summary>
        [ConfigurationProperty(processingTimeout, DefaultValue = "00:00:05")]
        public TimeSpan ProcessingTimeout
        {
            get { return (TimeSpan)this[processingTimeout]; }
            set { this[processingTimeout] = value; }
        }

        [ConfigurationProperty(fileSelectionMode, DefaultValue = FileSelectionMode.Folders)]
        public FileSelectionMode FileSelectionMode
        {
            get { return (FileSelectionMode)this[fileSelectionMode]; }
            set { this[fileSelectionMode] = value; }
        }

        [ConfigurationProperty(windowState, DefaultValue = WindowState.Normal)]
		public WindowState WindowState
		{
			get { return (WindowState) this[windowState]; }
			set { this[windowState] = value; }
		}

		/// <summary>
		/// Parsed as x, y, width, height, so the default gives NaN for X and Y and a 760 by 560
		/// size.
		/// </summary>
		[ConfigurationProperty(windowPosition, DefaultValue="NaN,NaN,760,560")]
		public Rect WindowPosition
		{
			get { return (Rect)this[windowPosition]; }
			set { this[windowPosition] = value; }
		}

		[ConfigurationProperty(createSLIniOnFail, DefaultValue = true)]
		public bool CreateSLIniOnFail
		{
			get { return (bool)this[createSLIniOnFail]; }
			set { this[createSLIniOnFail] = value; }
		}

		[ConfigurationProperty(normalizeWAVWithoutAVI, DefaultValue = false)]
		public bool NormalizeWAVWithoutAVI
		{
			get { return (bool)this[normalizeWAVWithoutAVI]; }
			set { this[normalizeWAVWithoutAVI] = value; }
		}
		

		#endregion
	}
	#endregion

	#region LogSettings

	/// <summary>
	/// Configuration section holding the log options. It implements IEventLogSettings through these
	/// properties.
	/// </summary>
	public class LogSettings : ConfigurationSection, IEventLogSettings
	{
		#region Fields

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string file           = "file";
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string limit          = "limit";
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private const string extendedErrors = "extendedErrors";

		#endregion

		#region Public

		[ConfigurationProperty(file, DefaultValue = "")]
		public string FilePath
		{
			get { return (string) this[file]; }
			set { this[file] = value; }
		}

		/// <summary>
		/// The validator rejects values outside 10 to 10000; the default of 100 lies inside that
		/// range.
		/// </summary>
		[ConfigurationProperty(limit, DefaultValue = 100)]
		[IntegerValidator(MinValue = 10, MaxValue = 10000)]
		public int Limit
		{
			get { return (int) this[limit]; }
			set { this[limit] = value; }
		}

		[ConfigurationProperty(extendedErrors, DefaultValue = false )]
		public bool ExtendedErrors
		{
			get { return (bool) this[extendedErrors]; }
			set { this[extendedErrors] = value; }
		}

		#endregion
	}
	#endregion

	#region FileSelectionModeConverter

	/// <summary>
	/// Use one instance per choice. Value is the mode that choice stands for, and Convert reports
	/// whether the bound mode matches it. For example, Value Files with a bound Files gives
	/// true.
	/// </summary>
	[ValueConversion(typeof(Nullable<bool>), typeof(FileSelectionModeConverter))]
    public sealed class FileSelectionModeConverter : System.Windows.Data.IValueConverter
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private FileSelectionMode _value;

        #endregion

        #region Public

        /// <summary>
        /// Defaults to Folders, so an instance declared without a Value matches the Folders choice.
        /// </summary>
        public FileSelectionModeConverter()
        {
            this.Value = FileSelectionMode.Folders;
        }

        public FileSelectionMode Value
        {
            get { return _value; }
            // Only Files and Folders are accepted. Any other value throws, including one set from
            // XAML.
            set
            {
                switch (value)
                {
                    case FileSelectionMode.Files     : _value = FileSelectionMode.Files     ; break;
                    case FileSelectionMode.Folders   : _value = FileSelectionMode.Folders   ; break;
                    default                          : throw new ArgumentOutOfRangeException();
                }
            }
        }

        #region IValueConverter Members

        public object Convert (object                 value,
                               Type                   targetType,
                               object                 parameter,
                               System.Globalization.CultureInfo culture)
        {
            // A null binding value throws rather than giving false.
            if (null == value)
            {
                throw new ArgumentNullException("value");
            }
            // Only bool? targets are served, which is the type of a checkable control's IsChecked.
            // Any other target type throws.
            if (targetType != typeof(Nullable<bool>))
            {
                throw new ArgumentException();
            }

            // The value is unboxed to the enum, so a value of another type, such as a string,
            // fails the cast.
            return new Nullable<bool> ( (FileSelectionMode)value == _value );
        }

        public object ConvertBack(object                 value,
                                  Type                   targetType,
                                  object                 parameter,
                                  System.Globalization.CultureInfo culture)
        {
            // Conversion back is not supported, so a two-way binding through this converter throws
            // when it writes back.
            throw new NotSupportedException();
        }

        #endregion

        #endregion
    }
    #endregion

    #region App

    public class App : System.Windows.Application, System.ComponentModel.INotifyPropertyChanged
    {
        #region Fields

        private const string DefaultThemeName = "Royale";

        /// <summary>
        /// Name of the theme last applied by SetTheme; it holds the default until the first call.
        /// </summary>
        public static string Theme = DefaultThemeName;

        #endregion

        #region Public

        /// <summary>
        /// Runs before any App member is used, so both cultures are set on the thread that first
        /// touches App before its resources and windows load.
        /// </summary>
        static App()
        {
            Thread currentThread = Thread.CurrentThread;
            currentThread.CurrentCulture = currentThread.CurrentUICulture = AppOptions.Instance.Culture;
            // Stores OnNextInstance in the current AppDomain's data under "nextInstanceHandler",
            // where code holding the domain can fetch and call it.
            System.AppDomain.CurrentDomain.SetData("nextInstanceHandler", (CrossAppDomainDelegate)(OnNextInstance));
        }

        public static App Current
        {
            // Null when the running Application is not an App.
            get { return System.Windows.Application.Current as App; }
        }


        /// фиксированные темы: "Aero", "Classic", "Luna", "Royale" 
        /// или темы из папки Themes
        public static void SetTheme(string theme)
        {
            // A null or empty name falls back to the default theme.
            if (string.IsNullOrEmpty(theme))
            {
                theme = DefaultThemeName;
            }

            // Removes at most one dictionary: the first whose source text contains "Themes/" with
            // that exact capitalization. The break also ends the loop before the modified
            // collection is enumerated again, which would throw.
            foreach (var res in Current.Resources.MergedDictionaries)
            {
                if (res.Source != null &&
                    res.Source.ToString().Contains("Themes/"))
                {
                    Current.Resources.MergedDictionaries.Remove(res);
                    break;
                }
            }

            // For example, Classic loads themes/classic.xaml from PresentationFramework.Classic,
            // while Luna, Aero and the default load themes/<lowercase name>.normalcolor.xaml from
            // their own assembly.
            if (theme == "Classic")
            {
                string s = String.Format("PresentationFramework.{0};V3.0.0.0;31bf3856ad364e35;component\\themes/{1}.xaml",
                                         theme,
                                         theme.ToLower());
                Uri uri = new Uri(s, UriKind.Relative);
                Current.Resources.MergedDictionaries.Add(Application.LoadComponent(uri) as ResourceDictionary);
            }
            else if (theme == "Luna" ||
                     theme == "Aero" ||
                     theme == DefaultThemeName)
            {
                string s = String.Format("PresentationFramework.{0};V3.0.0.0;31bf3856ad364e35;component\\themes/{1}.normalcolor.xaml",
                                         theme,
                                         theme.ToLower());
                Uri uri = new Uri(s, UriKind.Relative);
                Current.Resources.MergedDictionaries.Add(Application.LoadComponent(uri) as ResourceDictionary);
            }
            else /*  if available in files */
            {
                // Any other name is loaded from a loose file; for example, "Dark" gives
                // Themes/Dark.xaml, relative to the application.
                Current.Resources.MergedDictionaries.Add(new ResourceDictionary()
                                                             {
                                                                 Source =
                                                                     new Uri(string.Format("Themes/{0}.xaml", theme),
                                                                             UriKind.Relative)
                                                             });
            }

            // The name is recorded only after the dictionary is added, so a load that throws
            // leaves the previous name in place.
            Theme = theme;
        }

		#endregion

		#region Protected

		protected override void OnStartup(StartupEventArgs e)
		{
			#region LangStringsSubstitutions

			// Each name is looked up as a resource with the prefix PROCMSG_; for example, NOSOUND
			// becomes PROCMSG_NOSOUND. Only string resources that are found are handed to the
			// scanner.
			string[] subsFields = { "StartingMonitor",
			                        "StartingMonitorFailure",
			                        "MonitorStarted",
			                        "MonitorFinished",
			                        "ElapsedTime",
			                        "COMPRESSED",
			                        "NOINDEX",
			                        "NOSOUND",
			                        "NOTSUPPORTED",
			                        "INVALID",
			                        "NODECODER"};

			foreach (string str in subsFields)
			{
				string val = this.Resources["PROCMSG_" + str] as string;
				if (val != null)
				{
					FolderScaner.AddStringSubstitution( str, val );
				}
			}

			#endregion

			// The processor is initialized before any scanning can start; OnExit finalizes it.
			SoundLevelNormalizer.InitializeProcessor();

			// The logger is set before processing can start below.
			FolderScaner.Logger = CustomEventLog.Instance;

			// Starts the scanner before the main window exists and before the saved folders below
			// are added to it.
			if (AppOptions.Instance.RunImmediately)
			{
				FolderScaner.Instance.StartProcessing();
			}

			new MainWindow().Show();

			// Each folder is a group of keys sharing a numeric prefix, and only its -path key
			// starts a folder. For example, "3-path" gives id "3", and then "3-scan", "3-limit"
			// and the other keys are read.
			foreach (KeyValueConfigurationElement appSetting in AppOptions.Instance.AppSettings)
			{
				string key = appSetting.Key;
				if (key.EndsWith("-path"))
				{
					// Drops the five characters of "-path". A prefix that is not an integer, such
					// as "a-path", is skipped.
					string id = key.Substring(0, key.Length-5);
					int idx;
					if (int.TryParse( id, out idx))
					{
						FolderSettings settings = new FolderSettings();
						settings.FolderPath = appSetting.Value;
						// The -scan, -limit, -datarate, -sound-mode and -sound-level keys must
						// exist and parse, or startup throws; an empty -datarate is no limit. A
						// missing key makes the indexer return null.
						settings.ProcessingMode = (FolderProcessingMode)Enum.Parse(typeof(FolderProcessingMode),
						                                                  AppOptions.Instance.AppSettings[id + "-scan"].Value);
						settings.LimitDataRate = bool.Parse(AppOptions.Instance.AppSettings[id + "-limit"].Value);
						string dataRate = AppOptions.Instance.AppSettings[id + "-datarate"].Value;
						// A stored "128" gives 128, and an empty value gives null.
						settings.DataRateLimit = dataRate.Length == 0 ? (uint?)null : uint.Parse(dataRate);

						// A missing or unparsable priority is ignored, leaving the FolderSettings
						// default.
						try
						{
							settings.Priority = uint.Parse(AppOptions.Instance.AppSettings[id + "-priority"].Value);
						}
						catch
						{
						}

						settings.SoundNormalizationMode = (SoundNormalizationMode)Enum.Parse(typeof(SoundNormalizationMode),
						                                                             AppOptions.Instance.AppSettings[id + "-sound-mode"].
						                                                             	Value);
						// Parsed with the invariant culture, the one SaveConfigurationWithFolderList
						// writes it with, whatever the interface language.
						settings.SoundLevel = double.Parse( AppOptions.Instance.AppSettings[id + "-sound-level"].Value, System.Globalization.CultureInfo.InvariantCulture );

						double soundLevelBS1770 = settings.SoundLevelBS1770 = FolderSettings.DefaultSoundLevelBS1770;
						var soundLevelBS1770Setting = AppOptions.Instance.AppSettings[id + "-sound-levelBS1770"];
						if (soundLevelBS1770Setting != null) 
						{
							// A missing -sound-levelBS1770 key keeps the default. A key that is
							// present but fails to parse gives 0, because TryParse sets its out
							// value to 0 on failure.
							double.TryParse( soundLevelBS1770Setting.Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out soundLevelBS1770 );
						}
						settings.SoundLevelBS1770 = soundLevelBS1770;
						// Folders are added in the order their keys appear in appSettings.
						FolderScaner.Instance.AddNewFolder( settings );
					}
				}
			}

			// base.OnStartup raises the Startup event, so its handlers see the folders already
			// added.
			base.OnStartup(e);
		}
		
		protected override void OnExit(ExitEventArgs e)
		{
			// The folder list is written and saved first, then the processor is finalized, and the
			// file is saved once more.
			SaveConfigurationWithFolderList();

			SoundLevelNormalizer.FinalizeProcessor();
			
			AppOptions.Save();
			base.OnExit(e);
		}

		/// <summary>
		/// Clears every appSettings key, not only the folder keys. It then writes each scanner
		/// folder under ids renumbered from 1 in list order, so the second folder gets "2-path",
		/// "2-scan" and so on, whatever id it was loaded with.
		/// </summary>
		public static void SaveConfigurationWithFolderList()
		{
			AppOptions.Instance.AppSettings.Clear();
			int i = 0;
			foreach (ProcessingFolder folder in FolderScaner.Instance.FoldersList)
			{
				string id = (++i).ToString();
				FolderSettings settings = folder.Settings;
				AppOptions.Instance.AppSettings.Add(id + "-path", folder.Path.Value);
				AppOptions.Instance.AppSettings.Add(id + "-scan", settings.ProcessingMode.ToString());
				AppOptions.Instance.AppSettings.Add(id + "-limit", settings.LimitDataRate.ToString());
				// A null limit prints as an empty string, which OnStartup reads back as null.
				AppOptions.Instance.AppSettings.Add(id + "-datarate", settings.DataRateLimit.ToString());
				AppOptions.Instance.AppSettings.Add(id + "-priority", settings.Priority.ToString());

				AppOptions.Instance.AppSettings.Add(id + "-sound-mode", settings.SoundNormalizationMode.ToString());
				// Written with the invariant culture, which OnStartup reads back, so a change of
				// language between runs does not change the decimal separator.
				AppOptions.Instance.AppSettings.Add(id + "-sound-level", settings.SoundLevel.ToString(System.Globalization.CultureInfo.InvariantCulture));
				AppOptions.Instance.AppSettings.Add(id + "-sound-levelBS1770", settings.SoundLevelBS1770.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}

			AppOptions.Save();
		}

		#endregion

		#region Public Static

		public static string Title
		{
			get { return "BelleNexApp"; }
		}

		public static string MsgBoxTitle
		{
			get { return "SLAudioNormalizer"; }
		}

		internal static MessageBoxResult ShowMessageBox( Window     window,
		                                                 string     messageText,
		                                                 MessageBoxImage image )
		{
			// Shorthand that shows only an OK button.
			return ShowMessageBox( window, messageText, MessageBoxButton.OK, image );
		}

		internal static MessageBoxResult ShowMessageBox( string     messageText,
		                                                 MessageBoxButton button,
		                                                 MessageBoxImage image )
		{
			// Uses the application's main window as the owner.
			return ShowMessageBox( Current.MainWindow, messageText, button, image );
		}

		internal static MessageBoxResult ShowMessageBox( Window     window,
		                                                 string     messageText,
		                                                 MessageBoxButton button,
		                                                 MessageBoxImage image )
		{
			// Every overload ends here, always with the fixed MsgBoxTitle as the caption.
			return BelnoTia.Windows.MessageBoxForm.Show( window,
			                                               messageText,
			                                               MsgBoxTitle,
			                                               button,
			                                               image);
		}

		#endregion

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Copies the handler to a local, so a handler removed between the null check and the
            // call cannot cause a call on null.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region Private Static

        /// <summary>
        /// Reached through the delegate stored by the static constructor. It shows and activates
        /// the main window, and does nothing before that window exists.
        /// </summary>
        private static void OnNextInstance()
        {
            App app = App.Current;
            if (app != null && app.MainWindow != null)
            {
                app.MainWindow.Show();
                app.MainWindow.Activate();
            }
        }

        #endregion
    }
    #endregion

    #region FileProcessingProgressConverter

    [ValueConversion(typeof(Nullable<int>), typeof(double))]
    public sealed class FileProcessingProgressConverter : System.Windows.Data.IValueConverter
    {
        #region Fields

        #endregion

        #region Public

        public FileProcessingProgressConverter()
        {
        }

        #region IValueConverter Members

        /// <summary>
        /// A boxed int gives that number as a double, so 42 gives 42.0. Null or any other type
        /// gives -1.0.
        /// </summary>
        public object Convert (object                 value,
                               Type                   targetType,
                               object                 parameter,
                               System.Globalization.CultureInfo culture)
        {
            if (value is int?)
            {
                int? ivalue = value as int?;
                if (ivalue.HasValue)
                {
                    return (double)ivalue.Value;
                }
            }

            return -1.0;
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
    #endregion

    #region VisibilityCoverter

    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class VisibilityCoverter : System.Windows.Data.IValueConverter
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Visibility _visibility0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Visibility _visibility1;

        #endregion

        #region Public

        /// <summary>
        /// Visibility0 is returned for false, null or unrecognized input, and Visibility1 for true.
        /// Both start as Visible until set.
        /// </summary>
        public Visibility Visibility0
        {
            get { return _visibility0; }
            set { _visibility0 = value; }
        }

        public Visibility Visibility1
        {
            get { return _visibility1; }
            set { _visibility1 = value; }
        }

        #region IValueConverter Members

        public object Convert (object                 value,
                               Type                   targetType,
                               object                 parameter,
                               System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return _visibility0;
            }
            // A non-null boxed int always has a value, so any int, even 0, gives Visibility1.
            if (value is int?)
            {
                int? val = value as int?;
                return (val.HasValue) ?  _visibility1 : _visibility0;
            }
            if (value is bool)
            {
                return (bool) value ? _visibility1 : _visibility0;
            }
            return _visibility0;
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

    #endregion
}
