using System.Diagnostics.CodeAnalysis;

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
        /// Private, so no code outside this class can create an instance.
        /// </summary>
        private TunerDevice()
        {

        }
    }
}
