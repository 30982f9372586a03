namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Разрешение доступа для команд
    /// </summary>
    public enum ClientPermission
    {
        /// <summary>
        /// Запрещён
        /// </summary>
        Denied = 0,

        /// <summary>
        /// Разрешён
        /// </summary>
        Allowed = 1
    }
}
