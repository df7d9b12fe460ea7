/*
 * Defines measurement units, with short display symbols in Description attributes and Category
 * attributes that group them, plus a separate UnitsCategory enum naming the groups.
 */
using System.ComponentModel;

namespace VPM
{
    public enum Units
    {
        /// <summary>
        /// The empty Description gives None a blank display symbol.
        /// </summary>
        [Description("")]  None,

        [Category("Power")][Description("uW")] MicroWatts,
        [Category("Power")][Description("mW")] MilliWatts,
        [Category("Power")][Description("W") ] Watts,
        [Category("Power")][Description("kW")] KiloWatts,
        /// <summary>
        /// dBm is logarithmic but shares the Power category with the linear watt units.
        /// </summary>
        [Category("Power")][Description("dBm")] DecibelMilliWatts,

        [Category("Offset")][Description("dB")] Decibel,

        /// <summary>
        /// Percent carries no Category attribute, unlike every grouped unit.
        /// </summary>
        [Description("%")]Percent,

        [Category("Temperature")] [Description("deg C")] CelsiusDegrees,

        [Category("Frequency")][Description("Hz")] Hertz,
        [Category("Frequency")][Description("kHz")]KiloHertz,
        [Category("Frequency")][Description("MHz")]MegaHertz,
        [Category("Frequency")][Description("GHz")]GigaHertz,

        [Category("Time")][Description("ns")]NanoSeconds,
        [Category("Time")][Description("us")]MicroSeconds,
        [Category("Time")][Description("ms")]MilliSeconds,
        [Category("Time")][Description("sec")]Seconds
    }

    /// <summary>
    /// Its names match the Category strings above except Percentage, which no Units member uses as
    /// a category.
    /// </summary>
    public enum UnitsCategory
    {
        None,
        Power,
        Offset,
        Temperature,
        Frequency,
        Time,
        Percentage
    }
}
