/*
 * Immutable pair of minimum and maximum values with optional units. It can only be built through
 * the New factories, because the constructor is private.
 */
using System;

namespace VPM
{
	public class Range<T>
	{
		#region Constructors

		private Range()
		{
		}

		#endregion Constructors

		#region Properties

		public T Minimum {get; private set;}
		public T Maximum {get; private set;}
		public Units? Units {get; private set;}

		#endregion Properties

		#region Methods

		public static Range<T> New(T min, T max)
		{
			return new Range<T>()
			{
				Minimum = min,
				Maximum = max
			};
		}

		public static Range<T> New(T min, T max, Units units)
		{
			return new Range<T>()
			{
				Minimum = min,
				Maximum = max,
				Units = units
			};
		}
		#endregion
	}
}
