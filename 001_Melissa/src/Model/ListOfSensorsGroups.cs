/*
 * Keeps the observable collection of sensor groups shown by the UI, together with a table of index
 * slots where true means free. Adding a group reserves the slots named by its sensors' Index
 * values. SetSensorFreeIndex hands out the lowest free slot, and Clear resets both the collection
 * and the table. The other methods walk each sensor of each group to search it, set edit mode or
 * clear connection flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melissa.Model 
{
    public class ListOfSensorsGroups : Notifier
    {
        ObservableCollection<SensorsGroup> groupsList;
        /// <summary>
        /// One entry per possible sensor Index. A sensor's Index must lie in 0..count-1, or
        /// indexing this array throws IndexOutOfRangeException.
        /// </summary>
        bool[] freeIndexes;
        

        public ObservableCollection<SensorsGroup> GroupList 
        {
            get {
                return this.groupsList;
            }
            // Replacing the collection raises the GroupList change, so bindings re-read it.
            // SetEdit relies on this.
            set {
                groupsList = value;
                NotifyPropertyChanged("GroupList");
            }
        }

        /// <summary>
        /// count fixes the number of index slots for the object's lifetime, and every slot starts
        /// free.
        /// </summary>
        public ListOfSensorsGroups(int count) 
        {
            GroupList = new ObservableCollection<SensorsGroup>();
            freeIndexes = new bool[count];
            for (int i = 0; i < freeIndexes.Length; i++) 
            {
                freeIndexes[i] = true;
            }
        }

        public void Clear() 
        {
            this.GroupList.Clear();
            for (int i = 0; i < freeIndexes.Length; i++)
            {
                freeIndexes[i] = true;
            }
        }

        void RemoveFreeIndexes(SensorsGroup sensorGroup) 
        {
            for (int i = 0; i < sensorGroup.SensorsCount; i++) 
            {
                freeIndexes[sensorGroup.SensorsList[i].Index] = false;
            }
        }

        void AddFreeIndexes(SensorsGroup sensorGroup) 
        {
            for (int i = 0; i < sensorGroup.SensorsCount; i++)
            {
                freeIndexes[sensorGroup.SensorsList[i].Index] = true;
            }
        }

        public void RemoveFreeIndex(Sensor sensor) 
        {
            freeIndexes[sensor.Index] = false;
        }

        public void AddFreeIndex(Sensor sensor)
        {
            freeIndexes[sensor.Index] = true;
        }

        /// <summary>
        /// The group's sensors must already carry their Index values, because their slots are
        /// reserved before the group joins the collection.
        /// </summary>
        public void AddGroup(SensorsGroup sensorGroup) 
        {
            RemoveFreeIndexes(sensorGroup);
            this.groupsList.Add(sensorGroup);
        }

        public SensorsGroup GetGroup(int groupIndex) 
        {
            // Returns null when groupIndex is at or past Count, e.g. 3 groups and groupIndex 3.
            if (this.groupsList.Count > groupIndex) 
            {
                return this.groupsList[groupIndex];
            }
            else 
            {
                return null;
            }
        }

        public int Count 
        {
            get 
            {
                return this.groupsList.Count;
            }
        }

        public void SetEdit(bool isEdit) 
        {
            for (int i = 0; i < this.GroupList.Count; i++) 
            {
                this.GroupList[i].IsEdited = isEdit;
                for (int j = 0; j < this.GroupList[i].SensorsList.Count; j++)
                {
                    this.GroupList[i].SensorsList[j].IsEdited = isEdit;
                }
            }
            // Assigning GroupList to itself raises its change notification, so bound views refresh
            // after the edit flags change.
            this.GroupList = this.GroupList;
        }

        /// <summary>
        /// Scans the groups in order and returns the first sensor whose MAC matches, or null.
        /// FindSensorById works the same way on the id field.
        /// </summary>
        public Sensor FindSensorByMac(UInt64 macAddress) 
        {
            for (int i = 0; i < this.groupsList.Count; i++) 
            {
                for (int j = 0; j < this.groupsList[i].SensorsList.Count; j++)
                {
                    if (this.groupsList[i].SensorsList[j].MacAddress == macAddress)
                    {
                        return this.groupsList[i].SensorsList[j];
                    }
                }
            }
            return null;
        }
        public Sensor FindSensorById(int id)
        {
            for (int i = 0; i < this.groupsList.Count; i++)
            {
                for (int j = 0; j < this.groupsList[i].SensorsList.Count; j++)
                {
                    if (this.groupsList[i].SensorsList[j].id == id)
                    {
                        return this.groupsList[i].SensorsList[j];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Changes only the collection and leaves the freeIndexes table as it is.
        /// </summary>
        public void DeleteGroup(SensorsGroup group) 
        {
            this.groupsList.Remove(group);
        }

        public void ClearConnectFlags() 
        {
            for (int i = 0; i < this.groupsList.Count; i++)
            {
                for (int j = 0; j < this.groupsList[i].SensorsList.Count; j++)
                {
                    // ClearConn resets each sensor's connection flag without raising change
                    // notifications.
                    this.groupsList[i].SensorsList[j].ClearConn();
                }
            }
        }

        public void UpdateGroupLang() 
        {
            foreach (var item in GroupList)
            {
                item.SensorIndividSettings.UpdateLang();
            }
        }

        public int GetSensorsCount() 
        {
            int count = 0;
            for (int i = 0; i < this.groupsList.Count; i++)
            {
                count += this.groupsList[i].SensorsCount;
            }
            return count;
        }

        public void UpdateSensorsTemperature(float[] tempList) 
        {
            for (int i = 0; i < this.groupsList.Count; i++)
            {
            }
        }

        public void UpdateSensorsConnection(byte[] isConnectedList) 
        {
            
        }

        /// <summary>
        /// Takes the lowest free slot, marks it taken and assigns it to sensor.Index. With slots
        /// {taken, free, free} the sensor gets Index 1. If no slot is free, sensor.Index is left
        /// unchanged.
        /// </summary>
        public void SetSensorFreeIndex(Sensor sensor)
        {
            for (int i = 0; i < freeIndexes.Length; i++)
            {
                if (freeIndexes[i] == true)
                {
                    freeIndexes[i] = false;
                    sensor.Index = i;
                    return ;
                }
            }
        }
    }
}
