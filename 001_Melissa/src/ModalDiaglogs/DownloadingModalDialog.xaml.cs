/*
 * Runs caller-supplied work on a thread-pool thread while a modal progress window is shown, then
 * hands back a result code and any error text. The work starts on Loaded. When it returns, the
 * code is stored and DialogResult is set, which closes the window and lets the static Show method
 * wrap Result and ErrorStr. Closing the window, Escape and both buttons only raise the
 * cancellation flag. The work must poll it and return; nothing stops the work by force.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Melissa.ModalDiaglogs
{
    /// <summary>
    /// Carries the outcome back to the caller. ErrorStr is null unless the work threw, in which
    /// case it holds the exception message.
    /// </summary>
    public class ProgressWindowError
    {
        public ProgressWindowError(ProgressWindowErrorCode error, string errorStr)
        {
            Error = error;
            ErrorStr = errorStr;
        }
        public ProgressWindowErrorCode Error { get; }
        public string ErrorStr { get; }
    }
    
    /// <summary>
    /// Логика взаимодействия для DownloadingModalDialog.xaml
    /// </summary>
    public partial class DownloadingModalDialog : Window
    {
        /// <summary>
        /// Cancellation is cooperative: Cancel only sets this flag, and the work sees it only by
        /// polling IsCancellationRequested.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private ProgressWindowErrorCode Result { get; set; }
        private string ErrorStr { get; set; }

        /// <summary>
        /// The work receives a progress callback taking (current, total) and a cancellation poll.
        /// It returns an int that is read as a ProgressWindowErrorCode.
        /// </summary>
        public static ProgressWindowError ShowProgressDialog(string header, string message, Func<Action<uint, uint>, Func<bool>, int> func)
        {
            DownloadingModalDialog downloadingModalDialog = new DownloadingModalDialog(header, message, func);
            downloadingModalDialog.Owner = Application.Current.MainWindow;
            downloadingModalDialog.ShowDialog();
            return new ProgressWindowError(downloadingModalDialog.Result, downloadingModalDialog.ErrorStr);
        }

        public static ProgressWindowError ShowIndeterminateProgressDialog(string header, string message, Func<Func<bool>, int> func)
        {
            DownloadingModalDialog downloadingModalDialog = new DownloadingModalDialog(header, message, func);
            downloadingModalDialog.Owner = Application.Current.MainWindow;
            downloadingModalDialog.ShowDialog();
            return new ProgressWindowError(downloadingModalDialog.Result, downloadingModalDialog.ErrorStr);
        }

        private DownloadingModalDialog(string header, string message)
        {
            InitializeComponent();
            TextMessage.Text = message;
            ProgressDownload.Value = 0;
            // Closing before the work ends counts as a cancel; the window closes once the function returns.
            this.Closing += (sender, e) => { if (DialogResult == null) { e.Cancel = true; Cancel(); } };
        }
        private DownloadingModalDialog(string header, string message, Func<Action<uint, uint>, Func<bool>, int> func):this(header,
            message)
        {
            // Starting on Loaded means the work begins only after the window is up. The await
            // resumes on the UI thread, so setting DialogResult afterwards is allowed there.
            this.Loaded += (async (sender, e) =>
            {
                int result = await Task.Run(() =>
                {
                    try
                    {
                        return func(UpdateProgress, IsCancellationRequested);
                    }
                    catch (Exception ex)
                    {
                        // A thrown exception becomes a Failure code with its message kept. The
                        // awaited task therefore never faults, and the dialog still closes.
                        ErrorStr = $"Произошла ошибка: {ex.Message}";
                        return (int)ProgressWindowErrorCode.Failure;
                    }
                });
                Result = (ProgressWindowErrorCode)result;
                // Only Success gives true. Setting DialogResult closes the window, and because it
                // is no longer null the Closing handler lets that close through.
                this.DialogResult = Result.Equals(ProgressWindowErrorCode.Success);
            });
        }
        private DownloadingModalDialog(string header, string message, Func<Func<bool>, int> func) : this(header,
            message)
        {
            // Runs on the UI thread inside the constructor, where Dispatcher.Invoke executes the
            // setter directly.
            SetIndeterminateProgress(true);
            this.Loaded += (async (sender, e) =>
            {
                int result = await Task.Run(() =>
                {
                    try
                    {
                        return func(IsCancellationRequested);
                    }
                    catch (Exception ex)
                    {
                        ErrorStr = $"Произошла ошибка: {ex.Message}";
                        return (int)ProgressWindowErrorCode.Failure;
                    }
                });
                Result = (ProgressWindowErrorCode)result;
                this.DialogResult = Result.Equals(ProgressWindowErrorCode.Success);
            });
        }

        public void UpdateProgress(uint current, uint total)
        {
            // Invoke blocks the worker until the bar has been updated on the UI thread; for
            // example, 30 of 120 sets 25. The division is done in double, so a total of zero gives
            // NaN or infinity instead of throwing.
            this.Dispatcher.Invoke<double>(() => ProgressDownload.Value = ((((double)current) * 100.0) / ((double)total)));
        }
        public void SetIndeterminateProgress(bool indeterminate)
        {
            this.Dispatcher.Invoke<bool>(() => ProgressDownload.IsIndeterminate = indeterminate);
        }
        public bool IsCancellationRequested()
        {
            return cancellationTokenSource?.IsCancellationRequested ?? false;
        }
        private void Cancel()
        {
            cancellationTokenSource?.Cancel();
        }
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Cancel();
        }
        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            Cancel();
        }
    }
}
