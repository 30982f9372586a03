namespace Melissa.Model.ConfigMelissa2_0
{
    /// <summary>
    /// Параметры группы.
    /// </summary>
    public class GroupParameters
    {
        /// <summary>
        /// Тип группы.
        /// </summary>
        public byte GroupType { get; set; }

        /// <summary>
        /// Порог перегрева первой ступени.
        /// </summary>
        public byte OverheatTemperatureStage1 { get; set; } = 40;

        /// <summary>
        /// Выдержка перегрева первой ступени.
        /// </summary>
        public byte OverheatAlarmDelayStage1 { get; set; } = 10;

        /// <summary>
        /// Порог перегрева второй ступени.
        /// </summary>
        public byte OverheatTemperatureStage2 { get; set; } = 60;

        /// <summary>
        /// Выдержка перегрева второй ступени.
        /// </summary>
        public byte OverheatAlarmDelayStage2 { get; set; } = 1;

        /// <summary>
        /// Значение превышения.
        /// </summary>
        public byte MaxRelativeOverheat { get; set; } = 10;

        /// <summary>
        /// Выдержка перегрева.
        /// </summary>
        public byte RelativeOverheatAlarmDelay { get; set; } = 5;

        /// <summary>
        /// Порог превышения.
        /// </summary>
        public byte TemperatureExcess { get; set; } = 40;

        /// <summary>
        /// Выдержка превышения.
        /// </summary>
        public byte TemperatureExcessAlarmDelay { get; set; } = 5;

        /// <summary>
        /// Название группы.
        /// </summary>
        public string GroupName { get; set; } = "";
    }
}
