using Melissa.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Melissa.Controls
{
    /// <summary>
    /// Логика взаимодействия для SensorControl.xaml
    /// DataContext - датчик (Sensor). В режиме редактирования датчик перетаскивается
    /// в пользовательскую группу или на свободное поле (удаление из группы).
    /// </summary>
    public partial class SensorControl : UserControl
    {
        // Открыто устройство 2.0: модель и страница берутся из deviceVM_2 / deviceView2_0
        internal static bool Is2_0 => Global.MelissaConnection == MelissaType.Melissa2_0;
        internal static ListOfSensorsGroups ListOfGroups => Is2_0 ? Global.deviceVM_2.ListOfGroups : Global.deviceVM.ListOfGroups;

        public SensorControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Номер, показываемый на датчике; пока не задан, показывается IndexInc датчика.
        /// </summary>
        public string Index
        {
            get { return IndexText.Text; }
            set { IndexText.Text = value; }
        }

        /// <summary>
        /// Датчик удалён из группы, но был в конфигурации: номер остаётся, вид приглушён.
        /// </summary>
        public void SetDeletedFromConfigStyle()
        {
            SensorBorder.BorderBrush = (Brush)FindResource("MainViewRed");
            Opacity = 0.6;
        }

        /// <summary>
        /// Датчик ещё не привязан к группе: номера у него нет.
        /// </summary>
        public void SetNotBindedStyle()
        {
            IndexText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Вызывается у перетаскиваемого датчика, брошенного на свободное поле. Датчик группы
        /// отвязывается и освобождает свой индекс (датчик из конфигурации попадает в список
        /// удалённых); непривязанный датчик убирается из списка.
        /// </summary>
        public void DeleteSensor_Drop()
        {
            Sensor sensor = (Sensor)DataContext;
            SensorsGroup group = Is2_0 ? Global.deviceVM_2.RemoveSensorFromGroup(sensor) : Global.deviceVM.RemoveSensorFromGroup(sensor);

            if (group == null)
            {
                if (Is2_0)
                    Global.deviceView2_0.RemoveSensorControl_FromNotBindedList(sensor);
                else
                    Global.deviceView.RemoveSensorControl_FromNotBindedList(sensor);
                return;
            }

            sensor.IsBindedToGroup = false;
            ListOfGroups.AddFreeIndex(sensor);

            if (Is2_0)
            {
                if (sensor.isFromConfig)
                    Global.deviceVM_2.DeletetFromConfigSensors.Add(sensor);
                Global.deviceView2_0.ViewNotBindedSensors(Global.deviceVM_2.AssociateReqSensorsList);
            }
            else
            {
                if (sensor.isFromConfig)
                    Global.deviceVM.DeletetFromConfigSensors.Add(sensor);
                Global.deviceView.ViewNotBindedSensors(Global.deviceVM.AssociateReqSensorsList);
            }
        }

        /// <summary>
        /// Начало перетаскивания датчика (только в режиме редактирования). Датчики стандартной
        /// группы не перетаскиваются - событие уходит группе. Над полем групп за курсором идёт
        /// копия датчика (Global.draggedSensor), после отпускания она убирается.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!Global.isEditSensorsMode)
                return;

            Sensor sensor = (Sensor)DataContext;
            SensorsGroup group = Is2_0 ? Global.deviceVM_2.GetGroup_OfSensor(sensor) : Global.deviceVM.GetGroup_OfSensor(sensor);
            if (group != null && !group.IsUserGroup)
                return;

            e.Handled = true;
            Grid groupsGrid = Is2_0 ? Global.deviceView2_0.GroupsGrid : Global.deviceView.GroupsGrid;
            Point pos = e.GetPosition(groupsGrid);

            SensorControl dragged = new SensorControl();
            dragged.DataContext = sensor;
            dragged.Index = Index;
            dragged.IndexText.Visibility = IndexText.Visibility;
            // Копия не должна перехватывать Drop у группы под курсором
            dragged.IsHitTestVisible = false;
            dragged.Margin = new Thickness(pos.X, pos.Y, 0, 0);

            Global.draggedItem = DRAGGED_ITEM.DRAG_SENSOR;
            Global.isDraggedSmth = true;
            Global.draggedSensor = dragged;

            groupsGrid.Children.Add(dragged);
            DragDrop.DoDragDrop(this, sensor, DragDropEffects.Move);
            groupsGrid.Children.Remove(dragged);
        }

        /// <summary>
        /// Двойной щелчок по датчику вне режима редактирования - статистика диагностики датчика.
        /// </summary>
        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Global.isEditSensorsMode || Global.IsEmulation)
                return;

            ushort index = (ushort)((Sensor)DataContext).Index;
            if (Is2_0)
                Global.deviceVM_2.GetSensorsDiagStats(index);
            else
                Global.deviceVM.GetSensorsDiagStats(index);
        }
    }
}
