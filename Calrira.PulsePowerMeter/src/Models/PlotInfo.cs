namespace Calrira.PulsePowerMeter.Models
{
    // PlotData stores instantaneous power vs. time
    public class PlotInfo
    {
        /// <summary>
        /// XVal is time in the current axis unit, and YVal is peak power in watts.
        /// </summary>
        public double XVal { get; set; }
        public double YVal { get; set; }
    }
}
