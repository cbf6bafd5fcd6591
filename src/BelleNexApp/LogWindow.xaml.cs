using System.ComponentModel;
using System.Windows;

namespace BelleNex
{
    /// <summary>
    /// Shows the records that the log keeps.
    /// </summary>
    public partial class LogWindow : Window
    {
        public LogWindow()
        {
            InitializeComponent();
            _listViewRecords.ItemsSource = CustomEventLog.Instance.Records;
        }

        /// <summary>
        /// Closing only hides the window, so that MainWindow can show the same one again; at the
        /// program's shutdown the close goes through.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
