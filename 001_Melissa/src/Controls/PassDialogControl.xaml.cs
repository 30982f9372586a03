/*
 * Opens the password-change dialog through the main window view model when the preview mouse-down
 * handler fires.
 */
using Melissa.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melissa.Controls
{
    /// <summary>
    /// Interação lógica para PassDialogControl.xam
    /// </summary>
    public partial class PassDialogControl : UserControl
    {
        public PassDialogControl()
        {
            InitializeComponent();
        }
        private void TextBlock_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Global.mainWindow_VM.OpenChangePassDialog();
        }
    }
}
