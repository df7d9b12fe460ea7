/*
 * A measured number with its units, plus display and status flags, parsed from and printed as text
 * such as "12.3 dBm". Equality, hashing and the == operators compare only Units and Value,
 * ignoring timestamp, precision and flags. Clone copies timestamp, value, units, autoscale and
 * precision into a fresh pair, and Copy returns that clone typed.
 */
using System;

namespace VPM
{
    public class ValueUnitsPair : ICloneable
    {
        // Value, e.g. 12.3 in "12.3 dBm"
        public double Value {get;set;}
        public long Timestamp {get; set;}

        // Units of value, e.g. "dBm" in "12.3 dBm"
        public Units Units {get;set;}

		public int? Precision {get;set;}
		public bool AutoScale {get;set;}
		public bool IsQuestionable {get;set;}
		public bool IsDisable {get;set;}

		#region Methods

		/// <summary>
		/// New pairs start with no units, autoscale on and not disabled.
		/// </summary>
		public ValueUnitsPair()
		{
			Units = VPM.Units.None;
			AutoScale = true;
			IsDisable = false;
		}

		public void Update(double value, Units units)
		{
			Update(value, units, 0);
		}

		/// <summary>
		/// Updating clears IsQuestionable; the two-argument form stores timestamp 0.
		/// </summary>
		public void Update(double value, Units units, long timestamp)
		{
			Value = value;
			Units = units;
            Timestamp = timestamp;
			IsQuestionable = false;
		}

		public ValueUnitsPair Copy()
		{
			return (ValueUnitsPair)this.Clone();
		}

	    public override bool Equals(object obj)
	    {
			if (obj == null) 
			{ 
				return false; 
			}

			ValueUnitsPair vup = obj as ValueUnitsPair;
			if ((System.Object)vup == null)
			{
				return false;
			}

			// Value is compared with ==, so two pairs holding NaN are never equal.
			return ((Units == vup.Units) && (Value == vup.Value));
	    }
	
	    public bool Equals(ValueUnitsPair rhs)
	    {
			if ((System.Object)rhs == null)
			{
				return false;
			}

			return ((Units == rhs.Units) && (Value == rhs.Value));
	    }
    
    	/// <summary>
    	/// NaN and infinities are spelled out. Otherwise Precision gives fixed decimals and no
    	/// precision gives five significant digits in the current culture: 12.3456 with Precision 2
    	/// prints "12.35", and 123456 without it prints "1.2346E+05". The units' short description
    	/// follows after a space unless Units is None.
    	/// </summary>
    	public override string ToString()
		{
			string s = "";

			if (double.IsNaN(Value)) 
			{
				s += "NaN";
			} 
			else if (double.IsInfinity(Value))
			{
				s += (Value > 0) ? "Infinity" : "-Infinity";
			} 
			else if (Precision != null)
			{
				s += Value.ToString("F" + Precision.ToString());
			}
			else
			{
				s += Value.ToString("G5");
			}

			if (Units != VPM.Units.None)
			{
				s += " " + Units.GetDescription();
			}

			return s;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Units, Value);
		}

		public static bool operator ==(ValueUnitsPair lhs, ValueUnitsPair rhs) 
		{
			// If objects reference the same object (i.e. are same)
		    if (Object.ReferenceEquals(lhs, rhs))
		    {
		        return true;
			}
		
			// If either object is null
		    if (((object)lhs == null) || ((object)rhs == null))
		    {
		        return false;
			}
			
			return ((lhs.Units == rhs.Units) && (lhs.Value == rhs.Value));
		}

		public static bool operator !=(ValueUnitsPair lhs, ValueUnitsPair rhs)
		{
			return !(lhs == rhs);
		}

		public object Clone()
		{
			return new ValueUnitsPair()
						{
							Timestamp = this.Timestamp,
							Value = this.Value,
							Units = this.Units,
							AutoScale = this.AutoScale,
							Precision = this.Precision
						};
		}

		/// <summary>
		/// Splits on whitespace. The first token is the number, read by NumberUtils.ParseDouble,
		/// and the second, if any, is matched to Units by description or name. Further tokens are
		/// ignored, and text with no second token keeps Units as None.
		/// </summary>
		public static ValueUnitsPair Parse(string vupString)
		{
			ValueUnitsPair vup = new ValueUnitsPair();

			string[] strings = vupString.Split();

			vup.Value = NumberUtils.ParseDouble(strings[0]);

			if (strings.Length > 1)
			{
				vup.Units = EnumUtils.Parse<Units>(strings[1].Trim());
			}

			return vup;
		}

		#endregion
	}
}
