/*
 * Code-behind for a WPF resource dictionary. Its go-to-device button makes sure both device views
 * exist, marks the second one as opened after a search, then hands the click to the search view.
 */
using System.Windows;
using System.Windows.Controls;
using Melissa.ViewModel;

namespace Melissa.Resources
{

    public partial class ListBoxStyles : ResourceDictionary
    {
        private void GoToDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both Ensure calls come first because deviceView2_0 is used right after them.
            Global.EnsureDeviceViewCreated();
            Global.EnsureDeviceView2Created();
            Global.deviceView2_0.IsAfterSearch = true;
            Global.deviceSearchView.GoToDeviceBtnClick(sender);
        }
    }
}
