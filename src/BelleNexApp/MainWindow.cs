/*
 * Main window of a tray application that watches a list of folders for processing, plus the value
 * converters and validation rule its XAML uses. Command handlers read the selected
 * ProcessingFolder or the FolderScaner singleton state, open dialogs, and after a confirmed change
 * persist the folder list through App.SaveConfigurationWithFolderList. Closing the window only
 * minimizes it unless application shutdown has begun. A minimized window leaves the taskbar, and
 * the notify icon toggles it back. Window bounds and state are written to the AppOptions singleton
 * as they change, and ScanProcessState changes trigger a command requery on the UI dispatcher so
 * Start and Stop enable correctly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelleNex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields

        /// <summary>
        /// Used only as a readiness flag: it is created at the end of the constructor, and
        /// SaveWindowPosition does nothing while it is null, so any move or resize raised while the
        /// constructor applies the stored bounds is not written back.
        /// </summary>
        private System.Threading.AutoResetEvent _stopEvent;

        /// <summary>
        /// Application is exiting.
        /// </summary>
        private bool _exiting = false;

        #endregion
        #region Event Handlers
        /// <summary>
        /// Arguments for AddFolder command
        /// </summary>
        private void CommandBinding_CanExecute_AddFolder(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Add folder to list 
        /// </summary>
        private void CommandBinding_Executed_AddFolder(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            execAddFolder();
        }
        /// <summary>
        /// Shared by the AddFolder command and the Insert key; any exception from the dialog, the
        /// scanner or saving is shown in a message box rather than propagated.
        /// </summary>
        private void execAddFolder()
        {
            try
            {
                // A fresh settings object is filled in by the dialog, so a cancelled dialog leaves
                // nothing behind.
                FolderSettings folderSettings = new FolderSettings();

                bool? dialogResult = new FolderSelectDialog(folderSettings) { Owner = this }.ShowDialog();

                // ShowDialog returns null or false when cancelled; only an explicit true proceeds.
                if (!dialogResult.HasValue || !dialogResult.Value)
                    return;

                // The folder is added first and the configuration saved afterwards, so the saved
                // list includes the new entry.
                FolderScaner.Instance.AddNewFolder  (folderSettings);
                App.SaveConfigurationWithFolderList();
            }
            catch (Exception error)
            {
                App.ShowMessageBox(error.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Arguments for ChangeFolder command
        /// </summary>
        private void CommandBinding_CanExecute_EditFolder(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Edit and Remove both dereference the selection, so they are enabled only when a row
            // is selected.
            e.CanExecute = (_listViewFolders.SelectedItem != null);
        }

        /// <summary>
        /// Change folder info in list
        /// </summary>
        private void CommandBinding_Executed_EditFolder(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                ProcessingFolder directory = _listViewFolders.SelectedItem as ProcessingFolder;
                // Works on a copy of the current settings, so cancelling the dialog leaves the
                // folder unchanged; the edits reach the folder only through ApplySettings on OK.
                FolderSettings folderSettings = new FolderSettings(directory.Settings);

                bool? dialogResult = new FolderSelectDialog(folderSettings) { Owner = this }.ShowDialog();

                if (!dialogResult.HasValue || !dialogResult.Value)
                    return;

                directory.ApplySettings(folderSettings);
                App.SaveConfigurationWithFolderList();
            }
            catch (Exception error)
            {
                App.ShowMessageBox(error.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Arguments for RemoveFolder command
        /// </summary>
        private void CommandBinding_CanExecute_RemoveFolder(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (_listViewFolders.SelectedItem != null);
        }

        /// <summary>
        /// Remove folder from list
        /// </summary>
        private void CommandBinding_Executed_RemoveFolder(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            execRemoveFolder();
        }
        private void execRemoveFolder()
        {
            try
            {
                // Reached only with a selection: the command is disabled otherwise and the Delete
                // key path checks SelectedItem first.
                ProcessingFolder selectedFolder = _listViewFolders.SelectedItem as ProcessingFolder;

                // The resource is a format string whose {0} receives the folder path for the
                // confirmation text.
                string question_ForRemoveForlder = (string)Application.Current.Resources["question_ForRemoveForlder"];
                string text = String.Format(question_ForRemoveForlder, selectedFolder.Path.Value);

                MessageBoxResult result = App.ShowMessageBox(text, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes)
                    return;

                // Anything other than Yes returns above, so the folder is removed and the list
                // saved only after confirmation.
                FolderScaner.Instance.RemoveFolder(selectedFolder);

                App.SaveConfigurationWithFolderList();
            }
            catch (Exception error)
            {
                App.ShowMessageBox(error.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Arguments for ProcessFolderAgain command
        /// </summary>
        private void CommandBinding_CanExecute_ProcessFolderAgain(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            ProcessingFolder selectedFolder = _listViewFolders.SelectedItem as ProcessingFolder;
            e.CanExecute = selectedFolder == null ? false : true;
        }

        /// <summary>
        /// Start processing again for a selected folder
        /// </summary>
        private void CommandBinding_Executed_ProcessFolderAgain(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            ProcessingFolder selectedFolder = _listViewFolders.SelectedItem as ProcessingFolder;
            FolderScaner.Instance.StartProcessing(selectedFolder);
        }

        /// <summary>
        /// Show the about dialog
        /// </summary>
        private void CommandBinding_Executed_AboutApplication(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                // The native window handle is passed as the dialog owner together with the current
                // UI culture LCID.
                System.Windows.Interop.HwndSource hwndSource = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this);

                int LCID = System.Threading.Thread.CurrentThread.CurrentUICulture.LCID;

                // Whatever ShowAboutDialog returns, the finally block still clears any override
                // cursor.
                if (Helper.ShowAboutDialog(hwndSource.Handle, LCID)) return;


            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Arguments for ExitApplication command
        /// </summary>
        private void CommandBinding_CanExecute_ExitApplication(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Exit from application
        /// </summary>
        private void CommandBinding_Executed_ExitApplication(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                // Any state other than Stoped, including Starting and Stopping, counts as
                // running and needs confirmation.
                if (FolderScaner.Instance.ScanProcessState != ProcessingState.Stoped)
                {
                    string question_ExitAppButMonitorIsRunning = (string)Application.Current.Resources["question_ExitAppButMonitorIsRunning"];
                    MessageBoxResult res = App.ShowMessageBox(question_ExitAppButMonitorIsRunning, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (res != MessageBoxResult.Yes) return;
                }

                // The flag is set before stopping, so it is already true by the time Shutdown
                // runs.
                _exiting = true;

                // Shows a wait cursor while StopProcessing runs; the finally block restores it
                // even if stopping or shutdown throws.
                Mouse.OverrideCursor = Cursors.Wait;

                FolderScaner.Instance.StopProcessing();

                Application.Current.Shutdown(0);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Change language for application
        /// </summary>
        private void CommandBinding_Executed_ChangeLanguage(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                // The command parameter must be a string holding an integer LCID; anything else
                // throws from the cast or Parse.
                int LCID = int.Parse((string)e.Parameter);
                // Choosing the language already in use does nothing and keeps the application
                // running.
                if (AppOptions.Instance.LCID == LCID) return;

                // The new LCID is stored in the options before processing stops and the
                // application shuts down.
                AppOptions.Instance.LCID = LCID;

                _exiting = true;

                Mouse.OverrideCursor = Cursors.Wait;

                FolderScaner.Instance.StopProcessing();

                // The flag lets startup code tell a localization restart apart from a normal exit;
                // the exit code Program.ChangeLanguage marks the same case.
                AppDomain.CurrentDomain.SetData("restart-for-change-localization", true);

                Application.Current.Shutdown(Program.ChangeLanguage);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Arguments for StartProcessing command
        /// </summary>
        private void CommandBinding_CanExecute_StartProcessing(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Start is enabled only in Stoped and Stop only in Working, so during Starting and
            // Stopping both are disabled until the state settles and the requery below runs.
            e.CanExecute = (FolderScaner.Instance.ScanProcessState == ProcessingState.Stoped);
        }

        /// <summary>
        /// Start monitoring folders for unprocessed files
        /// </summary>
        private void CommandBinding_Executed_StartProcessing(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                FolderScaner.Instance.StartProcessing();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Arguments for StopProcessing command
        /// </summary>
        private void CommandBinding_CanExecute_StopProcessing(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (FolderScaner.Instance.ScanProcessState == ProcessingState.Working);
        }

        /// <summary>
        /// Stop monitoring folders for unprocessed files
        /// </summary>
        private void CommandBinding_Executed_StopProcessing(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                FolderScaner.Instance.StopProcessing();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }


        private void CommandBinding_CanExecute_FileSelectionMode(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }


        /// <summary>
        /// Change file selection mode
        /// </summary>
        private void CommandBinding_Executed_FileSelectionMode(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // The parameter is the enum member name; Enum.Parse is case-sensitive here and throws
            // ArgumentException for an unknown name, which this handler does not catch.
            FileSelectionMode mode = (FileSelectionMode)Enum.Parse(typeof(FileSelectionMode), (string)e.Parameter);

            AppOptions.Instance.FileSelectionMode = mode;
        }

        /// <summary>
        /// Change logging settings
        /// </summary>
        private void CommandBinding_Executed_ChangeLogSettings(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                // The settings object from the log is handed to the dialog, and ApplySettings is
                // called only when the dialog returns true.
                IEventLogSettings eventLogSettings = CustomEventLog.Instance.GetSettings();

                bool? dialogResult = new LogSettingsDialog(eventLogSettings) { Owner = this }.ShowDialog();

                if (!dialogResult.HasValue || !dialogResult.Value)
                    return;

                CustomEventLog.Instance.ApplySettings(eventLogSettings);
            }
            catch (Exception error)
            {
                App.ShowMessageBox(error.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Logging window
        /// </summary>
        private LogWindow _eventLogWindow;

        /// <summary>
        /// Show the logging window
        /// </summary>
        private void CommandBinding_Executed_ShowLogViewWindow(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                // The log window is created lazily and the same instance is reused on every later
                // invocation.
                if (_eventLogWindow == null)
                    _eventLogWindow = new LogWindow();

                // A window that is not visible is shown and activated; a visible one is restored
                // from minimized if needed and then brought to the front.
                if (_eventLogWindow.Visibility != Visibility.Visible)
                {
                    _eventLogWindow.ShowActivated = true;
                    _eventLogWindow.Show();
                }
                else
                {
                    if (_eventLogWindow.WindowState == WindowState.Minimized)
                        _eventLogWindow.WindowState = WindowState.Normal;

                    _eventLogWindow.Activate();
                }

            }
            catch (Exception error)
            {
                App.ShowMessageBox(error.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Action delegate to invoke
        /// </summary>
        private static Action _invalidateCommandsAction = new Action(invalidateCommands);

        /// <summary>
        /// Invalidate commands
        /// </summary>
        private static void invalidateCommands()
        {
            // CommandManager does not observe ScanProcessState on its own, so CanExecute handlers
            // that read it are re-evaluated only when this is called.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            // Builds the XAML tree first, because the lines below use named elements such as
            // _notifyIcon and _listViewFolders.
            InitializeComponent();

            Uri iconUri = new Uri("pack://application:,,,/FenteNia.ico", UriKind.Absolute);
            _notifyIcon.IconSource = System.Windows.Media.Imaging.BitmapFrame.Create(iconUri);

            // The list view binds directly to the scanner's folder collection, so adds and removes
            // made through FolderScaner appear without further code here.
            _listViewFolders.ItemsSource = FolderScaner.Instance.FoldersList;

            // Restores the saved bounds from AppOptions; these are only ever saved while the
            // window is in Normal state.
            Rect windowPosition = AppOptions.Instance.WindowPosition;
            Left   = windowPosition.Left;
            Top    = windowPosition.Top;
            Width  = windowPosition.Width;
            Height = windowPosition.Height;


            WindowState = AppOptions.Instance.WindowState;
            // Remembers the stored non-minimized state before the tray option can minimize the
            // window, so the first toggle from the tray restores it, for example back to
            // Maximized.
            _originalState = WindowState;

            _stopEvent = new System.Threading.AutoResetEvent(false);

            // Starting in the tray is done by minimizing; Window_Loaded then calls
            // Window_StateChanged, which hides the taskbar button and unchecks the show menu item.
            if (AppOptions.Instance.RunInSystemTray)
            {
                WindowState = WindowState.Minimized;
            }
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// Kept in a field so Window_Closed unsubscribes the same delegate instance that
        /// Window_Loaded subscribed.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler _handlerFolderScanerPropertyChanged;

        /// <summary>
        /// Property for the FolderScaner singleton has been changed
        /// </summary>
        private void handleFolderScanerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ScanProcessState changes matter because the Start and Stop CanExecute handlers
            // read nothing else from the scanner.
            if (e.PropertyName == nameof(FolderScaner.ScanProcessState))
            {
                // The requery is posted to the application dispatcher rather than called directly,
                // so it runs on the UI thread whatever thread raised the event; the cached static
                // delegate is reused for every post.
                Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal, _invalidateCommandsAction);
            }
        }

        /// <summary>
        /// Window has been shown first time
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Syncs ShowInTaskbar and the menu check with the initial state, which StateChanged
            // may not have reported yet.
            Window_StateChanged(sender, EventArgs.Empty);

            // Creates the delegate only on the first call and reuses it afterwards.
            _handlerFolderScanerPropertyChanged = _handlerFolderScanerPropertyChanged ?? handleFolderScanerPropertyChanged;
            FolderScaner.Instance.PropertyChanged += _handlerFolderScanerPropertyChanged;
            
        }

        /// <summary>
        /// Closing
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            System.Windows.Threading.Dispatcher dispatcher = Application.Current.Dispatcher;
            // While the dispatcher is not shutting down, a close request is cancelled and becomes
            // a minimize to tray; only Application.Current.Shutdown, used by the exit and language
            // commands, lets the window really close.
            if (!(dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished))
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Window has beed closed
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Disposing the notify icon removes it from the tray; the scanner singleton outlives
            // the window, so the handler is detached here.
            _notifyIcon.Dispose();
            FolderScaner.Instance.PropertyChanged -= _handlerFolderScanerPropertyChanged;
        }

        /// <summary>
        /// Window state has changed, change visible in task bar
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState != WindowState.Minimized)
            {
                // Only non-minimized states are saved, so a later start never restores the window
                // minimized from this value; only the tray option does that.
                AppOptions.Instance.WindowState = this.WindowState;
            }

            // A minimized window has no taskbar button and is reachable only through the notify
            // icon.
            ShowInTaskbar = (WindowState != WindowState.Minimized);
            _menuItemShowWindow.IsChecked = (WindowState != WindowState.Minimized);
        }

        /// <summary>
        /// Last non-minimized state, used to restore to Normal or Maximized when the tray toggle
        /// un-minimizes the window.
        /// </summary>
        WindowState _originalState;

        /// <summary>
        /// Toggle application window
        /// </summary>
        private void ToggleWindowVisible()
        {
            // Records the current state before minimizing, so the next toggle restores it exactly.
            if (this.WindowState != WindowState.Minimized)
            {
                _originalState = this.WindowState;
                this.WindowState = WindowState.Minimized;
            }
            else
            {
                // Activate brings the restored window to the foreground.
                WindowState = _originalState;
                this.Activate();
            }
        }

        /// <summary>
        /// Show window menu item has been clicked
        /// </summary>
        private void _menuItemShowWindow_Click(object sender, RoutedEventArgs e)
        {
            ToggleWindowVisible();
        }

        /// <summary>
        /// Notify icon has been left mouse down arrived
        /// </summary>
        private void _notifyIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            ToggleWindowVisible();
        }

        /// <summary>
        /// Save window position
        /// </summary>
        private void SaveWindowPosition()
        {
            // Skipped until the constructor has finished, see _stopEvent.
            if (_stopEvent == null)
                return;

            Rect rect = new Rect(this.Left, this.Top, this.Width, this.Height);
            AppOptions.Instance.WindowPosition = rect;
        }

        /// <summary>
        /// Location has been changed
        /// </summary>
        private void _self_LocationChanged(object sender, EventArgs e)
        {
            // Only Normal-state bounds are saved, so maximizing or minimizing does not overwrite
            // the stored restore rectangle.
            if (this.WindowState != WindowState.Normal) return;
            SaveWindowPosition();
        }
        /// <summary>
        /// Size has been changed
        /// </summary>
        private void _self_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Same rule as for location: a size change while maximized or minimized is ignored.
            if (this.WindowState != WindowState.Normal) return;
            SaveWindowPosition();
        }
        #endregion


        /// <summary>
        /// Allow only digit keys in the timeout box
        /// </summary>
        private void _textBoxTimeout_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only the Key value is checked, top row D0 to D9 or numeric pad NumPad0 to NumPad9;
            // every other key is marked handled and does not reach the text box.
            bool isDigit = (e.Key >= Key.D0 && e.Key <= Key.D9);
            bool isNumPadDigit = (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9);

            // Setting Handled stops the key from being processed further by the text box.
            if (!isDigit && !isNumPadDigit)
                e.Handled = true;
        }

        private void _listViewFolders_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Delete acts only with a selection because execRemoveFolder reads the selected
                // folder's path.
                case System.Windows.Input.Key.Delete:
                    if (_listViewFolders.SelectedItem != null)
                    {
                        e.Handled = true;
                        execRemoveFolder();
                    }
                    break;
                // Insert adds a folder whether or not a row is selected.
                case System.Windows.Input.Key.Insert:
                    e.Handled = true;
                    execAddFolder();
                    break;
            }
        }
    }


    #region Converters
    /// <summary>
    /// Turns enum values shown in the UI into localized display names taken from application
    /// resources; ConvertBack is not supported.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(string), typeof(object))]
    public sealed class NameConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // A null value throws rather than falling through to the not-converted text.
            if (value == null)
                throw new ArgumentNullException("value");

            string name = null;

            // Each switch is the body of its if, so exactly one switch runs, chosen by the value's
            // runtime type; an unlisted type or member leaves name null.
            if (value is ProcessingState)
            switch ((ProcessingState)value)
            {
                case ProcessingState.Starting:
                    name = (string)Application.Current.Resources["displayName_ProcessingState_Activating"];
                    break;
                case ProcessingState.Stoped:
                    name = (string)Application.Current.Resources["displayName_ProcessingState_Inactive"];
                    break;
                case ProcessingState.Stopping:
                    name = (string)Application.Current.Resources["displayName_ProcessingState_Deactivating"];
                    break;
                case ProcessingState.Working:
                    name = (string)Application.Current.Resources["displayName_ProcessingState_Active"];
                    break;
            }
            else if (value is FolderProcessingMode)
            switch ((FolderProcessingMode)value)
            {
                case FolderProcessingMode.Deep:
                    name = (string)Application.Current.Resources["displayName_FolderProcessingMode_Deep"];
                    break;
                case FolderProcessingMode.Flat:
                    name = (string)Application.Current.Resources["displayName_FolderProcessingMode_Flat"];
                    break;
            }
            else if (value is Audio.SoundNormalizationMode)
            switch ((Audio.SoundNormalizationMode)value)
            {
                case Audio.SoundNormalizationMode.PeakMode:
                    name = (string)Application.Current.Resources["displayName_SoundNormalizationMode_Max"];
                    break;
                case Audio.SoundNormalizationMode.RmsMode:
                    name = (string)Application.Current.Resources["displayName_SoundNormalizationMode_Rms"];
                    break;
                case Audio.SoundNormalizationMode.BS1770_3:
                    name = (string)Application.Current.Resources["displayName_SoundNormalizationMode_BS1770_23"];
                    break;
            }
            else if (value is FolderProcessingStatus)
            switch ((FolderProcessingStatus)value)
            {
                case FolderProcessingStatus.Idle:
                    name = (string)Application.Current.Resources["displayName_FolderProcessingStatus_Idle"];
                    break;
                case FolderProcessingStatus.ProcessingFile:
                    name = (string)Application.Current.Resources["displayName_FolderProcessingStatus_ProcessingFile"];
                    break;
                case FolderProcessingStatus.Scanning:
                    name = (string)Application.Current.Resources["displayName_FolderProcessingStatus_Scanning"];
                    break;
                case FolderProcessingStatus.Waiting:
                    name = (string)Application.Current.Resources["displayName_FolderProcessingStatus_Waiting"];
                    break;
            }

            // Doubled braces are literal braces in String.Format, so an unmatched boxed int 5
            // produces {Not Converted Value: "5"}.
            if (name == null)
                name = string.Format("{{Not Converted Value: \"{0}\"}}", value);

            return name;
        }
        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }


    /// <summary>
    /// Maps a value to one of two configurable opacities, Opacity1 for a set value and Opacity0
    /// otherwise; both default to 0 until set from XAML.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(bool), typeof(double))]
    public sealed class OpacityConverter : System.Windows.Data.IValueConverter
    {
        #region Fields

        private double _opacity0;
        private double _opacity1;

        #endregion
        #region Public Properties

        public double Opacity0
        {
            get { return _opacity0; }
            set { _opacity0 = value; }
        }

        public double Opacity1
        {
            get { return _opacity1; }
            set { _opacity1 = value; }
        }

        #endregion
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // A null value, including an empty nullable, always gives Opacity0.
            if (value == null)
                return _opacity0;

            // Any boxed int unboxes to a Nullable<int> with a value, so every int, 0 included,
            // yields Opacity1.
            var nullable = value as Nullable<int>;

            if (nullable != null)
                return nullable.HasValue ? _opacity1 : _opacity0;

            // A value that is neither int nor bool gives Opacity0; a bool gives Opacity1 only when
            // true.
            if (!(value is bool))
                return _opacity0;
            else if ((bool)value)
                return _opacity1;

            return _opacity0;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }


    /// <summary>
    /// Returns true when the binding parameter equals the current UI culture LCID; the bound value
    /// itself is ignored.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(object), typeof(bool))]
    public sealed class CurrentLanguageConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            var currentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;

            // string.Equals(object) matches only a string parameter, so with LCID 1033 the
            // parameter "1033" gives true, while a boxed int 1033 gives false.
            return currentCulture.LCID.ToString().Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

    #endregion
    #region Checkers

    /// <summary>
    /// Validates that text parses as an Int32 within the inclusive range Min to Max; both bounds
    /// default to 0, so an unconfigured rule accepts only 0.
    /// </summary>
    public class IntRangeRule : System.Windows.Controls.ValidationRule
    {
        private int _min;
        private int _max;

        public IntRangeRule()
        {
        }

        public Int32 Min
        {
            get { return _min; }
            set { _min = value; }
        }

        public Int32 Max
        {
            get { return _max; }
            set { _max = value; }
        }

        public override System.Windows.Controls.ValidationResult Validate(object value,
            System.Globalization.CultureInfo cultureInfo)
        {
            // The value must be a string or null; any other type makes the cast throw instead of
            // returning a validation result.
            string str = (string)value;
            Int32 val = 0;

            try
            {
                // Null or empty text is treated as 0 without parsing, so with Min 1 and Max 60 an
                // empty box fails the range check.
                if (!string.IsNullOrEmpty(str))
                    val = Int32.Parse(str);
            }
            catch (Exception e)
            {
                return new ValidationResult(false, e.Message);
            }

            // Inclusive on both ends: with Min 1 and Max 60, "1" and "60" pass, "75" fails with
            // the range message, and "abc" already failed above with the parse exception text.
            if (Min > val || val > Max)
                return new ValidationResult(false, "Please enter a value in the range: " + Min + " - " + Max + ".");

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }
    #endregion
}
