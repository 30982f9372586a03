/*
 * Shows the global device view model's B301 flag as a two-border toggle: Init reads the flag and
 * colours one border, and a mouse press flips the flag through the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Melissa.Controls
{
    /// <summary>
    /// Логика взаимодействия для ToggleB301.xaml
    /// </summary>
    public partial class ToggleB301 : UserControl
    {
        bool isOn = true;
        public ToggleB301()
        {
            InitializeComponent();
        }

        public void Init()
        {
            isOn = Global.deviceVM.SensorsCommonSettings.IsB301Enabled;
            // When on, the On border is painted green and Off is cleared to white; when off, the
            // Off border is painted grey and On is cleared.
            if (isOn)
            {
                OnBorder.Background = new SolidColorBrush(Color.FromRgb(116, 227, 19));
                OffBorder.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            else
            {
                OffBorder.Background = new SolidColorBrush(Color.FromRgb(175, 177, 173));
                OnBorder.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
        }

        public void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Global.deviceVM.ChangeB301();
            // Repaint from the flipped flag so the colours follow the new value.
            Init();
        }
    }
}
