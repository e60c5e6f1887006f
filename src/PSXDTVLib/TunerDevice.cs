namespace daldenia.PSXDTVLib
{
    public enum DeviceStatus
    {
        /// <summary>
        /// OK is zero, so a default DeviceStatus reads as OK.
        /// </summary>
        NotFounded = 1, OK = 0, Disabled = 2
    }

    public class TunerDevice
    {
        /// <summary>
        /// The status of the first present device of the class classGuid, in the form
        /// "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}", whose device id starts with deviceIdPrefix
        /// (compared without case).
        /// </summary>
        public static unsafe DeviceStatus GetStatus(string classGuid, string deviceIdPrefix)
        {
            fixed (char* guid = classGuid, prefix = deviceIdPrefix)
            {
                return (DeviceStatus)NativeMethods.GetDeviceStatus(guid, prefix);
            }
        }

        /// <summary>
        /// Private, so no code outside this class can create an instance.
        /// </summary>
        private TunerDevice()
        {

        }
    }
}
