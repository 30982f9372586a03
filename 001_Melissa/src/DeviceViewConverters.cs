/*
 * Declares an empty class holding no state, with only a parameterless constructor.
 */
namespace Melissa
{

    class DeviceViewConverters
    {
        public DeviceViewConverters()
        {

        }
    }
}
