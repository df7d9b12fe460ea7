/*
 * Plain data holder for an instrument's identity, revisions, calibration and manufacture dates,
 * frequency range, network address and display label; every property is freely settable and
 * nothing is validated.
 */
namespace DradaLio.Shared.Measurement
{
    using System;

    public class DeviceInformation
    {
        public string InstrumentManufacturer { get; set; }

        public string InstrumentModel { get; set; }

        public string InstrumentSerialNumber { get; set; }

        public string InstrumentFirmwareRevision { get; set; }

        public string InstrumentHardwareRevision { get; set; }

        public DateTime InstrumentCalibrationDate { get; set; }

        public DateTime InstrumentManufactureDate { get; set; }

        public string FrequencyRange { get; set; }

        public string IPAddress { get; set; }

        public string Label { get; set; }
    }
}
