// Stand-in for the maker's message box library (BelnoTia.Windows), which is not in these sources:
// MessageBoxForm.Show hands on to WPF's System.Windows.MessageBox.
using System.Windows;

namespace BelnoTia.Windows
{
    public static class MessageBoxForm
    {
        /// <summary>
        /// Shows the message over owner, or over no window when owner is null.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string text, string title,
                                            MessageBoxButton button, MessageBoxImage image)
        {
            return owner == null
                ? MessageBox.Show(text, title, button, image)
                : MessageBox.Show(owner, text, title, button, image);
        }
    }
}
