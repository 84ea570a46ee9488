/*
 * Three device connection states, with NotKnown as the default zero value.
 */
namespace Core.Models
{
    public enum DeviceConnectStatus
    {
        NotKnown,
        Connected,
        NotConnected
    }
}
