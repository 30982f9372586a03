using System;
using System.ComponentModel;
using System.Reflection;

namespace Melissa.Helpers
{
    public static class EnumHelper
    {
        /// <summary>
        /// Текст атрибута [Description] значения; у значения без атрибута (в том числе не объявленного в перечислении) - его имя
        /// </summary>
        public static string GetDescription(Enum value)
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
