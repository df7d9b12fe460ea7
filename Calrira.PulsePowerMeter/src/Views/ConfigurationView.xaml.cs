/*
 * Code-behind that cleans up numeric configuration text boxes: preview handlers block characters
 * outside a digit set, and on Return, Tab or lost focus each box is parsed, clamped, rewritten and
 * pushed to its binding source. General boxes are clamped to the per-name limits in
 * BPV_Parameters, frequency boxes to whatever minFreq and maxFreq currently hold, and trigger gate
 * boxes are kept so each Begin stays below its End. All three paths share priorText, captured when
 * a box gains focus, as the fallback for blank or unparseable input, so GotFocus_default must run
 * for a box before its validation does. Floating-point text is parsed and written in the invariant
 * culture, so the decimal separator is a point.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace Calrira.PulsePowerMeter.Views
{
    /// <summary>
    /// configurationview.xaml の相互作用ロジック
    /// </summary>
    public partial class ConfigurationView : UserControl
    {
        /// <summary>
        /// Holds the text of whichever box most recently gained focus; one field serves every box,
        /// and validation restores or falls back to it.
        /// </summary>
        private string priorText = string.Empty;
        public ConfigurationView()
        {
            InitializeComponent();
        }

        public void PreviewTextInput_Double(object sender, TextCompositionEventArgs e)
        {
            // Blocks any typed chunk containing a character other than a digit, point or minus; it
            // does not enforce a well-formed number, so text such as "1-2" passes here and is
            // resolved later by TryParse and its fallbacks.
            Regex regex = new Regex("[^0-9.-]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        public void PreviewTextInput_UnsignedInteger(object sender, TextCompositionEventArgs e)
        {
            // Digits only, matching the unsigned-integer parameters.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        public void PreviewTextInput_PositiveDouble(object sender, TextCompositionEventArgs e)
        {
            // Like the Double filter but without the minus sign, so negative values cannot be
            // typed.
            Regex regex = new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void GotFocus_default(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox offsetBox = (e.OriginalSource as TextBox);
            
            // Captured before any editing so a blank or unparseable edit can return to this value.
            priorText = offsetBox.Text;
        }
        private void UpdateTextBox(TextBox textBox, string text)
        {
            textBox.Text = text;

            // After setting Text, the value is pushed into the bound source explicitly; a box with
            // no Text binding just keeps the new text.
            var textField = textBox.GetBindingExpression(TextBox.TextProperty);
            if (textField != null)
            {
                textField.UpdateSource();
            }
        }

        private void CheckForBlank(TextBox textBox)
        {
            // Only an exactly empty string counts as blank; whitespace goes on to parsing, fails
            // there, and also falls back to priorText.
            if (textBox.Text == string.Empty)
            {
                UpdateTextBox(textBox, priorText);
            }
        }

        private void range_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return and Tab trigger validation here; other keys leave the text as typed
            // until focus is lost.
            if ((e.Key == Key.Return) || (e.Key == Key.Tab))
            {
                ValidateRanges(e.OriginalSource as TextBox);
            }
        }

        private void range_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ValidateRanges(e.OriginalSource as TextBox);
        }

        private void ValidateRanges(TextBox textBox)
        {
            // Blank text is restored from priorText first, so the lookup parses the earlier value
            // instead of falling further back to Initial.
            CheckForBlank(textBox);
            // The clamped number is written back in invariant form, e.g. "5000" typed into
            // maxSamples becomes "4096".
            UpdateTextBox(textBox, ValidateRangesByLookup(textBox).ToString(CultureInfo.InvariantCulture));
        }

        private double ValidateRangesByLookup(TextBox offsetBox)
        {
            double value = 0;
            BPVConfigurationRanges bpvRange;
            // Looked up by the box's Name; a box with no entry keeps value 0 and is rewritten to
            // "0".
            if (BPV_Parameters.TryGetValue(offsetBox.Name, out bpvRange))
            {
                if (bpvRange.Type == BPVParameterType.UnsignedIntegerParam)
                {
                    value = CheckUnsignedInteger(offsetBox, bpvRange);
                }
                else
                {
                    value = CheckDouble(offsetBox, bpvRange);
                }
            }

                return value;
        }

        private UInt32 CheckUnsignedInteger(TextBox offsetBox, BPVConfigurationRanges ranges)
        {
            // Min and Max are narrowed to UInt32 for comparison; averageCount's Int32.MaxValue
            // upper limit fits without loss.
            UInt32 tempMin = double.IsNegativeInfinity(ranges.Min) ? UInt32.MinValue : (UInt32)ranges.Min;
            UInt32 tempMax = double.IsNegativeInfinity(ranges.Max) ? UInt32.MaxValue : (UInt32)ranges.Max;
            UInt32 tempInit = (UInt32)ranges.Initial;

            UInt64 result;

            // A UInt32 has at most ten digits (4294967295), so longer text goes straight to the
            // maximum, e.g. eleven digits in maxSamples give 4096.
            if (offsetBox.Text.Length > 10)
            {
                // also handles UInt32.MaxValue safely.
                result = tempMax;
            }

            // "int" could be expanded to "real" data types in future. Parse and TryParse support real numbers (floating point)
            else if (!UInt64.TryParse(offsetBox.Text, out result))
            {
                // returns last valid value if parse fails
                if (!UInt64.TryParse(priorText, out result))
                {
                    // Initial applies only when both the current and the prior text fail to parse,
                    // e.g. "12.5" with an empty prior text in autoSweepPeriod gives 1.
                    result = tempInit;
                }
            }

            // Parsing into UInt64 lets ten-digit values above UInt32.MaxValue, such as 5000000000,
            // be clamped to tempMax before the narrowing cast.
            if (result < tempMin)
                result = tempMin;
            if (result > tempMax)
                result = tempMax;

            return (UInt32)result;
        }

        private double CheckDouble(TextBox offsetBox, BPVConfigurationRanges ranges)
        {
            double result;
            // Accepts exponents and invariant thousands separators, so "1,000" reads as 1000.
            if (!double.TryParse(offsetBox.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
            {
                if (!double.TryParse(priorText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                {
                    result = ranges.Initial;
                }
            }

            // Infinite limits never clamp on their side; e.g. period "0.05" becomes 0.1, while
            // triggerDelay has no upper bound.
            if (result < ranges.Min)
                result = ranges.Min;
            if (result > ranges.Max)
                result = ranges.Max;

            return result;
        }

        private void validateFrequency(TextBox textBox)
        {
            CheckForBlank(textBox);
            UpdateTextBox(textBox, ValidateFrequencyRange(textBox).ToString(CultureInfo.InvariantCulture));
        }

        private void frequency_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) || (e.Key == Key.Tab))
            {
                validateFrequency(e.OriginalSource as TextBox);
            }
        }

        private void frequency_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            validateFrequency(e.OriginalSource as TextBox);
        }

        private double ValidateFrequencyRange(TextBox freqBox)
        {
            // Range is taken from the minFreq and maxFreq boxes; a side whose box does not parse,
            // such as an empty box before the configuration is read, is not clamped.
            double tempMin;
            double tempMax;
            if (!double.TryParse(minFreq.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempMin))
                tempMin = double.NegativeInfinity;
            if (!double.TryParse(maxFreq.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempMax))
                tempMax = double.PositiveInfinity;
            double result;

            if (!double.TryParse(freqBox.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
            {
                if (!double.TryParse(priorText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                {
                    // With both limits read, a box that cannot be parsed now or before gets the
                    // midpoint, e.g. min 10 and max 20 give 15.
                    result = (tempMin + tempMax) / 2;
                }
            }

            if (result < tempMin)
                result = tempMin;
            if (result > tempMax)
                result = tempMax;

            return result;
        }

        private void ValidateTrgGate(TextBox textBox)
        {
            CheckForBlank(textBox);
            UpdateTextBox(textBox, ValidateTrgGateOrder(textBox).ToString(CultureInfo.InvariantCulture));
        }

        private void trgGate_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) || (e.Key == Key.Tab))
            {
                ValidateTrgGate(e.OriginalSource as TextBox);
            }
        }

        private void trgGate_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ValidateTrgGate(e.OriginalSource as TextBox);
        }

        private double ValidateTrgGateOrder(TextBox offsetBox)
        {
            double result;
            if (!double.TryParse(offsetBox.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
            {
                if (!double.TryParse(priorText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                {
                    // 50 is the fallback when neither the current nor the prior text parses.
                    result = 50;
                }
            }

            // Boxes are paired by name prefix: an End box may pull its Begin down and a Begin box
            // may push its End up, so Begin ends up at least one below End.
            if (offsetBox.Name.Contains("End"))
            {
                TextBox changeBox = null;
                if (offsetBox.Name.StartsWith("trgGate1"))
                {
                    changeBox = trgGate1Begin;
                }
                else if (offsetBox.Name.StartsWith("trgGate2"))
                {
                    changeBox = trgGate2Begin;
                }
                else if (offsetBox.Name.StartsWith("trgGate3"))
                {
                    changeBox = trgGate3Begin;
                }
                else if (offsetBox.Name.StartsWith("trgGate4"))
                {
                    changeBox = trgGate4Begin;
                }

                double value;
                // An unparseable partner box counts as 0.
                if (!double.TryParse(changeBox.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                {
                    value = 0;
                }
                // E.g. Begin 30 with End entered as 20 moves Begin to 19; the edited box itself
                // keeps 20, and the partner is written without any further range check.
                if (result <= value)
                {
                    UpdateTextBox(changeBox, (result - 1).ToString(CultureInfo.InvariantCulture));
                }
            }
            else
            {
                TextBox changeBox = null;
                if (offsetBox.Name.StartsWith("trgGate1"))
                {
                    changeBox = trgGate1End;
                }
                else if (offsetBox.Name.StartsWith("trgGate2"))
                {
                    changeBox = trgGate2End;
                }
                else if (offsetBox.Name.StartsWith("trgGate3"))
                {
                    changeBox = trgGate3End;
                }
                else if (offsetBox.Name.StartsWith("trgGate4"))
                {
                    changeBox = trgGate4End;
                }

                double value;
                if (!double.TryParse(changeBox.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                {
                    value = 0;
                }
                // E.g. End 40 with Begin entered as 45 moves End to 46.
                if (value <= result)
                {
                    UpdateTextBox(changeBox, (result + 1).ToString(CultureInfo.InvariantCulture));
                }
            }

            return result;
        }
        /// <summary>
        /// Chooses integer or floating-point parsing and clamping in ValidateRangesByLookup.
        /// </summary>
        private enum BPVParameterType
        {
            UnsignedIntegerParam,
            DoubleParam
        }
        /// <summary>
        /// Immutable limits for one named box: Min and Max clamp the parsed value and Initial is
        /// the last fallback when nothing parses.
        /// </summary>
        private struct BPVConfigurationRanges
        {
            public BPVConfigurationRanges(BPVParameterType type, double min, double max, double initial)
            {
                this.Type = type;
                this.Min = min;
                this.Max = max;
                this.Initial = initial;
            }
            public BPVParameterType Type { get; }
            public double Min { get; }
            public double Max { get; }
            public double Initial { get; }
            /// <summary>
            /// Formats all four members in a tuple-like string, useful when inspecting the table.
            /// </summary>
            public override string ToString() => $"({Type}, {Min}, {Max}, {Initial})";
        }

        /// <summary>
        /// Each key must equal a TextBox Name for its limits to apply; boxes routed through the
        /// range handlers without an entry are reset to 0.
        /// </summary>
        private Dictionary<string, BPVConfigurationRanges> BPV_Parameters = new Dictionary<string, BPVConfigurationRanges>()
        {
            { "averageCount", new BPVConfigurationRanges(BPVParameterType.UnsignedIntegerParam, 1, Int32.MaxValue, 1) },  // Lower limit can't be lower than 1
            { "period", new BPVConfigurationRanges(BPVParameterType.DoubleParam, 0.1, double.PositiveInfinity, 1) },  // Lower limit must be GREATER than 0. Cannot be equal.
            { "triggerLevel", new BPVConfigurationRanges(BPVParameterType.DoubleParam, 1, double.PositiveInfinity, 100) }, // Lower limit must be GREATER than 0. Cannot be equal.
            { "triggerDelay", new BPVConfigurationRanges(BPVParameterType.DoubleParam, -1000, double.PositiveInfinity, 0) },
            { "beginLevelLow", new BPVConfigurationRanges(BPVParameterType.DoubleParam, 0, 50, 10) },
            { "beginLevelHigh", new BPVConfigurationRanges(BPVParameterType.DoubleParam, 50, 100, 90) },
            { "pulseGateBeginDelay", new BPVConfigurationRanges(BPVParameterType.DoubleParam, 0, 0.9, 0.002) },
            { "endLevelLow", new BPVConfigurationRanges(BPVParameterType.DoubleParam, 0, 50, 10) },
            { "endLevelHigh", new BPVConfigurationRanges(BPVParameterType.DoubleParam, 50, 100, 90) },
            { "pulseGateEndDelay", new BPVConfigurationRanges(BPVParameterType.DoubleParam, -0.9, 0, -0.002) },
            { "sweepDelay", new BPVConfigurationRanges(BPVParameterType.DoubleParam, double.NegativeInfinity, double.PositiveInfinity, 0.1) },
            { "sweepTime", new BPVConfigurationRanges(BPVParameterType.DoubleParam, 0.1, double.PositiveInfinity, 0.1) },
            { "autoSweepPeriod", new BPVConfigurationRanges(BPVParameterType.UnsignedIntegerParam, 1, 100, 1) },
            { "maxSamples", new BPVConfigurationRanges(BPVParameterType.UnsignedIntegerParam, 16, 4096, 4096) }
        };
    }
}
