/*
 * Shows one of several prewritten messages in an in-window dialog and builds its buttons in code,
 * either a single Ok or an Ok/Cancel pair. ShowMessage picks the message by name, and the public
 * Show methods then add buttons whose clicks close the dialog through the main window view model
 * before running any stored callback. The two stored callbacks, closeDialog and confirmDialog,
 * live between calls, and only closeDialog is reset when a new message is shown.
 */
using System.Windows;
using System.Windows.Controls;
using Melissa.Model;

namespace Melissa.Controls
{
    /// <summary>
    /// Interação lógica para ModalLikeDialog.xam
    /// </summary>
    public partial class ModalLikeDialog : UserControl
    {
        public delegate void CloseDialogEvent();

        private CloseDialogEvent closeDialog;
        private CloseDialogEvent confirmDialog;

        public ModalLikeDialog()
        {
            InitializeComponent();
        }

        private void delBtn_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is closed before the callback runs, so a callback that opens another
            // dialog is not hidden straight away.
            Global.mainWindow_VM.CloseModalLikeDialog();
            if (closeDialog != null)
                closeDialog();
        }
        private void confirmBtnClick(object sender, RoutedEventArgs e)
        {
            Global.mainWindow_VM.CloseModalLikeDialog();
            if (confirmDialog != null)
                confirmDialog();
        }
       
        /// <summary>
        /// Every child of MessagesGrid is cast to TextBlock, so any other element type there throws
        /// InvalidCastException. Only the TextBlock whose Name equals the name mapped from
        /// messageId stays visible; if none matches, all are collapsed.
        /// </summary>
        private void ShowMessage(MessageIds messageId)
        {
            ButtonsGreed.Children.Clear();
            // confirmDialog is not cleared here and keeps whatever was last assigned.
            closeDialog = null;
            
            for (int i = 0; i < MessagesGrid.Children.Count; i++)
            {
                TextBlock txtBlk = (TextBlock)MessagesGrid.Children[i];

                if (txtBlk.Name == Global.langMessagesNames.GetMessageId(messageId))
                {
                    txtBlk.Visibility = Visibility.Visible;
                }
                else
                {
                    txtBlk.Visibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// ShowMessage nulls closeDialog, so AddCloseDialogEvent must be called after this method
        /// for Ok to run a callback.
        /// </summary>
        public void ShowDefaultMessage(MessageIds messageId)
        {
            ShowMessage(messageId);
            ButtonsGreed.Children.Clear();

            Button btn = new Button();
            ButtonsGreed.Children.Add(btn);

            btn.Click += delBtn_Click;

            Style greenRoundedBtnText_Style = Application.Current.FindResource("GreenRoundedBtnText") as Style;
            Style greenRoundedBtnStyle = Application.Current.FindResource("GreenRoundedBtn") as Style;
            btn.Style = greenRoundedBtnStyle;
            btn.Width = 50;

            // The single button spans both columns that the Ok/Cancel layout uses.
            btn.SetValue(Grid.ColumnSpanProperty, 2);

            TextBlock txtBlk = new TextBlock();
            txtBlk.Text = "Ok";
            txtBlk.Style = greenRoundedBtnText_Style;
            btn.Content = txtBlk;
        }

        public void ShowCofirmCanelDialog(MessageIds messageId, CloseDialogEvent confirmevent_, CloseDialogEvent closeEvent_)
        {
            ShowMessage(messageId);

            // The callbacks are assigned after ShowMessage, because ShowMessage would otherwise
            // clear closeDialog.
            closeDialog = closeEvent_;
            confirmDialog = confirmevent_;

            Button OkButton = new Button();
            Style greenRoundedBtnText_Style = Application.Current.FindResource("GreenRoundedBtnText") as Style;
            Style greenRoundedBtnStyle = Application.Current.FindResource("GreenRoundedBtn") as Style;
            OkButton.Style = greenRoundedBtnStyle;
            OkButton.Width = 50;
            OkButton.SetValue(Grid.ColumnProperty, 0);

            TextBlock txtBlk = new TextBlock();
            txtBlk.Text = "Ok";
            txtBlk.Style = greenRoundedBtnText_Style;
            OkButton.Content = txtBlk;
            ButtonsGreed.Children.Add(OkButton);
            OkButton.Click += confirmBtnClick;

            Button CancelButton = new Button();
            CancelButton.Style = greenRoundedBtnStyle;
            CancelButton.Width = 100;
            CancelButton.SetValue(Grid.ColumnProperty, 1);

            txtBlk = new TextBlock();
            txtBlk.Text = "Cancel";
            txtBlk.Style = greenRoundedBtnText_Style;
            CancelButton.Content = txtBlk;
            ButtonsGreed.Children.Add(CancelButton);

            // Cancel shares the default close handler, so it closes the dialog and then runs
            // closeEvent_.
            CancelButton.Click += delBtn_Click;
        }
        public void AddCloseDialogEvent(CloseDialogEvent closeDialogEvent)
        {
            closeDialog = closeDialogEvent;
        }
        public void AddConfirmDialogEvent(CloseDialogEvent confirmDialogEvent)
        {
            confirmDialog = confirmDialogEvent;
        }
        /// <summary>
        /// Runs closeDialog without closing the dialog through the view model.
        /// </summary>
        public void CallCloseDiagEvents()
        {
            if (closeDialog != null)
                closeDialog();
        }
    }
}
