/*
 * Handles digit-only password entry in one window with two layouts. The input layout grants
 * configuring rights, and the change layout takes the old password, the new one and the new one
 * repeated. The IsInputPassDialog and IsChangePassDialog flags on Global.mainWindow_VM decide
 * which layout reacts to keys, and typed digits go into Password objects kept on that view model.
 * Each digit lights the circle at the current length before it is added, and each removal dims the
 * circle at the new length, so circle index and password length stay in step. A full password
 * triggers the check or the change request and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Melissa
{
    /// <summary>
    /// Логика взаимодействия для PassDialogWindow.xaml
    /// </summary>
    public partial class PassDialogWindow : Window
    {
        public PassDialogWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clicking the text starts the change-password flow through the main view model.
        /// </summary>
        private void TextBlock_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Global.mainWindow_VM.OpenChangePassDialog();
        }

        private void dragWindow(object sender, MouseButtonEventArgs e)
        {
            if (Global.IsResizingWindow) { return; }

            try
            {
                DragMove();
            }
            catch (Exception ex)
            {

            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Window mainWindow = Application.Current.MainWindow;
            this.Left = mainWindow.Left + (mainWindow.Width - this.ActualWidth) / 2;
            this.Top = mainWindow.Top + (mainWindow.Height - this.ActualHeight) / 2;
        }

        /// <summary>
        /// Dims every input circle, gives the view model a fresh empty password and sets input
        /// mode, then blocks in ShowDialog until the window closes.
        /// </summary>
        public void OpenPassDialog()
        {
            InputPassMainGrid.Visibility = Visibility.Visible;
            ChangePassMainGrid.Visibility = Visibility.Collapsed;

            var passCircleGrid = (Grid)InputPassMainGrid.FindName("PassInputCircleGrid");
            for (int i = 0; i < passCircleGrid.Children.Count; i++)
            {
                ((Ellipse)passCircleGrid.Children[i]).Opacity = 0.2;
            }

            Global.mainWindow_VM.CurrentInputedPassword = new Model.Password();
            Global.mainWindow_VM.IsInputPassDialog = true;
            Global.mainWindow_VM.IsChangePassDialog = false;


            this.ShowDialog();
        }

        /// <summary>
        /// Switches the same window to the change layout without showing it again. The loop uses
        /// OldPassCircleGrid's count as the index for all three grids, so the other two need at
        /// least that many circles. Repeat circles get back their grey fill, which typing replaces
        /// with a lighter one.
        /// </summary>
        public void OpenChangePassDialog()
        {
            InputPassMainGrid.Visibility = Visibility.Collapsed;
            ChangePassMainGrid.Visibility = Visibility.Visible;

            for (int i = 0; i < OldPassCircleGrid.Children.Count; i++)
            {
                ((Ellipse)OldPassCircleGrid.Children[i]).Opacity = 0.2;
                ((Ellipse)NewPassCircleGrid.Children[i]).Opacity = 0.2;
                Ellipse els = (Ellipse)NewPassAgainCircleGrid.Children[i];
                els.Fill = new SolidColorBrush { Color = Color.FromRgb(171, 171, 171) };
                els.Opacity = 0.2;
            }

            Global.mainWindow_VM.IsInputPassDialog = false;
            Global.mainWindow_VM.IsChangePassDialog = true;
            Global.mainWindow_VM.NewPassowrd = new Melissa.Model.Password();
            Global.mainWindow_VM.NewPasswordConfirm = new Melissa.Model.Password();
            Global.mainWindow_VM.CurrentInputedPassword = new Melissa.Model.Password();
        }

        private void ClosePassInput()
        {
            Close();
        }

        private void PassWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Global.mainWindow_VM.IsInputPassDialog)
            {
                if (e.Key == Key.Escape)
                {
                    this.ClosePassInput();
                }
                else if (((e.Key >= Key.D0) && (e.Key <= Key.D9)) || ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)))
                {
                    // Digit keys within each range have consecutive enum values, so subtracting
                    // the range start gives the digit; for example, NumPad7 minus NumPad0 is 7.
                    int digitKeyBase = 0;
                    if ((e.Key >= Key.D0) && (e.Key <= Key.D9)) { digitKeyBase = (int)Key.D0; }
                    else { digitKeyBase = (int)Key.NumPad0; }

                    // The circle at currentLength is lit before AddPassNum, so with two digits
                    // already typed the third digit lights circle 2.
                    if (Global.mainWindow_VM.CurrentInputedPassword.CanAddSymbol())
                    {
                        ((Ellipse)PassInputCircleGrid.Children[Global.mainWindow_VM.CurrentInputedPassword.currentLength]).Opacity = 1;
                        Global.mainWindow_VM.CurrentInputedPassword.AddPassNum((int)e.Key - digitKeyBase);
                        // Once the password is full it is checked. On success the authorization
                        // timer of Global.deviceVM is reset and permission becomes CONFIGURING.
                        // The window closes and InvokePasswordInput runs whether or not the check
                        // passed.
                        if (Global.mainWindow_VM.CurrentInputedPassword.CanAddSymbol())
                        {
                        }
                        else
                        {
                            // check the correct of the password
                            if (Global.mainWindow_VM.CheckPassword())
                            {
                                // the password is OK
                                Global.deviceVM.AuthorizationTimer = 0;
                                Global.MelissaData.devicePermission = Melissa.Model.PermissionType.CONFIGURING;
                            }
                            ClosePassInput();
                            Global.mainWindow_VM.InvokePasswordInput();
                        }
                    }
                }
                else if ((e.Key == Key.Back || e.Key == Key.Delete))
                {
                    // RemoveLastNum runs first, so currentLength already points at the removed
                    // digit's circle; length 3 becomes 2 and circle 2 is dimmed.
                    if (Global.mainWindow_VM.CurrentInputedPassword.CanRemoveSymbol())
                    {
                        Global.mainWindow_VM.CurrentInputedPassword.RemoveLastNum();
                        ((Ellipse)PassInputCircleGrid.Children[Global.mainWindow_VM.CurrentInputedPassword.currentLength]).Opacity = 0.2;
                    }
                }
            }
            else if (Global.mainWindow_VM.IsChangePassDialog)
            {
                if (e.Key == Key.Escape)
                {
                    this.ClosePassInput();
                    return;
                }

                if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                {
                    int digitKeyBase = 0;
                    if ((e.Key >= Key.D0) && (e.Key <= Key.D9)) { digitKeyBase = (int)Key.D0; }
                    else { digitKeyBase = (int)Key.NumPad0; }

                    // Digits fill the old password first, then the new one, then the repeat, each
                    // only after the one before it is full.
                    if (Global.mainWindow_VM.CurrentInputedPassword.CanAddSymbol())
                    {
                        ((Ellipse)OldPassCircleGrid.Children[Global.mainWindow_VM.CurrentInputedPassword.currentLength]).Opacity = 1;
                        Global.mainWindow_VM.CurrentInputedPassword.AddPassNum((int)e.Key - digitKeyBase);
                    }
                    else if (Global.mainWindow_VM.NewPassowrd.CanAddSymbol())
                    {
                        ((Ellipse)NewPassCircleGrid.Children[Global.mainWindow_VM.NewPassowrd.currentLength]).Opacity = 1;
                        Global.mainWindow_VM.NewPassowrd.AddPassNum((int)e.Key - digitKeyBase);
                    }
                    else if (Global.mainWindow_VM.NewPasswordConfirm.CanAddSymbol())
                    {
                        Ellipse els = (Ellipse)NewPassAgainCircleGrid.Children[Global.mainWindow_VM.NewPasswordConfirm.currentLength];
                        els.Fill = new SolidColorBrush { Color = Color.FromRgb(235, 235, 235) };
                        els.Opacity = 1;
                        Global.mainWindow_VM.NewPasswordConfirm.AddPassNum((int)e.Key - digitKeyBase);

                        if (Global.mainWindow_VM.NewPasswordConfirm.CanAddSymbol())
                        {
                            
                        }
                        else
                        {
                            // When the repeat is complete, the two new passwords are compared
                            // through GetPassword. On a match, the Modbus client of the connected
                            // device model starts the change, which is skipped if that client is
                            // null. On a mismatch the window closes and a message is shown.
                            if (Global.mainWindow_VM.NewPassowrd.GetPassword() == Global.mainWindow_VM.NewPasswordConfirm.GetPassword())
                            {
                                if (Global.MelissaConnection == MelissaType.Melissa)
                                {
                                    Global.deviceVM.modbusMelissa?.StartChangingPassword();
                                }
                                else if (Global.MelissaConnection == MelissaType.Melissa2_0)
                                {
                                    Global.deviceVM_2.modbusMelissa?.StartChangingPassword();
                                }
                                this.ClosePassInput();
                                return;
                            }
                            else
                            {
                                this.ClosePassInput();
                                Global.mainWindow_VM.ShowModalDialog("m_NewPass_NewPassAgain_DontMatch");
                                return;
                            }
                        }
                    }
                }
                else if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    // Backspace works in reverse order: it empties the repeat first, then the new
                    // password, then the old one, and restores the grey fill on repeat circles.
                    if (Global.mainWindow_VM.NewPasswordConfirm.CanRemoveSymbol())
                    {
                        Global.mainWindow_VM.NewPasswordConfirm.RemoveLastNum();
                        Ellipse els = (Ellipse)NewPassAgainCircleGrid.Children[Global.mainWindow_VM.NewPasswordConfirm.currentLength];
                        els.Fill = new SolidColorBrush { Color = Color.FromRgb(171, 171, 171) };
                        els.Opacity = 0.2;

                    }
                    else if (Global.mainWindow_VM.NewPassowrd.CanRemoveSymbol())
                    {
                        Global.mainWindow_VM.NewPassowrd.RemoveLastNum();
                        ((Ellipse)NewPassCircleGrid.Children[Global.mainWindow_VM.NewPassowrd.currentLength]).Opacity = 0.2;
                    }
                    else if (Global.mainWindow_VM.CurrentInputedPassword.CanRemoveSymbol())
                    {
                        Global.mainWindow_VM.CurrentInputedPassword.RemoveLastNum();
                        ((Ellipse)OldPassCircleGrid.Children[Global.mainWindow_VM.CurrentInputedPassword.currentLength]).Opacity = 0.2;
                    }

                }

                if (e.Key == Key.Escape)
                {
                    this.ClosePassInput();
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Only IsInputPassDialog is cleared here; IsChangePassDialog keeps its last value.
            Global.mainWindow_VM.IsInputPassDialog = false;
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            ClosePassInput();
        }
    }
}
