/*
 * Code-behind for a dialog that edits a FolderSettings object bound as its DataContext. It handles
 * either a new folder (Owner is null and the path can be browsed) or an existing one (browsing is
 * disabled). OK first runs the settings' own validation, then asks FolderScaner.CheckAdd whether
 * the path clashes with a listed folder. The dialog closes with DialogResult true only when there
 * is no clash, or when an edited folder finds its own entry. The caller sees the chosen values in
 * the same FolderSettings instance it passed in.
 */
#region Using directives

using System;
using System.IO;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Input;
using BelleNex;
using BelleNex.Audio;

#endregion

namespace BelleNex
{

    public partial class FolderSelectDialog
    {
        #region Fields

        private readonly FolderSettings _folderSettings;

        private readonly FolderBrowserDialog _folderBrowserDialog;

        /// <summary>
        /// Static, so the last browsed folder is remembered across dialog instances for the life of
        /// the process.
        /// </summary>
        private static string lastSelectedFolder;

        #endregion

        #region Public

        public FolderSelectDialog(FolderSettings settings)
        {
            _folderSettings = settings;

            _folderBrowserDialog = new FolderBrowserDialog();
            _folderBrowserDialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // Looked up before InitializeComponent, so only resources outside this window can
            // supply the text; a missing key leaves it null.
            _folderBrowserDialog.Description = (string)TryFindResource("FolderBrowserDialog_Description");
            if (lastSelectedFolder != null)
            {
                _folderBrowserDialog.SelectedPath = lastSelectedFolder;
            }

            InitializeComponent();

            // A null Owner marks a folder not yet in the list, so the dialog is titled for adding
            // and the path is browsable. Otherwise the path is fixed and only its settings change.
            if (settings.Owner == null)
            {
                Title = (string)App.Current.Resources["windowTitle_AddNewFolder"];
                _buttonBrowse.IsEnabled = true; // Default
            }
            else
            {
                Title = (string)App.Current.Resources["windowTitle_FolderProperties" ];
                _buttonBrowse.IsEnabled = false;
            }

            DataContext = _folderSettings;
        }

        #endregion

        #region Private

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.DialogResult dr = _folderBrowserDialog.ShowDialog();
            // Only an OK result updates the path and the remembered folder; cancelling leaves both
            // unchanged.
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                _folderSettings.FolderPath = _folderBrowserDialog.SelectedPath;
                lastSelectedFolder = _folderSettings.FolderPath;
            }
        }

        private void ShowMessageBox(string messageFormatKey, FSPath folderPath, FSPath conflictPath)
        {
            // The resource format receives the edited path as {0} and the conflicting path as {1}.
            string msgFormat  = (string)TryFindResource(messageFormatKey);
            string messageText = string.Format(msgFormat, folderPath.Value, conflictPath.Value);
            App.ShowMessageBox(this, messageText, MessageBoxImage.Warning);
        }

        private void _buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Invalid settings keep the dialog open, with no message shown from here.
            if (!_folderSettings.EnsureIsValid())
            {
                return;
            }

            FSPath path = FSPath.CreateFolderPath(_folderSettings.FolderPath);
            FolderProcessingMode mode = _folderSettings.ProcessingMode;
            ProcessingFolder conflictFolder;
            // conflictFolder names the clashing folder that the messages below display.
            AddFolderResult result = FolderScaner.Instance.CheckAdd(path, mode, out conflictFolder);
            switch (result)
            {
                case AddFolderResult.ChildExist:
                {
                    ShowMessageBox("MessageFormat_ChildFolderExist", path, conflictFolder.Path);
                    break;
                }

                case AddFolderResult.ParentExist:
                {
                    ShowMessageBox("MessageFormat_ParentFolderExist", path, conflictFolder.Path);
                    break;
                }

                case AddFolderResult.AlreadyExist:
                {
                    // When editing, the folder matches its own entry, so that match is accepted;
                    // for a new folder it is a duplicate.
                    if (_folderSettings.Owner == null)
                    {
                        ShowMessageBox("MessageFormat_ThisFolderExist", path, conflictFolder.Path);
                    }
                    else
                    {
                        DialogResult = true;
                        Close();
                    }
                    break;
                }

                // Any other result counts as no conflict.
                default:
                {
                    DialogResult = true;
                    Close();
                    break;
                }
            }
        }

        #region CommandBinding

        private void CommandBinding_CanExecute_NormalizationMode(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_NormalizationMode(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter must be a member name, such as "RmsMode"; any other text makes
            // Enum.Parse throw.
            SoundNormalizationMode mode = (SoundNormalizationMode)Enum.Parse(typeof (SoundNormalizationMode), (string)e.Parameter);
            _folderSettings.SoundNormalizationMode = mode;
        }

		#endregion

		/// <summary>
		/// Blocks every key except digits, minus and the period or decimal keys by marking the
		/// event as handled.
		/// </summary>
		private void TextBox_KeyDown( object sender, System.Windows.Input.KeyEventArgs e )
		{
			if ( (Key.D0 <= e.Key && e.Key <= Key.D9) ||
				 (Key.NumPad0 <= e.Key && e.Key <= Key.NumPad9) ||
				 Key.Subtract == e.Key ||
				 Key.OemMinus == e.Key ||
				 Key.OemPeriod == e.Key ||
				 Key.Decimal == e.Key)
			{
			}
			else
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Same filter, but it lets through digits only.
		/// </summary>
		private void TextBox_KeyDown_DigitsOnly( object sender, System.Windows.Input.KeyEventArgs e )
		{
			if ( (Key.D0 <= e.Key && e.Key <= Key.D9) ||
				 (Key.NumPad0 <= e.Key && e.Key <= Key.NumPad9) )
			{
			}
			else
			{
				e.Handled = true;
			}
		}       

		#endregion
    }
}
