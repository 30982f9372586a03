/*
 * Offers a modal choice of how to obtain a configuration: open a .cfg file from disk, or create a
 * new one of a chosen version. The choice is offered for either of two device types, one per tab.
 * Each successful click handler stores a FileConfiguration and sets DialogResult, which closes the
 * window. ShowDialogModal then returns that object, or a Cancel one if nothing was stored. The
 * after-exception variant narrows the tabs to the connected device type first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melissa.ModalDialogs
{
    /// <summary>
    /// Логика взаимодействия для ChooseFileConfigurationModalDialog.xaml
    /// </summary>
    public partial class ChooseFileConfigurationModalDialog : Window
    {
        private string path;
        FileConfiguration fileConfiguration;
        public ChooseFileConfigurationModalDialog()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Blocks until the window closes; the returned object is whatever a click handler
        /// stored, or a cancelled configuration if none was stored.
        /// </summary>
        public FileConfiguration ShowDialogModal()
        {
            ShowDialog();
            return fileConfiguration ?? new FileConfiguration(DialogResultCode.Cancel);
        }

        /// <summary>
        /// Diалоговое окно для выбора открытия конфигурации с памяти компьютера или создания новой, при первом подключении устройства
        /// </summary>
        /// <returns>Возвращает FileConfiguration который содержит DialogResultCode</returns>
        public static FileConfiguration ShowChooseConfigModal()
        {
            ChooseFileConfigurationModalDialog modal = new ChooseFileConfigurationModalDialog();
            modal.Owner = Application.Current.MainWindow;
            modal.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return modal.ShowDialogModal();
        }

        /// <summary>
        /// Shows only the tab that matches the connected device type and selects it. If
        /// Global.MelissaConnection matches neither value, both tabs stay visible and the default
        /// selection is kept.
        /// </summary>
        public static FileConfiguration ShowChooseConfigModalAfterException()
        {
            ChooseFileConfigurationModalDialog modal = new ChooseFileConfigurationModalDialog();
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                modal.MelissaBase.Visibility = Visibility.Collapsed;
                modal.MelissaBase2_0.IsSelected = true;
            }
            if (Global.MelissaConnection == MelissaType.Melissa)
            {
                modal.MelissaBase2_0.Visibility = Visibility.Collapsed;
                modal.MelissaBase.IsSelected = true;
            }
            modal.Owner = Application.Current.MainWindow;
            modal.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return modal.ShowDialogModal();
        }

        private void Close_Click(Object sender, RoutedEventArgs e)
        {
            // Storing an explicit Cancel makes this button return the same thing as closing the
            // window any other way.
            fileConfiguration = new FileConfiguration(DialogResultCode.Cancel);
            this.DialogResult = false;
        }

        private void DownloadFromPCBtnClick(object sender, RoutedEventArgs e)
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "CFG (*.cfg)|*.cfg";
            // Cancelling the file picker leaves this dialog open with nothing stored, so the user
            // can choose again.
            if (fileDialog.ShowDialog() == true)
            {
                // The device type comes from which tab's button was pressed, not from the file's
                // contents.
                fileConfiguration = new FileConfiguration(fileDialog.FileName, DialogResultCode.ChooseFromPC,MelissaType.Melissa);
                this.DialogResult = true;
            }
        }

        private void CreateNewConfigBtnClick(object sender, RoutedEventArgs e)
        {
            // An index of -1 means no version was picked. The combo border turns red and the
            // dialog stays open.
            if (ComboVersion.SelectedIndex != -1)
            {
                int version = 0;
                // Index 0 maps to version 1 and every other index to 2, so index 1 and index 2
                // both give version 2.
                if (ComboVersion.SelectedIndex == 0)
                    version = 1;
                else
                    version = 2;
                fileConfiguration = new FileConfiguration(DialogResultCode.NewFile, version, MelissaType.Melissa);
                this.DialogResult = true;
            }
            else
            {
                ComboVersion.BorderBrush = Brushes.Red;
            }
        }

        private void DownloadFromPCBtnFor2_0Click(object sender, RoutedEventArgs e)
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "CFG (*.cfg)|*.cfg";
            if (fileDialog.ShowDialog() == true)
            {
                fileConfiguration = new FileConfiguration(fileDialog.FileName, DialogResultCode.ChooseFromPC,MelissaType.Melissa2_0);
                this.DialogResult = true;
            }
        }

        private void CreateNewConfig2_0BtnClick(object sender, RoutedEventArgs e)
        {
            if (ComboVersion2_0.SelectedIndex != -1)
            {
                // Uses the same index-to-version mapping as the other tab: 0 gives 1, anything
                // else gives 2.
                int version = ComboVersion2_0.SelectedIndex == 0? 1: 2;
                fileConfiguration = new FileConfiguration(DialogResultCode.NewFile, version, MelissaType.Melissa2_0);
                this.DialogResult = true;
            }
            else
            {
                ComboVersion2_0.BorderBrush = Brushes.Red;
            }
        }
    }

    /// <summary>
    /// Holds the dialog's result, and which fields mean something depends on the constructor. The
    /// file constructor sets path, and the new-file constructor sets version. The cancel
    /// constructor leaves path empty, version at 0 and type at its default.
    /// </summary>
    public class FileConfiguration
    {
        public string path = "";
        public DialogResultCode dialogResultCode = DialogResultCode.Cancel;
        public int version;
        public MelissaType type;
        public FileConfiguration(DialogResultCode dialogResultCode)
        {
            this.dialogResultCode = dialogResultCode;
        }
        public FileConfiguration(string path, DialogResultCode dialogResultCode, MelissaType type)
        {
            this.path = path;
            this.dialogResultCode = dialogResultCode;
            this.type = type;
        }
        public FileConfiguration(DialogResultCode dialogResultCode, int version, MelissaType type)
        {
            this.version = version;
            this.dialogResultCode = dialogResultCode;
            this.type = type;
        }

        /// <summary>
        /// Keeps all field defaults: Cancel, an empty path and version 0.
        /// </summary>
        public FileConfiguration()
        {

        }
    }
}
