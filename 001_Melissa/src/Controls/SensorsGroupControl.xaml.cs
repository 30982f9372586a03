using Melissa.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melissa.Controls
{
    /// <summary>
    /// Логика взаимодействия для SensorsGroupControl.xaml
    /// DataContext - группа датчиков (SensorsGroup). Положение группы на поле задаёт Margin,
    /// в режиме редактирования группа перетаскивается, а пользовательская группа принимает датчики.
    /// </summary>
    public partial class SensorsGroupControl : UserControl
    {
        const int HEADER_HEIGHT = 36;       // имя группы с отступами и рамкой
        const int SENSOR_ROW_HEIGHT = 42;   // строка из двух датчиков с отступами

        public delegate void DropDownEventHandler();
        /// <summary>
        /// Датчик брошен в группу.
        /// </summary>
        public static event DropDownEventHandler DropDownSensorEvent;

        /// <summary>
        /// Группа, которую сейчас перетаскивают.
        /// </summary>
        public static SensorsGroupControl dragStartedGroupControl;

        public int rowIndex;        // ячейка в GroupsLogicGrid
        public int columnIndex;

        public SensorsGroupControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Стандартная группа: число датчиков постоянно.
        /// </summary>
        public void InitStandartGroupView(SensorsGroup group)
        {
            SetSize(group);
        }

        /// <summary>
        /// Пользовательская группа: состав меняется перетаскиванием датчиков, высота следует за ним.
        /// </summary>
        public void InitUserGroupView(SensorsGroup group)
        {
            group.SensorsList.CollectionChanged += (s, e) => SetSize(group);
            SetSize(group);
        }

        // Размер задаётся явно: по нему раскладываются и раздвигаются группы на поле
        private void SetSize(SensorsGroup group)
        {
            int rows = (group.SensorsList.Count + 1) / 2;
            MainBorder.Height = Height = HEADER_HEIGHT + rows * SENSOR_ROW_HEIGHT;
        }

        private void MainBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!Global.isEditSensorsMode)
                return;

            Global.draggedItem = DRAGGED_ITEM.DRAG_GROUP;
            Global.isDraggedSmth = true;
            dragStartedGroupControl = this;
            Global.draggedGroup = this;
            DragDrop.DoDragDrop(this, this, DragDropEffects.Move);
        }

        /// <summary>
        /// Датчик из списка непривязанных получает свободный индекс, датчик другой группы
        /// переходит сюда со своим. Стандартная группа датчиков не принимает.
        /// </summary>
        private void MainBorder_Drop(object sender, DragEventArgs e)
        {
            if (Global.draggedItem != DRAGGED_ITEM.DRAG_SENSOR)
                return;
            e.Handled = true;

            SensorsGroup group = (SensorsGroup)DataContext;
            Sensor sensor = (Sensor)Global.draggedSensor.DataContext;
            if (!group.IsUserGroup || group.SensorsList.Contains(sensor))
                return;

            bool is2_0 = SensorControl.Is2_0;
            if ((is2_0 ? Global.deviceVM_2.RemoveSensorFromGroup(sensor) : Global.deviceVM.RemoveSensorFromGroup(sensor)) == null)
            {
                sensor.Index = -1;
                SensorControl.ListOfGroups.SetSensorFreeIndex(sensor);
                // Свободных индексов нет - датчиков уже максимум
                if (sensor.Index < 0)
                {
                    Global.mainWindow_VM.ShowModalDialog(is2_0 ? "m_AddGroupError_64" : "m_AddGroupError");
                    return;
                }
                sensor.IsBindedToGroup = true;
                sensor.IsEdited = true;
                if (is2_0)
                    Global.deviceView2_0.DeleteSensorFromNotBindedList(sensor);
                else
                    Global.deviceView.DeleteSensorFromNotBindedList(sensor);
            }

            group.AddSensor(sensor);
            DropDownSensorEvent?.Invoke();
        }

        private void DeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            Global.mainWindow_VM.isConfirmDeleteGroup = false;
            new ModalDialogWindow().ShowDialog_ConfirmDelGroup("m_ConfirmDeleteGroup");
            if (!Global.mainWindow_VM.isConfirmDeleteGroup)
                return;

            SensorsGroup group = (SensorsGroup)DataContext;
            foreach (Sensor sensor in group.SensorsList)
                SensorControl.ListOfGroups.AddFreeIndex(sensor);

            if (SensorControl.Is2_0)
                Global.deviceVM_2.DeleteGroup(group);
            else
                Global.deviceVM.DeleteGroup(group);
            ((Panel)Parent).Children.Remove(this);
        }
    }
}
