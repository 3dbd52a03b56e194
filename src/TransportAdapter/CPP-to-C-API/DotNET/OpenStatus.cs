/*
 * Results of Open that tell a missing device and denied access apart from other failures.
 */
namespace TbtDeviceAdapter
{
    // Status of opening a TBT device
    public enum OpenStatus
    {
        STATUS_TBT_SUCCESS,
        STATUS_TBT_DEVICE_NOT_FOUND,
        STATUS_TBT_ACCESS_DENIED,
        STATUS_TBT_FAILURE
    }
}
