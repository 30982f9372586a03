/*
 * A dialog for picking a from/to date range, whose calendars and title can be preset with
 * SetDateTime and SetHeaderText. After it closes, isDataConfirmed is true only when Apply was
 * pressed with both calendars holding a date.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
namespace Melissa
{
    /// <summary>
    /// Interaction logic for DateTimeEventsFilter.xaml
    /// </summary>
    public partial class DateTimeEventsFilter : Window
    {
        /// <summary>
        /// Set on every close path, including closing through the window frame via Window_Closing.
        /// </summary>
        public bool isClosing = false;
        public bool isDataConfirmed;
        public DateTimeEventsFilter()
        {
            isDataConfirmed = false;
            InitializeComponent();
        }

        private void ApplyDataFilter_Click(object sender, RoutedEventArgs e)
        {

            var from = this.CalendarFrom.SelectedDate;
            var to = this.CalendarTo.SelectedDate;
            if (from != null && to != null)
            {
                isDataConfirmed = true;
            }
            else
            {
                isDataConfirmed = false;
            }
            isClosing = true;
            Close();
        }
        public void SetDateTime(DateTime from, DateTime to)
        {
            this.CalendarFrom.SelectedDate = from;
            this.CalendarTo.SelectedDate = to;
        }
        public void SetHeaderText(string res)
        {
            // res is a resource key, so the title follows the resource dictionary if that entry
            // changes.
            ModalDialogTitleBarMsg.SetResourceReference(TextBlock.TextProperty, res);
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            isDataConfirmed = false;
            isClosing = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            isClosing = true;
        }
    }
}
