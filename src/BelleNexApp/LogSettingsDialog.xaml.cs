using System.Windows;

namespace BelleNex
{
    /// <summary>
    /// Edits the log settings it is given; OK closes it with true, so the caller applies them.
    /// </summary>
    public partial class LogSettingsDialog : Window
    {
        public LogSettingsDialog(IEventLogSettings settings)
        {
            InitializeComponent();
            DataContext = settings;
        }

        private void _buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
