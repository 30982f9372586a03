/*
 * Shows a modal banner and reports whether the user chose to go to its settings. The settings
 * button closes it with true. The don't-show button first writes two marker sets under
 * HKCU\MT\MELISSA, one regular and one after-download, each a date and a DWord 1. It copies the
 * same markers into Global.deviceVM_2 and then closes the banner with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Melissa.Model.ConfigMelissa2_0;
using Microsoft.Win32;
using NLog;
using System.Diagnostics;

namespace Melissa.ModalDiaglogs
{
    /// <summary>
    /// Логика взаимодействия для DiffSafeBanner.xaml
    /// </summary>
    public partial class DiffSafeBanner : Window
    {
        /// <summary>
        /// Copied from the caller's argument by ShowDiffSafeBanner before the window is shown.
        /// </summary>
        public bool IsAfterDownloadConfig = false;
        public DiffSafeBanner()
        {
            InitializeComponent();
        }

        public static bool ShowDiffSafeBanner(bool isAfterDownloadConfig = false)
        {
            DiffSafeBanner modal = new DiffSafeBanner();
            modal.Owner = Application.Current.MainWindow;
            modal.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            modal.IsAfterDownloadConfig = isAfterDownloadConfig;
            // ShowDialog gives true only when the settings button set DialogResult to true, so any
            // other way of closing returns false.
            return modal.ShowDialog().GetValueOrDefault();
        }

        private void SetSettingsShowBannerDiffSafe()
        {

            try
            {
                // CreateSubKey opens the key or creates it if it is absent, and the using block
                // releases the handle afterwards.
                using (var ourKey = Registry.CurrentUser.CreateSubKey("MT\\MELISSA"))
                {
                    if (ourKey != null)
                    {
                        // Сохраняем текущую дату как строку
                        string currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                        // Stored as year-month-day text, while the view model gets the full
                        // current DateTime. An exception here skips every later write in this
                        // block, including the view-model updates, and is only reported on the
                        // console.
                        ourKey.SetValue("LastDiffSafeBannerDate", currentDate, RegistryValueKind.String);
                        Global.deviceVM_2.LastDiffSafeBannerDate = DateTime.Now;

                        // Сохраняем значение 1
                        ourKey.SetValue("IsDiffSafeBannerShow", 1, RegistryValueKind.DWord);
                        Global.deviceVM_2.IsDiifSafeBannerShow = true;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Ошибка при записи в реестр: " + e.Message);
            }
        }
        private void SetSettingsShowBannerDiffSafeAfterDownload()
        {

            try
            {
                using (var ourKey = Registry.CurrentUser.CreateSubKey("MT\\MELISSA"))
                {
                    if (ourKey != null)
                    {
                        // Сохраняем текущую дату как строку
                        string currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                        ourKey.SetValue("LastDiffSafeBannerDateDwnl", currentDate, RegistryValueKind.String);
                        Global.deviceVM_2.LastDiffSafeBannerDateAfterDwnld = DateTime.Now;

                        // Сохраняем значение 1
                        ourKey.SetValue("IsDiffSafeBannerShowDwnl", 1, RegistryValueKind.DWord);
                        Global.deviceVM_2.IsDiifSafeBannerShowAfterDwnld = true;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Ошибка при записи в реестр: " + e.Message);
            }
        }


        private void DontShow_Click(object sender, RoutedEventArgs e)
        {
            // Both marker sets are written, after-download first. Each has its own try, so a
            // failure in one still lets the other run, and the dialog closes either way.
            SetSettingsShowBannerDiffSafeAfterDownload();
            SetSettingsShowBannerDiffSafe();
            this.DialogResult = false;
        }

        private void SetSettingsDiffSafe_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void ShowGuideDiffSafe_Click(object sender, RoutedEventArgs e)
        {
            // Opens the guide page in the default browser through the shell; the banner stays
            // open.
            Process.Start(new ProcessStartInfo("https://vendor.example/differentsialnaya-teplovaya-zashhita-v-ustrojstve-melissa/") { UseShellExecute =true});
        }
    }
}
