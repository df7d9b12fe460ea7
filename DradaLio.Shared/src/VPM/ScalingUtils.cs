/*
 * Picks the smallest upper bound from the 1-2-5 series (0.1, 0.2, 0.5, 1, 2, 5, ...) that covers
 * value, with the lower bound kept at minimum; e.g. value 3 in 0..100 gives [0, 5].
 */
using System;

namespace VPM
{
	static public class ScalingUtils
	{
		static public double[] Get125ScaledRange(double value, double minimum, double maximum)
		{
			double[] ret = new double[] { minimum, maximum };
			int[] multiples = new int[] { 1, 2, 5 };

			double lmin = minimum;
			double lmax = 0;
			int mag = -1;

			// A step below minimum has minimum added to it; if no step up to maximum covers value,
			// the original [minimum, maximum] is returned.
			while (lmax < maximum)
			{
				for (int k = 0; k < multiples.Length; k++)
				{
					lmax = Math.Pow(10, mag) * multiples[k];

					if (lmax < lmin)
					{
						lmax += lmin;
					}

					if (lmax > maximum)
					{
						break;
					}

					if (value >= lmin && value <= lmax)
					{
						ret[0] = lmin;
						ret[1] = lmax;
						return ret;
					}
				}

				mag++;
			}

			return ret;
		}
	}
}
