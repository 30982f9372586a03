/*
 * Gates a settings change: it returns true for any permission level but User, otherwise opens the
 * password dialog and returns false.
 */
namespace Melissa.Model
{
    class Permissions
    {
        public static bool CheckTextBoxSettingChange_WithDialogNotification() 
        {
            if (Global.MelissaData.devicePermission != Global.PermissiionLevel.User) 
            {
                return true;
            }
            else 
            {
                Global.mainWindow_VM.OpenPassInputDialog();
                return false;
            }
        }
    }
}
