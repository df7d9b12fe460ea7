/*
 * Converts and rescales measured values between units. Scale picks a readable prefix for watts,
 * seconds or hertz values: it reduces the value to a mantissa and a power of ten, then chooses the
 * largest table magnitude not above that power. Other conversions go through the nested
 * ConversionTable, which holds each unit's ratio against its category's base unit. A value is
 * divided by the source ratio and multiplied by the target ratio, and dBm is routed through the
 * logarithmic helpers. Units are grouped into categories through the Category attributes read by
 * EnumUtils.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VPM
{
    static public class Converter
    {
        /// <summary>
        /// Floor returned by the dB conversions for zero or negative power, where the logarithm is
        /// undefined.
        /// </summary>
        private const double VERY_SMALL_DBM = -200;

        /// <summary>
        /// Only watts, seconds and hertz are rescaled; any other units, milliwatts included, come
        /// back as the same instance unchanged.
        /// </summary>
        public static ValueUnitsPair Scale(ValueUnitsPair vup)
        {
            switch (vup.Units)
            {
                case Units.Watts:
                    return ScaleWatts(vup.Value);

                case Units.Seconds:
                    return ScaleSeconds(vup.Value);

                case Units.Hertz:
                    return ScaleHertz(vup.Value);

				default:
					return vup;
            }
        }

        public static ValueUnitsPair ScaleWatts(double value)
        {
			// NaN and both infinities (Math.Abs folds negative infinity into positive) yield null
			// instead of a pair, so callers must check the result.
			if (double.IsNaN(value) || double.IsPositiveInfinity(Math.Abs(value)))
			{
				return null;
			}

            return Scale(value, Units.Watts, WATTS_UNITS, WATTS_UNITS_MAGNITUDES);
        }

        public static ValueUnitsPair ScaleSeconds(double value)
        {
			if (double.IsNaN(value) || double.IsPositiveInfinity(Math.Abs(value)))
			{
				return null;
			}

            return Scale(value, Units.Seconds, SECONDS_UNITS, SECONDS_UNITS_MAGNITUDES);
        }

        public static ValueUnitsPair ScaleHertz(double value)
        {
			if (double.IsNaN(value) || double.IsPositiveInfinity(Math.Abs(value)))
			{
				return null;
			}

            return Scale(value, Units.Hertz, HERTZ_UNITS, HERTZ_UNITS_MAGNITUDES);
        }

		/// <summary>
		/// Each magnitudes array lines up index by index with its units array and is sorted
		/// ascending, which the downward search in Scale depends on.
		/// </summary>
		private static readonly int[] WATTS_UNITS_MAGNITUDES = new int[] { -6, -3, 0, 3 };
        private static readonly Units[] WATTS_UNITS = new Units[] { Units.MicroWatts, Units.MilliWatts, Units.Watts, Units.KiloWatts };

		private static readonly int[] SECONDS_UNITS_MAGNITUDES = new int[] { -9, -6, -3, 0 };
		private static readonly Units[] SECONDS_UNITS = new Units[] { Units.NanoSeconds, Units.MicroSeconds, Units.MilliSeconds, Units.Seconds };

		private static readonly int[] HERTZ_UNITS_MAGNITUDES = new int[] { 0, 3, 6, 9 };
		private static readonly Units[] HERTZ_UNITS = new Units[] { Units.Hertz, Units.KiloHertz, Units.MegaHertz, Units.GigaHertz };

        /// <summary>
        /// Returns a new pair in the unit from the table whose power of ten is the largest one not
        /// above the value's own power, or the smallest unit when none is; the sign of the value is
        /// carried in the mantissa.
        /// </summary>
        private static ValueUnitsPair Scale(double value, Units sourceUnits, Units[] units, int[] unitMagnitudes)
        {
            ValueUnitsPair p = new ValueUnitsPair();

			int index = 0;
			int magnitude = 0;

			// Keep mantissa between 1 and 10 to find bounding magnitude
			double mantissa = value;
			// The sign stays in the mantissa. Zero and values from 1 up to 10 keep magnitude 0.
			if (Math.Abs(mantissa) > 1)
			{
				// E.g. 1234 becomes mantissa 1.234 with magnitude 3.
				while (Math.Abs(mantissa) >= 10)
				{
					mantissa /= 10;
					magnitude++;
				}
			}
			else if (Math.Abs(mantissa) > 0 && (Math.Abs(mantissa) < 1))
			{
				// E.g. 0.0042 becomes mantissa 4.2 with magnitude -3.
				while (Math.Abs(mantissa) < 1)
				{
					mantissa *= 10;
					magnitude--;
				}
			}

			// Find index/magnitude
			for (int i = unitMagnitudes.Length - 1 ; i >= 0 ; i--)
			{
				// Scans from the largest unit down; if no magnitude fits, index stays 0, e.g. 1e-8
				// W has magnitude -8 and becomes 1 × 10^(-8+6) = 0.01 µW.
				if (magnitude >= unitMagnitudes[i])
				{
					index = i;
					break;
				}
			}

			int unitMagnitude = unitMagnitudes[index];


			p.Units = units[index];
			// When the chosen unit is the source unit the untouched input is kept, e.g. 12 W
			// (magnitude 1 picks watts) or 0.5 Hz (magnitude -1, no fit, index 0 is hertz).
			if (units[index] != sourceUnits)
			{
				// E.g. 0.0042 W: magnitude -3 picks milliwatts, so 4.2 × 10^0 = 4.2 mW; 0.0005 s:
				// magnitude -4 picks microseconds, so 5 × 10^2 = 500 µs.
				p.Value = mantissa * Math.Pow(10, magnitude - unitMagnitude);
			}
			else
			{
				p.Value = value;
			}

			return p;
        }

        /// <summary>
        /// Result is relative to 1 W, e.g. 0.01 W gives -20 dB.
        /// </summary>
        static public double Watts_To_dB(double watts)
        {
            if (watts <= 0.0)
                return VERY_SMALL_DBM;       // avoid log(0) case, dB is ratio relative to watts (1 W = 0 dB)     

            return 10.0 * Math.Log10(watts);
        }

        static public double Watts_To_dBm(double watts)
        {
            if (watts <= 0.0)
                return VERY_SMALL_DBM;       // avoid log(0) case

            // Dividing by 0.001 makes 1 mW the reference, so 1 W gives 30 dBm and 0.001 W gives 0
            // dBm.
            return 10.0 * Math.Log10(watts / 0.001);
        }

        static public double[] Watts_To_dBm(double[] watts)
        {
            double[] d = new double[watts.Length];

            for (int i = 0; i < d.Length; i++)
                d[i] = Watts_To_dBm(watts[i]);

            return d;
        }

        static public double dBm_To_Watts(double dBm)
        {
            // Inverse of Watts_To_dBm, e.g. 30 dBm gives 0.001 × 10^3 = 1 W.
            return 0.001 * Math.Pow(10.0, dBm / 10.0);
        }

        static public double ToWatts(ValueUnitsPair vup)
        {
            return ToWatts(vup.Value, vup.Units);
        }

        /// <summary>
        /// Text is parsed by ValueUnitsPair.Parse first; e.g. 5 in milliwatts becomes 5 / 1000 =
        /// 0.005 W through the table.
        /// </summary>
        static public double ToWatts(string valueUnitsString)
        {
            ValueUnitsPair valueUnits = ValueUnitsPair.Parse(valueUnitsString);
            return ToWatts(valueUnits.Value, valueUnits.Units);
        }

        static public double ToWatts(double value, Units units)
        {
            return ConversionTable.Convert(value, units, Units.Watts);
        }

        static public double ToSeconds(string valueUnitsString)
        {
            ValueUnitsPair vup = ValueUnitsPair.Parse(valueUnitsString);
            return (Converter.ConversionTable.Convert(vup.Value, vup.Units, Units.Seconds));
        }

        static public double Convert(ValueUnitsPair vup, Units toUnits)
        {
            return Convert(vup.Value, vup.Units, toUnits);
        }

        static public double Convert(double value, Units fromUnits, Units toUnits)
        {
            return ConversionTable.Convert(value, fromUnits, toUnits);
        }

        /// <summary>
        /// BaseRatio is how many of a unit make one base unit, e.g. 1000 for milliwatts and 1e-3
        /// for kilohertz.
        /// </summary>
        static class ConversionTable
        {
            //
            // Table of unit conversion ratios. For each unit category, provide the conversion factors between
            // each unit and the category's base unit.
            //

            private static List<ConversionCategory> _table;

            static ConversionTable()
            {
                _table = new List<ConversionCategory>();

                /*---- Power ----*/
                ConversionCategory c = new ConversionCategory() { Category = UnitsCategory.Power, BaseUnits = Units.Watts };
                c.Conversions.Add(new Conversion { Units = Units.KiloWatts, BaseRatio = 1.0 / 1000.0 });
                c.Conversions.Add(new Conversion { Units = Units.Watts, BaseRatio = 1.0 / 1.0 });
                c.Conversions.Add(new Conversion { Units = Units.MilliWatts, BaseRatio = 1.0 * 1000.0 });
                c.Conversions.Add(new Conversion { Units = Units.MicroWatts, BaseRatio = 1.0 * 1e6 });
                _table.Add(c);

                /*---- Offset ----*/
                c = new ConversionCategory() { Category = UnitsCategory.Offset, BaseUnits = Units.Decibel };
                // The offset category holds only decibels, so decibels convert only to themselves.
                c.Conversions.Add(new Conversion { Units = Units.Decibel, BaseRatio = 1.0 });
                _table.Add(c);

                /*---- Frequency ----*/
                c = new ConversionCategory { Category = UnitsCategory.Frequency, BaseUnits = Units.Hertz };
                c.Conversions.Add(new Conversion { Units = Units.GigaHertz, BaseRatio = 1.0 * 1e-9 });
                c.Conversions.Add(new Conversion { Units = Units.MegaHertz, BaseRatio = 1.0 * 1e-6 });
                c.Conversions.Add(new Conversion { Units = Units.KiloHertz, BaseRatio = 1.0 * 1e-3 });
                c.Conversions.Add(new Conversion { Units = Units.Hertz, BaseRatio = 1.0 });
                _table.Add(c);

                /*---- Time ----*/
                c = new ConversionCategory { Category = UnitsCategory.Time, BaseUnits = Units.Seconds };
                c.Conversions.Add(new Conversion { Units = Units.Seconds, BaseRatio = 1.0 });
                c.Conversions.Add(new Conversion { Units = Units.MilliSeconds, BaseRatio = 1.0 * 1e3 });
                c.Conversions.Add(new Conversion { Units = Units.MicroSeconds, BaseRatio = 1.0 * 1e6 });
                c.Conversions.Add(new Conversion { Units = Units.NanoSeconds, BaseRatio = 1.0 * 1e9 });
                _table.Add(c);
            }

            /// <summary>
            /// Converts through the base unit, e.g. 5 mW to µW: 5 / 1000 = 0.005 W, then × 1e6 =
            /// 5000 µW. Each unit's category name comes from its Category attribute and is turned
            /// into a UnitsCategory by EnumUtils.Parse.
            /// </summary>
            public static double Convert(double value, Units fromUnits, Units toUnits)
            {
                double result = double.NaN;

                var fromCategory = _table.SingleOrDefault(c => c.Category == EnumUtils.Parse<UnitsCategory>(fromUnits.GetCategory()));
                var toCategory = _table.SingleOrDefault(c => c.Category == EnumUtils.Parse<UnitsCategory>(toUnits.GetCategory()));

                Conversion conversion = null;

                // Unknown categories and mismatched categories both throw ArithmeticException, so
                // e.g. watts to hertz never yields a value.
                if ((fromCategory == null) || (toCategory == null))
                {
                    throw new ArithmeticException("One or more unit categories do not exist.");
                }

                if (fromCategory != toCategory)
                {
                    throw new ArithmeticException("Unable to convert between different unit categories.");
                }

                // Handle DecibelMilliWatts as a special case since it can't be converted into linear relationship
                if (fromUnits == Units.DecibelMilliWatts)
                {
                    // dBm skips the ratio table: dBm_To_Watts gives a value in watts, which equals
                    // the power base value because watts has ratio 1.
                    result = dBm_To_Watts(value);
                }
                else
                {
                    // A unit with no row in its category throws rather than leaving the NaN start
                    // value.
                    conversion = fromCategory.Conversions.SingleOrDefault(c => c.Units == fromUnits);

                    if (conversion == null)
                    {
                        throw new ArithmeticException(String.Format("Conversion from {0} to {1} is not supported.", fromUnits, fromCategory.BaseUnits));
                    }

                    // Convert from original to base
                    result = value / conversion.BaseRatio;
                }

                // A dBm target takes the base value in watts through Watts_To_dBm, so zero or
                // negative power gives the -200 floor.
                if (toUnits == Units.DecibelMilliWatts)
                {
                    result = Watts_To_dBm(result);
                }
                else
                {
                    conversion = toCategory.Conversions.SingleOrDefault(c => c.Units == toUnits);

                    if (conversion == null)
                    {
                        throw new ArithmeticException(String.Format("Conversion from {0} to {1} is not supported.", toCategory.BaseUnits, toUnits));
                    }

                    // Convert from base to new
                    result = result * conversion.BaseRatio;
                }

                return result;
            }

            /// <summary>
            /// One category row: its base unit and each supported unit's ratio to it. The list is
            /// created in the constructor so that the static table setup can add rows directly.
            /// </summary>
            private class ConversionCategory
            {
                public ConversionCategory()
                {
                    Conversions = new List<Conversion>();
                }

                public UnitsCategory Category
                {
                    get;
                    set;
                }

                public Units BaseUnits
                {
                    get;
                    set;
                }

                public List<Conversion> Conversions
                {
                    get;
                    set;
                }
            }

            private class Conversion
            {
                public Units Units
                {
                    get;
                    set;
                }

                public double BaseRatio
                {
                    get;
                    set;
                }
            }
        }
    }
}
