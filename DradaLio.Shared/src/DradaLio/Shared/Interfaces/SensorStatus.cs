/*
 * Defines a sensor readiness enum whose values count up from zero, and a plain struct grouping a
 * device's identity strings, frequency range and status.
 */
namespace DradaLio.Shared.Interfaces
{
    public enum SensorStatus
    {
        e_snsNotReady = 0,
        e_snsBusy, 
        e_snsReady, 
        e_snsNotFound
    };

    #region structures
    public struct deviceStruct
    {
        public string serialNumber;
        public string ModelId;
        public string VendorId;
        public string deviceInfo;
        public string IPAddress;
        public string Label;

        public float MinFrequency;
        public float MaxFrequency;
        /// <summary>
        /// In a default-initialized struct this is e_snsNotReady, the zero value.
        /// </summary>
        public SensorStatus status;
    }
    #endregion
}
