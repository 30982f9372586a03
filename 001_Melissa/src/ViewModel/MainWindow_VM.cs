/*
 * Drives the main window's password dialog, a stack of modal windows and the message overlay drawn
 * inside the main window. The password dialog is held in passDialog from OpenPassInputDialog until
 * its Closed handler clears the field, so the change-password switch and ClosePassInput act only
 * on a dialog that is still open. CheckPassword picks the device password from whichever
 * configuration matches the current connection. Modal windows are kept in a list in the order they
 * opened; the progress, statistics and close calls act on the last one, and a window leaves the
 * list when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Melissa.Controls;
using Melissa.Model;

namespace Melissa.ViewModel
{
    /// <summary>
    /// Модель главного окна: ввод и смена пароля, модальные окна и сообщения
    /// </summary>
    public class MainWindow_VM
    {
        public Frame mainFrame;

        public bool IsInputPassDialog;
        /// <summary>
        /// Reset to false by the password dialog's Closed handler, so it never outlives the dialog.
        /// </summary>
        public bool IsChangePassDialog;
        /// <summary>
        /// True while at least one window made by NewModalDialog has not raised Closed yet.
        /// </summary>
        public bool IsModalDialog => modalDialogs.Count > 0;
        /// <summary>
        /// Выставляется кнопкой подтверждения окна ModalDialogWindow
        /// </summary>
        public bool isConfirmDeleteGroup;

        /// <summary>
        /// Filled by the password dialog; CheckPassword compares it and ClearPassword empties it.
        /// </summary>
        public Password CurrentInputedPassword = new Password();
        public Password NewPassowrd = new Password();
        public Password NewPasswordConfirm = new Password();

        /// <summary>
        /// Пароль введён полностью
        /// </summary>
        public event Action PasswordIsInputed;

        /// <summary>
        /// Null whenever no password dialog is open: set in OpenPassInputDialog and cleared in its
        /// Closed handler.
        /// </summary>
        private PassDialogWindow passDialog;
        /// <summary>
        /// Открытые окна сообщений, последнее - верхнее
        /// </summary>
        private readonly List<ModalDialogWindow> modalDialogs = new List<ModalDialogWindow>();

        #region Пароль
        public void InvokePasswordInput()
        {
            // With no subscribers the null-conditional call does nothing.
            PasswordIsInputed?.Invoke();
        }

        /// <summary>
        /// Модально: после возврата введённый пароль в CurrentInputedPassword
        /// </summary>
        public void OpenPassInputDialog()
        {
            // Each call replaces the field with a new window; the handler below restores the
            // closed state.
            passDialog = new PassDialogWindow();
            passDialog.Closed += (s, e) =>
            {
                // After this, ClosePassInput does nothing until a new dialog is opened.
                passDialog = null;
                IsChangePassDialog = false;
            };
            passDialog.OpenPassDialog();
        }

        /// <summary>
        /// Переключает открытое окно ввода на смену пароля
        /// </summary>
        public void OpenChangePassDialog()
        {
            // Requires an open password dialog: passDialog is used without a null check.
            passDialog.OpenChangePassDialog();
        }

        public void ClosePassInput()
        {
            passDialog?.Close();
        }

        /// <summary>
        /// Введённый пароль совпадает с паролем из конфигурации устройства
        /// </summary>
        public bool CheckPassword()
        {
            // Melissa 2.0 reads SetupPassword from the device view model's working config;
            // otherwise a version-2 header selects ConfigContainer and any other version falls
            // back to ConfigContainerVer1.
            int devicePassword;
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
                devicePassword = Global.deviceVM_2.TempDeviceConfig.DeviceSettings.SetupPassword;
            else if (ConfigContainer.original.header.version == 2)
                devicePassword = ConfigContainer.original.systemConfig.mbusPwd;
            else
                devicePassword = ConfigContainerVer1.original.systemConfig.mbusPwd;

            // Example: if mbusPwd is 1234, only an entered password whose GetPassword value is
            // 1234 passes.
            return CurrentInputedPassword.GetPassword() == devicePassword;
        }

        public void ClearPassword()
        {
            CurrentInputedPassword.ClearPass();
        }

        public void ClearPermission()
        {
            // Drops the session's rights back to view-only.
            Global.MelissaData.devicePermission = PermissionType.VIEW_ONLY;
        }
        #endregion

        #region Модальные окна
        private ModalDialogWindow NewModalDialog()
        {
            ModalDialogWindow dialog = new ModalDialogWindow();
            // Added before the window is shown, so the list order matches the stacking order and
            // LastOrDefault finds the top window.
            modalDialogs.Add(dialog);
            // The lambda captures this exact window, so closing any window removes only it, even
            // if it is not the top one.
            dialog.Closed += (s, e) => modalDialogs.Remove(dialog);
            return dialog;
        }

        /// <summary>
        /// Each Show method creates a new tracked window, so a second call stacks a window above
        /// the first.
        /// </summary>
        public void ShowModalDialog(string key)
        {
            NewModalDialog().ShowDialog(key);
        }

        public void ShowModalDialogWithText(string text)
        {
            NewModalDialog().ShowDialogTextStr(text);
        }

        public void ShowProgressBarDialog(string key, ModalDialogWindow.CloseDialogEvent closeEvent)
        {
            NewModalDialog().ShowProgressBarDialog(key, closeEvent);
        }

        public void ShowSensorStatsDialog(ushort sensIndex)
        {
            NewModalDialog().ShowSensorStatsDialog(sensIndex);
        }

        /// <summary>
        /// Закрывает верхнее окно; можно вызывать из любого потока
        /// </summary>
        public void CloseModalDialog()
        {
            // Dispatcher.Invoke runs the close on the UI thread and waits; the resulting Closed
            // event removes the window from the list.
            Application.Current.Dispatcher.Invoke(() => modalDialogs.LastOrDefault()?.Close());
        }

        public void SetModalProgressBarMax(float val)
        {
            // Unlike CloseModalDialog these setters run on the caller's thread, and they are
            // ignored when no window is open.
            modalDialogs.LastOrDefault()?.SetProgressBarMax(val);
        }

        public void SetModalProgressBarVal(float val)
        {
            modalDialogs.LastOrDefault()?.SetProgressBarValue(val);
        }

        public void SetSensDiag(ushort[] data, ushort sensIndex)
        {
            modalDialogs.LastOrDefault()?.SetSensorStats(data, sensIndex);
        }

        /// <summary>
        /// Масштаб графика архива по выбранному периоду дат
        /// </summary>
        public void ShowModalEditScaleDateTime()
        {
            DateTimeEventsFilter dateFilter = new DateTimeEventsFilter();
            dateFilter.SetHeaderText("m_Period");
            dateFilter.Owner = Application.Current.MainWindow;
            // Shown modally over the main window; the code below runs after it closes.
            dateFilter.ShowDialog();
            if (!dateFilter.isDataConfirmed)
                return;

            // мс от 01.01.1970, день "по" включается целиком
            double min = (dateFilter.CalendarFrom.SelectedDate.Value.Ticks - Global.TICKS_FROM_01_01_1970) / 10000;
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds; AddDays(1) moves the end
            // to the next midnight, so picking the same day for both ends gives a range 86,400,000
            // ms wide.
            double max = (dateFilter.CalendarTo.SelectedDate.Value.AddDays(1).Ticks - Global.TICKS_FROM_01_01_1970) / 10000;
            // The scale is applied to the view model of the generation that is connected.
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
                Global.deviceVM_2.SetMinMaxScaleDate(min, max);
            else
                Global.deviceVM.SetMinMaxScaleDate(min, max);
        }
        #endregion

        #region Сообщения поверх главного окна
        public void ShowModalLikeMessage(MessageIds messageId)
        {
            Global.mainWindowView.ModalMessage.ShowDefaultMessage(messageId);
            // The overlay stays visible until CloseModalLikeDialog collapses it.
            Global.mainWindowView.ModalMessage.Visibility = Visibility.Visible;
        }

        public void ShowModalLikeMessage_ConfirmCanel(MessageIds messageId, ModalLikeDialog.CloseDialogEvent confirmEvent, ModalLikeDialog.CloseDialogEvent closeEvent)
        {
            // The confirm and close callbacks are passed on to the overlay control, which calls
            // them.
            Global.mainWindowView.ModalMessage.ShowCofirmCanelDialog(messageId, confirmEvent, closeEvent);
            Global.mainWindowView.ModalMessage.Visibility = Visibility.Visible;
        }

        public void CloseModalLikeDialog()
        {
            // Only hides the overlay; its content is not reset.
            Global.mainWindowView.ModalMessage.Visibility = Visibility.Collapsed;
        }
        #endregion
    }
}
