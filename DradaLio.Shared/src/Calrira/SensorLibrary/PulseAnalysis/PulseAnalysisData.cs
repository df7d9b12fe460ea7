namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// Arithmetic on the sample type T, so the pulse analysis helpers work for any sample type.
    /// </summary>
    public interface INumerical<T>
    {
        T Add(T a, T b);

        T Divide(T value, int divisor);
    }

    public struct NumericalDouble : INumerical<double>
    {
        public double Add(double a, double b) => a + b;

        public double Divide(double value, int divisor) => value / divisor;
    }

    /// <summary>
    /// A waveform as a sequence of samples.
    /// </summary>
    public interface IPulseAnalysisData<T>
    {
        int SampleCount { get; }

        T GetSample(int index);
    }

    /// <summary>
    /// A waveform with several state levels, and the levels an edge between two states crosses.
    /// </summary>
    public interface IPulseAnalysisDataMulti<T, TNum> : IPulseAnalysisData<T> where TNum : struct, INumerical<T>
    {
        int StateCount { get; }

        T GetStateLevel(int index);

        PulseEdgeParam<T, TNum> GetEdgeParameters(T startStateLevel, T endStateLevel);
    }

    /// <summary>
    /// The levels of one edge between two states: a hysteresis band around the levels, the level
    /// the rise is measured from, the level the fall is measured to, and the midpoint level.
    /// </summary>
    public struct PulseEdgeParam<T, TNum> where TNum : struct, INumerical<T>
    {
        public PulseEdgeParam(T hysteresis, T riseLevel, T fallLevel, T midpointLevel)
        {
            Hysteresis = hysteresis;
            RiseLevel = riseLevel;
            FallLevel = fallLevel;
            MidpointLevel = midpointLevel;
        }

        public T Hysteresis { get; }
        public T RiseLevel { get; }
        public T FallLevel { get; }
        public T MidpointLevel { get; }
    }

    public static class PulseAnalysisDataHelpers
    {
        /// <summary>
        /// The mean of the samples from index start to index end, both included.
        /// </summary>
        public static T AverageValues<T, TNum, TData>(TData data, int start, int end)
            where TNum : struct, INumerical<T>
            where TData : IPulseAnalysisData<T>
        {
            var numerical = default(TNum);
            T sum = default;
            for (int index = start; index <= end; index++)
            {
                sum = numerical.Add(sum, data.GetSample(index));
            }
            return numerical.Divide(sum, end - start + 1);
        }
    }
}
