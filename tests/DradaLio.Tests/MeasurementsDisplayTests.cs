/*
 * Drives MeasurementsDisplay directly through AppendDisplay. It checks the statistics, scaled axis
 * limits, sliding window and display text derived from each point. The helper feeds points one
 * second apart, timed by the running TotalCount, so window times equal point indices. The theory
 * fixes how questionable bits and the triggered-gate setting decide whether a value is shown or
 * blanked.
 */
using System;
using System.Collections.Generic;
using DradaLio.Shared.Measurement;
using DradaLio.Shared.ViewModels;
using Xunit;

namespace DradaLio.Tests
{
    public class MeasurementsDisplayTests
    {
        private static void Append(MeasurementsDisplay display, params double[] values)
        {
            // A point's time is the count before it is added: 0 s, 1 s, 2 s and so on. Each call
            // passes questionable bits 0 and a null configuration.
            foreach (double value in values)
                display.AppendDisplay(TimeSpan.FromSeconds(display.TotalCount), value, 0, null, 2);
        }

        [Fact]
        public void AppendDisplayGivesStatistics()
        {
            var display = new MeasurementsDisplay { MeasName = "Average Forward Power" };

            // Worked example: the mean is 40 / 8 = 5. The squared deviations are 9+1+1+1+0+0+4+16
            // = 32, and 32 / 8 = 4, so the population deviation is 2.
            Append(display, 2, 4, 4, 4, 5, 5, 7, 9);

            Assert.Equal((8, 8), (display.TotalCount, display.WindowCount));
            Assert.Equal((5.0, 2.0), (display.Mean, display.StandardDeviation));
            Assert.Equal((9.0, 2.0), (display.Maximum, display.Minimum));
            // The scaled limits add 10 % headroom outward: 9 × 1.1 = 9.9 and 2 × 0.9 = 1.8. They
            // are compared to nine places, as these products are not exact in binary.
            Assert.Equal(9.9, display.ScaledMaximum, 9);
            Assert.Equal(1.8, display.ScaledMinimum, 9);
            // The window runs from the first point's time to the eighth's, 0 s to 7 s.
            Assert.Equal((0.0, 7.0), (display.WindowStartTime, display.WindowEndTime));
            // The text shows the last value, 9, with one decimal and its unit.
            Assert.Equal("9.0 Watts", display.DisplayValue);

            // Negative readings get their headroom outward too.
            display = new MeasurementsDisplay { MeasName = "Average Forward Power" };
            Append(display, -50, -20);
            // For negative readings the headroom still widens the range: −20 × 0.9 = −18 at the
            // top and −50 × 1.1 = −55 at the bottom.
            Assert.Equal((-18.0, -55.0), (display.ScaledMaximum, display.ScaledMinimum));
        }

        /// <summary>
        /// Mean, deviation and window extremes cover the window; Maximum, Minimum and TotalCount
        /// every point since the last reset.
        /// </summary>
        [Fact]
        public void WindowSlidesWhileTotalsRunUntilReset()
        {
            var display = new MeasurementsDisplay { MeasName = "Average Forward Power", WindowSize = 3 };

            // With WindowSize 3, after 10, 1, 5, 6 and 7 the window holds 5, 6 and 7: its mean is
            // 6 and its extremes are 7 and 5. Maximum 10 and Minimum 1 still cover all five
            // points.
            Append(display, 10, 1, 5);
            var raised = new List<string>();
            // The handler is added only after the first three points, so the count covers just the
            // two appends that push 10 and 1 out.
            display.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            Append(display, 6, 7);

            Assert.Equal((5, 3), (display.TotalCount, display.WindowCount));
            Assert.Equal((6.0, 7.0, 5.0), (display.Mean, display.WindowMaximum, display.WindowMinimum));
            Assert.Equal((10.0, 1.0), (display.Maximum, display.Minimum));
            // The 10 and the 1 slid out: the window extremes are announced anew.
            Assert.Equal(2, raised.FindAll(name => name == nameof(display.WindowMaximum)).Count);

            // After a reset the totals start over, so the single point 3 becomes both Maximum and
            // Minimum.
            display.ResetMeasurement();
            Assert.Equal((0, 0, 0.0, 0.0), (display.TotalCount, display.WindowCount, display.Mean, display.Maximum));
            Append(display, 3);
            Assert.Equal((1, 3.0, 3.0), (display.TotalCount, display.Maximum, display.Minimum));
        }

        /// <summary>
        /// Questionable bits: 8 power unverified, 32 CW frequency estimate, 512 trigger underrun,
        /// 1024 average underrun.
        /// </summary>
        [Theory]
        [InlineData("Average Forward Power", 8, true, "250.0 Watts", "Visible")]
        [InlineData("Frequency", 32, true, "-------", "Visible")]
        [InlineData("Pulse Width", 512, true, "-------", "Visible")]
        [InlineData("Pulse Forward Power", 1024, true, "-------", "Visible")]
        [InlineData("Pulse Duty Cycle", 0, true, "250.00 %", "Hidden")]
        [InlineData("Triggered Gate 2 Mean", 8, false, "-------", "Hidden")]
        [InlineData("Triggered Gate 2 Mean", 8, true, "250.0 Watts", "Visible")]
        public void AppendDisplayShowsOrBlanksByQuestionableReading(string name, int questionable, bool gate2Enabled, string shown, string icon)
        {
            // The configuration matters only for the triggered gate rows. With gate 2 off, its
            // mean shows dashes and no icon despite bit 8.
            var config = new PulsePowerMeterMeasConfig
            {
                TriggeredGateParams = new CalcTriggeredGate { trgGate2 = new CalculationTrgGate { Enabled = gate2Enabled } }
            };
            var display = new MeasurementsDisplay { MeasName = name };

            // Bit 8 shows the icon but keeps the power value. Bits 32, 512 and 1024 show the icon
            // and blank their rows.
            display.AppendDisplay(TimeSpan.Zero, 250, questionable, config, 1);

            Assert.Equal((shown, icon), (display.DisplayValue, display.MeasIconVisible));
        }
    }
}
