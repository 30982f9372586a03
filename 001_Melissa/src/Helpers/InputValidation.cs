using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melissa.Helpers
{
    /// <summary>
    /// Фильтры ввода в текстовые поля
    /// </summary>
    public static class InputValidation
    {
        /// <summary>
        /// Пропускает только цифры
        /// </summary>
        public static void PreviewTextInputHandler(object sender, TextCompositionEventArgs e)
        {
            if (!e.Text.All(char.IsDigit)) e.Handled = true;
        }

        /// <summary>
        /// Не даёт ввести символ, если число в поле после ввода выходит за min..max
        /// </summary>
        public static void RangeInputValidation_Max(object sender, TextCompositionEventArgs e, int min, int max)
        {
            TextBox textBox = (TextBox)sender;
            string newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text);
            if (!int.TryParse(newText, out int value) || value < min || value > max) e.Handled = true;
        }
    }
}
