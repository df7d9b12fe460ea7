namespace Calrira.PulsePowerMeter.Models
{
    /// <summary>
    /// Bits of the sensor's questionable readings mask (STAT:QUES:COND?).
    /// </summary>
    public enum QuestionableReadingTypes
    {
        QuestionableReadingsPower = 8
    }
}
