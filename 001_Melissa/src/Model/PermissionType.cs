/*
 * Access levels rising from view-only at 0 through configuring to service at 2.
 */
namespace Melissa.Model
{
    public enum PermissionType
    {
        VIEW_ONLY = 0,
        CONFIGURING,
        SERVICE
    }
}
