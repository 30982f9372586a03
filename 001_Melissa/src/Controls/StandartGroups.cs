using Melissa.Model;

namespace Melissa.Controls
{
    /// <summary>
    /// Numbering starts at 1, so a zero value of this type matches no standard group.
    /// </summary>
    internal enum StandartGroups
    {
        ONE_POLE = 1, // Все датчики на первую контактную группу
        TWO_POLE, // Четные датчики на 1-ю контактную группу, нечетные - на 2-ю
        THREE_POLE, // Датчики с последовательными номерами, кроме кратных 10, на 1-ю контактную группу
                    // Кратные 10 датчики на 3-ю контактную группу
        FOUR_POLE // Датчики кратные 10, датчики с номерами 1-9, 31-39 .., то есть по 9 датчиков на контактную группу
    }
}
