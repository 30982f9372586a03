/*
 * A confirm, decline or close dialog whose answer is kept in a WindowDialogResult field and
 * returned by the static Show methods after ShowDialog ends. The overload with text puts the
 * message into TextMsg before showing. Each button sets the field before closing, so callers can
 * tell an explicit decline from closing the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melissa.ModalDiaglogs
{
    /// <summary>
    /// Логика взаимодействия для YesNoModalDialog.xaml
    /// </summary>
    public partial class YesNoModalDialog : Window
    {
        /// <summary>
        /// Holds the enum's default value until one of the buttons sets it.
        /// </summary>
        WindowDialogResult WindowDialogResult;

        public YesNoModalDialog()
        {
            InitializeComponent();
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            // The close button ends the dialog with Close, while the other two set DialogResult;
            // the field is what separates Close from NotConfirm.
            WindowDialogResult = WindowDialogResult.Close;
            Close();
        }

        private void Confirm_BttnClick(object sender, RoutedEventArgs e)
        {
            WindowDialogResult = WindowDialogResult.Confirm;
            DialogResult = true;
        }

        private void UnConfirm_BttnClick(object sender, RoutedEventArgs e)
        {
            WindowDialogResult = WindowDialogResult.NotConfirm;
            DialogResult = false;
        }

        public static WindowDialogResult ShowYesNoModalDialog()
        {
            YesNoModalDialog mainModalDialog = new YesNoModalDialog
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            mainModalDialog.ShowDialog();
            // Read after ShowDialog returns, because the window object stays usable once it is
            // closed.
            return mainModalDialog.WindowDialogResult;
        }

        public static WindowDialogResult ShowYesNoModalDialog(string text)
        {
            YesNoModalDialog mainModalDialog = new YesNoModalDialog
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            mainModalDialog.TextMsg.Text = text;
            mainModalDialog.ShowDialog();
            return mainModalDialog.WindowDialogResult;
        }
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
        }
        private void MacSerial_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text whose first character is not a digit.
            e.Handled = !char.IsDigit(e.Text, 0);
        }
    }
}
