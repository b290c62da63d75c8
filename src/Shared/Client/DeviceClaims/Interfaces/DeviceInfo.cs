namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// A set of information related to the device
    /// </summary>
    public class DeviceInfo
    {
        public string DeviceId;
        public string MachineName;
        public string Platform;
    }
}
