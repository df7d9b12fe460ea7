using System;

namespace VPM
{
	/// <summary>
	///		Class to wrap Enum with overridden ToString() method to return description attribute
	/// </summary>
	public class EnumWrapper
	{
		private Enum _enum;

		public EnumWrapper(Enum e)
		{
			_enum = e;
		}

		public Enum Value 
		{
			get { return _enum; }
		}

		public override string ToString()
		{
			// Gives the longer of two descriptions, or the member name when none exists.
			return _enum.GetLongDescription();
		}
	}
}
