/*
 * Holds the live state of one measurement readout: a sliding window of chart points, running and
 * windowed statistics, and the formatted value text with its status icon. AppendDisplay handles
 * each reading. It clamps and stores the point, trims the window, updates the extremes and raises
 * change notifications. It then picks a number format, units and condition from substrings of
 * MeasName and the questionableReading bit flags, and DisplayPowerValue writes the display
 * properties. Window statistics are recomputed from ChartDataPoints on every read, while
 * TotalCount, Maximum and Minimum cover all points since ResetMeasurement.
 */
namespace DradaLio.Shared.ViewModels
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel.DataAnnotations;
	using System.Linq;
	using DradaLio.Shared.Measurement;
	using DradaLio.Shared.Views;

	public class MeasurementsDisplay : BaseViewModel
	{
		/// <summary>
		/// Drives the format, units and flag checks in AppendDisplay by substring match, so
		/// renaming a measurement changes how it is displayed.
		/// </summary>
		public string MeasName { get; set; } = "MeasurementsDisplay";

		/// <summary>
		/// Oldest point is at index 0, and appends and WindowSize changes remove from that end.
		/// </summary>
		public ObservableCollection<RealScatterPoint> ChartDataPoints { get; private set; } = new ObservableCollection<RealScatterPoint>();

		public int DisplayFont { get; set; } = 50;
        public string DisplayValue { get; set; } = "";
        public string MeasIconVisible { get; set; } = "Hidden";
        public string MeasIconFilename { get; set; } = "";
        public string MeasIconTooltip { get; set; } = "";

        /// <summary>
        /// Q1 marks a questionable power reading and Q2 a reading that could not be made.
        /// </summary>
        private string MeasQ1Filename = "../../Questionable1.png";
        private string MeasQ2Filename = "../../Questionable2.png";
        private string PowerTooltipText = "The sensor indicates that the power measurement is questionable.\n The measurement may be out of tolerance or may be old.";
        private string NoMeasTooltipText = "The sensor is unable to make this measurement.";

        /// <summary>
        /// Single-bit masks tested against questionableReading: 8 is bit 3, 32 bit 5, 512 bit 9,
        /// 1024 bit 10.
        /// </summary>
        private const int QR_PowerUnverified = 8;
        private const int QR_CwFrequencyEstimate = 32;
        private const int QR_TriggerUnderrun = 512;
        private const int QR_AverageUnderrun = 1024;

        public enum eCondition { NONE, POWER, CAL, FREQ, PULSE, GATE };

        /// <summary>
        /// Counts every appended point since the last reset, unlike WindowCount, which is capped by
        /// the window size.
        /// </summary>
        long _totalPoints;

        public void AppendDisplay(TimeSpan timeStamp, double value, int questionableReading, PulsePowerMeterMeasConfig SensorConfig, int numAccumulators)
        {
            bool bValidDisplay = true;
            string format = "";
            string units = "";
            eCondition conditionType = eCondition.NONE;

            // Clamps into the decimal range, so positive infinity becomes decimal.MaxValue; NaN
            // fails both comparisons and passes through unchanged.
            if (value > (double)decimal.MaxValue)
            {
                value = (double)decimal.MaxValue;
            }
            if (value < (double)decimal.MinValue)
            {
                value = (double)decimal.MinValue;
            }

            // RawValue feeds the statistics unrounded, while YValue is rounded to two places for
            // the chart.
            ChartDataPoints.Add(new RealScatterPoint
            {
                RawValue = value,
                TimeStamp = timeStamp,
                XValue = timeStamp.TotalSeconds,
                YValue = Math.Round(value, 2)
            });

            // Removes at most one point per append, which keeps the count at the window size
            // because the WindowSize setter trims any excess.
            if (ChartDataPoints.Count > _windowSize)
            {
                ChartDataPoints.RemoveAt(0);
            }

            RaisePropertyChanged(nameof(WindowStartTime));
            RaisePropertyChanged(nameof(WindowEndTime));

            ++_totalPoints;
            CurrentValue = value;

            RaisePropertyChanged(nameof(WindowCount));

            // _maximum starts at double.MinValue and _minimum at double.MaxValue, so the first
            // value after a reset sets both extremes and their scaled values.
            if (value > _maximum)
            {
                _maximum = value;
                // Ten percent above the extreme: 50 gives 55, and -50 gives -45.
                _scaledMaximum = _maximum + Math.Abs(_maximum * 0.10);
                RaisePropertyChanged(nameof(Maximum));
                RaisePropertyChanged(nameof(WindowMaximum));
                RaisePropertyChanged(nameof(ScaledMaximum));
            }

            if (value < _minimum)
            {
                _minimum = value;
                // Ten percent below the extreme: 50 gives 45, and -50 gives -55.
                _scaledMinimum = _minimum - Math.Abs(_minimum * 0.10);
                RaisePropertyChanged(nameof(Minimum));
                RaisePropertyChanged(nameof(WindowMinimum));
                RaisePropertyChanged(nameof(ScaledMinimum));
            }

            // Mean, deviation and the window extremes are recomputed from the window on every
            // read, so they are announced on each append.
            RaisePropertyChanged(nameof(CurrentValue));
            RaisePropertyChanged(nameof(WindowMaximum));
            RaisePropertyChanged(nameof(WindowMinimum));
            RaisePropertyChanged(nameof(TotalCount));
            RaisePropertyChanged(nameof(Mean));
            RaisePropertyChanged(nameof(StandardDeviation));
            RaisePropertyChanged(nameof(Values));

            // Branch order matters: a name with "Triggered Gate" never reaches the Pulse or Power
            // branches, and a name with "Pulse" never reaches the plain Power branch.
            if (this.MeasName.Contains("Triggered Gate"))
            {
                if (MeasName.Contains("1") && SensorConfig.TriggeredGateParams.trgGate1.Enabled == false)
                {
                    bValidDisplay = false;
                }
                else if (MeasName.Contains("2") && SensorConfig.TriggeredGateParams.trgGate2.Enabled == false)
                {
                    bValidDisplay = false;
                }
                else if (MeasName.Contains("3") && SensorConfig.TriggeredGateParams.trgGate3.Enabled == false)
                {
                    bValidDisplay = false;
                }
                else if (MeasName.Contains("4") && SensorConfig.TriggeredGateParams.trgGate4.Enabled == false)
                {
                    bValidDisplay = false;
                }

                if (bValidDisplay)
                {
                    // Trigger underrun is tested after power, so when both bits are set the
                    // condition ends as PULSE and the value is blanked.
                    if ((questionableReading & QR_PowerUnverified) == QR_PowerUnverified)
                    {
                        conditionType = eCondition.POWER;
                    }

                    if ((questionableReading & QR_TriggerUnderrun) == QR_TriggerUnderrun)
                    {
                        conditionType = eCondition.PULSE;
                        bValidDisplay = false;
                    }
                }

                format = "F1";
                units = "Watts";
            }
            else if (this.MeasName.Contains("Pulse"))
            {
                // An underrun skips the format choices below, but a name that also contains
                // "Power" still gets its format and units from the next block.
                if ((questionableReading & QR_TriggerUnderrun) == QR_TriggerUnderrun)
                {
                    conditionType = eCondition.PULSE;
                    bValidDisplay = false;
                }
                else if (this.MeasName.Contains("Pulse Repetition Frequency"))
                {
                    format = "F3";
                    units = "Hz";
                }
                else if (this.MeasName.Contains("Duty Cycle"))
                {
                    format = "F2";
                    units = "%";
                }
                else if (this.MeasName.Contains("Pulse Width") || this.MeasName.Contains("Period"))
                {
                    format = "F3";
                    units = "ms";
                }
                else if (this.MeasName.Contains("Sampled"))
                {
                    format = "F3";
                    units = "";
                }

                // For pulse power names this block replaces any format set above, and an average
                // underrun also blanks the value here.
                if (this.MeasName.Contains("Power"))
                {
                    if ((questionableReading & QR_PowerUnverified) == QR_PowerUnverified)
                    {
                        conditionType = eCondition.POWER;
                    }

                    if ((questionableReading & QR_TriggerUnderrun) == QR_TriggerUnderrun
                        || (questionableReading & QR_AverageUnderrun) == QR_AverageUnderrun)
                    {
                        conditionType = eCondition.PULSE;
                        bValidDisplay = false;
                    }

                    format = "F1";
                    units = "Watts";
                }

            }
            else if (this.MeasName.Contains("Power"))
            {
                if ((questionableReading & QR_PowerUnverified) == QR_PowerUnverified)
                {
                    conditionType = eCondition.POWER;
                }

                format = "F1";
                units = "Watts";
            }
            else if (this.MeasName.Contains("Frequency"))
            {
                // A frequency estimate is treated as no measurement, so the value is hidden and
                // the Q2 icon shown.
                if ((questionableReading & QR_CwFrequencyEstimate) == QR_CwFrequencyEstimate)
                {
                    conditionType = eCondition.FREQ;
                    bValidDisplay = false;
                }

                format = "F3";
                units = "MHz";
            }
            else if (this.MeasName.Contains("Match"))
            {
                if ((questionableReading & QR_PowerUnverified) == QR_PowerUnverified)
                {
                    conditionType = eCondition.POWER;
                }

                format = "F1";
                units = "";
            }
            else if (this.MeasName.Contains("Elapsed Time"))
            {
                // Format stays empty, which gives general number formatting, e.g. 3.14159 shows as
                // "3.14159 ms"; names that match no branch show the bare number followed by a
                // space.
                units = "ms";
            }

            DisplayPowerValue(conditionType, bValidDisplay, CurrentValue, format, units, numAccumulators);
        }

        /// <summary>
        /// A NONE condition only hides the icon and leaves the last tooltip and filename in place.
        /// </summary>
        private void DisplayPowerValue(eCondition conditionType, bool bValidDisplay, double Value, string format, string units, int numAccumulators)
        {
            if (conditionType == eCondition.POWER)
            {
                this.MeasIconTooltip = PowerTooltipText;
                this.MeasIconVisible = "Visible";
                this.MeasIconFilename = MeasQ1Filename;
            }
            else if (conditionType == eCondition.FREQ || conditionType == eCondition.PULSE || conditionType == eCondition.GATE)
            {
                this.MeasIconTooltip = NoMeasTooltipText;
                this.MeasIconVisible = "Visible";
                this.MeasIconFilename = MeasQ2Filename;
            }
            else
            {
                this.MeasIconVisible = "Hidden";
            }

            // The number is formatted with the current culture, not a fixed one.
            if (bValidDisplay)
                this.DisplayValue = Value.ToString(format) + " " + units;
            else
                this.DisplayValue = "-------";

            this.DisplayFont = 50;
            // Shrinks the text as more accumulators share the view: 9 or fewer gives 50, 10 to 16
            // gives 40, e.g. 12 gives 40, and above 16 gives 30.
            if (numAccumulators > 16)
                this.DisplayFont = 30;
            else if (numAccumulators > 9)
                this.DisplayFont = 40;

            RaisePropertyChanged(nameof(DisplayFont));
            RaisePropertyChanged(nameof(MeasIconTooltip));
            RaisePropertyChanged(nameof(MeasIconFilename));
            RaisePropertyChanged(nameof(MeasIconVisible));
            RaisePropertyChanged(nameof(DisplayValue));
        }

        /// <summary>
        /// Default window holds the newest 100 points.
        /// </summary>
        int _windowSize = 100;
		public int WindowSize
		{
			get => _windowSize;
			set
			{
				if (_windowSize == value)
					return;

				// Trimming runs only when SetProperty reports a change. With 100 points and a new
				// size of 60, i runs from 99 down to 60, making 40 removals and keeping the newest
				// 60.
				if (true == SetProperty(ref _windowSize, value))
				{
					// Removes one oldest point for each point beyond the new size, which keeps the
					// newest, and a size of zero empties the window.
					for (int i = ChartDataPoints.Count - 1; i >= value; --i)
					{
						ChartDataPoints.RemoveAt(0);
					}
				}
			}
		}

		public void ResetMeasurement()
		{
			// The scaled extremes are not reset here, but the next append always replaces them,
			// because the first value exceeds the reset sentinels; until then the Scaled
			// properties return 0 through IsEmpty.
			ChartDataPoints.Clear();
			_totalPoints = 0;
			_maximum = double.MinValue;
			_minimum = double.MaxValue;

			// raise the property events for all fields that are expected to reflect the data state
			RaisePropertyChanged(nameof(TotalCount));
			RaisePropertyChanged(nameof(Mean));
			RaisePropertyChanged(nameof(StandardDeviation));
			RaisePropertyChanged(nameof(WindowMaximum));
			RaisePropertyChanged(nameof(WindowMinimum));
			RaisePropertyChanged(nameof(Maximum));
			RaisePropertyChanged(nameof(Minimum));
			RaisePropertyChanged(nameof(ScaledMaximum));
			RaisePropertyChanged(nameof(ScaledMinimum));
			RaisePropertyChanged(nameof(DisplayValue));
		}

		public string ResetLabel { get; private set; }

		/// <summary>
		/// Statistics use RawValue, the clamped but unrounded reading, not the rounded chart
		/// YValue.
		/// </summary>
		IEnumerable<double> Values => ChartDataPoints.Select(dp => dp.RawValue);

		/// <summary>
		/// Both window times read 0 when the window is empty.
		/// </summary>
		public double WindowStartTime => this.ChartDataPoints.FirstOrDefault()?.TimeStamp.TotalSeconds ?? 0;

		public double WindowEndTime => this.ChartDataPoints.LastOrDefault()?.TimeStamp.TotalSeconds ?? 0;

		public long TotalCount => _totalPoints;

		public long WindowCount => ChartDataPoints.Count;

		public double Mean => IsEmpty ? 0 : Values.Average();

		public double StandardDeviation
		{
			get
			{
				if (IsEmpty)
					return 0;

				var values = Values.ToArray();
				int n = values.Count();
				var mean = values.Average();
				// Population deviation, dividing by n: for 2, 4, 4, 4, 5, 5, 7 and 9 the mean is
				// 5, the squared differences sum to 32, 32 / 8 = 4, and the result is 2.
				return Math.Sqrt(values.Sum(d => (d - mean) * (d - mean)) / n);
			}
		}

		public double CurrentValue { get; set; }

		public double WindowMaximum => IsEmpty ? 0 : Values.Max();

		public double WindowMinimum => IsEmpty ? 0 : Values.Min();

		double _maximum = double.MinValue;
		/// <summary>
		/// IsEmpty hides the sentinel starting values, so an empty window reads 0 rather than
		/// double.MinValue or double.MaxValue.
		/// </summary>
		public double Maximum => IsEmpty ? 0 : _maximum;

		double _minimum = double.MaxValue;
		public double Minimum => IsEmpty ? 0 : _minimum;

		double _scaledMaximum = double.MinValue;
		public double ScaledMaximum => IsEmpty ? 0 : _scaledMaximum;

		double _scaledMinimum = double.MaxValue;
		public double ScaledMinimum => IsEmpty ? 0 : _scaledMinimum;

		/// <summary>
		/// Tests only the window, so after WindowSize is set to 0 the extremes and statistics read
		/// 0 even though TotalCount is above zero.
		/// </summary>
		bool IsEmpty => !ChartDataPoints.Any();

		public override string ToString() => this.MeasName;
	}
}
