/*
 * Holds the settings and per-state results for multi-level pulse analysis, and adapts sample lists
 * to the analysis library's data interfaces. The constructor fills four PulseStateInfo slots, each
 * starting disabled with zero values in fixed units, and zeroes the reference, sensitivity, margin
 * and power-range fields. MultiPulseData pairs samples with state levels and turns two reference
 * fractions into edge thresholds, while SimplePulseData exposes only the samples. SetStateEnabled
 * writes a debug log line and changes no state.
 */
using Calrira.SensorLibrary.PulseAnalysis;
using Microsoft.Extensions.Logging;
using System;

namespace Calrira.PulsePowerMeter.PulseMath
{
	using System.Collections.Generic;
	using static DradaLio.Shared.Devices.PulseSensor;

	public class PowerWaveformCalculatorMultiPulse
	{
		// to provide common properties
		public PulseStateInfo[] PulseStates;
		public int SamplePoint;
		public double yPowerMax;
		public double yPowerMin;
		public double PulseReferenceUpper;
		public double PulseReferenceLower;
		public double PulseSensitivity;
		public double PulseMarginBegin;
		public double PulseMarginEnd;

		public bool PlayBackMode;

		public PowerWaveformCalculatorMultiPulse(ILoggerFactory loggerFactory)
		{
			_logger = loggerFactory.CreateLogger<PowerWaveformCalculatorMultiPulse>();

			PulseEnabled = true;
			AutoAnalysisEnabled = true;
			PulseStates = new PulseStateInfo[4];

			// Each slot gets its own object, so changing one state's values never touches
			// another's.
			for (int ii = 0; ii < PulseStates.Length; ii++)
			{
				PulseStates[ii] = new PulseStateInfo();
			}

			PulseReferenceUpper = 0d;
			PulseReferenceLower = 0d;
			PulseSensitivity = 0d;
			PulseMarginBegin = 0d;
			PulseMarginEnd = 0d;

			PlayBackMode = false;

			yPowerMax = 0d;
			yPowerMin = 0d;
		}

		public class PulseStateInfo
		{
			public PulseStateInfo()
			{
				// Every value starts at 0 with IsDisable set, and the units are fixed per field:
				// seconds for transition, begin and end, percent for duty cycle, watts for
				// average.
				StateTransition = new VPM.ValueUnitsPair { Value = 0, Units = VPM.Units.Seconds, IsDisable = true};
				StateDutyCycle = new VPM.ValueUnitsPair { Value = 0, Units = VPM.Units.Percent, IsDisable = true };
				StateAverage = new VPM.ValueUnitsPair { Value = 0, Units = VPM.Units.Watts, IsDisable = true };
				StateBegin = new VPM.ValueUnitsPair { Value = 0, Units = VPM.Units.Seconds, IsDisable = true };
				StateEnd = new VPM.ValueUnitsPair { Value = 0, Units = VPM.Units.Seconds, IsDisable = true };
				StateEnabled = false;
			}

			public bool StateEnabled { get; set; }
			public VPM.ValueUnitsPair StateTransition { get; set; }
			public VPM.ValueUnitsPair StateDutyCycle { get; set; }
			public VPM.ValueUnitsPair StateAverage { get; set; }
			public VPM.ValueUnitsPair StateBegin { get; set; }
			public VPM.ValueUnitsPair StateEnd { get; set; }
		}

		public bool PulseEnabled { get; set; }

		public bool AutoAnalysisEnabled { get; set; }

		public VPM.Range<double> PulseRange { get; set; }
		public VPM.ValueUnitsPair SampleInterval { get; set; }

		public void SetStateEnabled(string name, bool enable)
		{
			_logger.LogDebug($"{name} {enable}");
		}

		public PulseSensorMeasurements CurrentRecord { get; set; }

		readonly ILogger<PowerWaveformCalculatorMultiPulse> _logger;

		/// <summary>
		/// Library view of a waveform with discrete state levels; the two reference values are
		/// fractions of each step and place an edge's thresholds.
		/// </summary>
		struct MultiPulseData : IPulseAnalysisDataMulti<double, NumericalDouble>
		{
			readonly IReadOnlyList<double> pulseData;
			readonly IReadOnlyList<double> stateLevels;

			readonly double ReferenceInstanceUpper;
			readonly double ReferenceInstanceLower;

			public MultiPulseData(IReadOnlyList<double> pulseData, IReadOnlyList<double> stateLevels, double refInstanceUp, double refInstanceLow)
			{
				this.pulseData = pulseData;
				this.stateLevels = stateLevels;
				this.ReferenceInstanceUpper = refInstanceUp;
				this.ReferenceInstanceLower = refInstanceLow;
			}

			public int SampleCount => pulseData.Count;

			public double GetSample(int index) => pulseData[index];

			public int StateCount => stateLevels.Count;

			public double GetStateLevel(int index) => stateLevels[index];

			public PulseEdgeParam<double, NumericalDouble> GetEdgeParameters(double startStateLevel, double endStateLevel)
			{
				// Equal levels take the rising branch; delta is then 0, so the rise, fall and
				// midpoint levels all equal that level.
				double delta = endStateLevel - startStateLevel;
				double refInstanceStart = (startStateLevel <= endStateLevel) ? (ReferenceInstanceLower) : (ReferenceInstanceUpper);
				double refInstanceEnd = (startStateLevel <= endStateLevel) ? (ReferenceInstanceUpper) : (ReferenceInstanceLower);
				
				// The references are fractions of the step above the lower level: with levels 0 and
				// 10, lower 0.1 and upper 0.9, a rising edge gives RiseLevel 1, FallLevel 9 and
				// midpoint 5, a falling edge RiseLevel 9 and FallLevel 1.
				double RiseLevel = Math.Min(startStateLevel, endStateLevel) + Math.Abs(delta) * refInstanceStart;
				double FallLevel = Math.Min(startStateLevel, endStateLevel) + Math.Abs(delta) * refInstanceEnd;
				// The midpoint ignores the references: with levels 2 and 6 it is 4 in either
				// direction.
				double MidpointLevel = (startStateLevel + endStateLevel) / 2;

				return new PulseEdgeParam<double, NumericalDouble>(0, RiseLevel, FallLevel, MidpointLevel);
			}

			/// <summary>
			/// Averaging is handed to the library helper, with this struct named as the data type.
			/// </summary>
			public double AverageValues(int start, int end) => PulseAnalysisDataHelpers.AverageValues<double, NumericalDouble, MultiPulseData>(this, start, end);
		}

		/// <summary>
		/// Plain sample view for analysis that needs no state levels or edge thresholds.
		/// </summary>
		struct SimplePulseData : IPulseAnalysisData<double>
		{
			readonly IReadOnlyList<double> pulseData;

			public SimplePulseData(IReadOnlyList<double> pulseData)
			{
				this.pulseData = pulseData;
			}

			public int SampleCount => pulseData.Count;

			public double GetSample(int index) => pulseData[index];

			public double AverageValues(int start, int end) => PulseAnalysisDataHelpers.AverageValues<double, NumericalDouble, SimplePulseData>(this, start, end);
		}
	}
}
