/*
 * Asks the user to confirm or cancel an update, and each button handler sets DialogResult, which
 * closes the dialog and becomes the return value of ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace fw_update_ui
{
    /// <summary>
    /// Interaktionslogik für CustomDialog.xaml
    /// </summary>
    public partial class CustomDialog : Window
    {
        public CustomDialog()
        {
            InitializeComponent();
        }

        private void ButtonClick_UpdateCancelled(object sender, RoutedEventArgs e)
        {
            // This only works when the window was opened with ShowDialog, since WPF throws
            // otherwise.
            DialogResult = false;
        }
        private void ButtonClick_UpdateConfirmed(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
