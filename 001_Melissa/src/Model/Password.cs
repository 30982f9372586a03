/*
 * Collects a four-digit password one digit at a time. currentLength marks the filled prefix of the
 * array, and GetPassword folds that prefix into an integer.
 */
namespace Melissa.Model
{
    /// <summary>
    /// Вводимый по одной цифре четырёхзначный пароль
    /// </summary>
    public class Password
    {
        private const int PASSWORD_LENGTH = 4;
        private readonly int[] digits = new int[PASSWORD_LENGTH];
        /// <summary>
        /// Количество введённых цифр
        /// </summary>
        public int currentLength;

        public bool CanAddSymbol()
        {
            return currentLength < PASSWORD_LENGTH;
        }

        public void AddPassNum(int num)
        {
            // Call only when CanAddSymbol is true, because a fifth digit would index past the
            // array and throw.
            digits[currentLength++] = num;
        }

        public bool CanRemoveSymbol()
        {
            return currentLength > 0;
        }

        public void RemoveLastNum()
        {
            currentLength--;
        }

        public void ClearPass()
        {
            currentLength = 0;
        }

        /// <summary>
        /// Введённые цифры как число, первая - старшая: 1,2,3,4 -> 1234
        /// </summary>
        public int GetPassword()
        {
            int password = 0;
            // Only the filled prefix is read, so stale digits left by ClearPass are harmless.
            // Leading zeros vanish (0,1,2,3 gives 123), and with no digits the result is 0.
            for (int i = 0; i < currentLength; i++)
                password = password * 10 + digits[i];
            return password;
        }
    }
}
