/*
 * Bandwidth choices whose Description attributes hold display text; None carries no description.
 */
using System.ComponentModel;

namespace DradaLio.Shared.Measurement
{
    public enum Bandwidth
    {
        None,
        [Description("4.5 kHz")] FourPointFiveKhz,
        [Description("500 kHz")] FiveHundredKhz,
        [Description("5 MHz")] FiveMhz
    }
}
