/*
 * Names what is being dragged: a sensor, a group, or the add-group item.
 */
namespace Melissa
{
    public enum DRAGGED_ITEM
    {
        DRAG_SENSOR = 0,
        DRAG_GROUP,
        DRAG_ADD_GROUP
    }
}
