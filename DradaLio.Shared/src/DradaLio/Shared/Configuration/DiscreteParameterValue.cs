namespace DradaLio.Shared.Configuration
{
    /// <summary>
    /// Represents a discrete parameter value with its display label and corresponding command/response values.
    /// </summary>
    public class DiscreteParameterValue
    {
        /// <summary>
        /// Display label shown to the user.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Command value to send to the device.
        /// </summary>
        public string CommandValue { get; set; }

        /// <summary>
        /// Response value received from the device.
        /// </summary>
        public string ResponseValue { get; set; }

        /// <summary>
        /// Properties start null; Label, CommandValue and ResponseValue are set separately, since a
        /// device may echo a different string than it accepts.
        /// </summary>
        public DiscreteParameterValue()
        {
        }
    }
}
