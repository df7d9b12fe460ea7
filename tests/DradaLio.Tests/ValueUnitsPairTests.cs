/*
 * Checks that ValueUnitsPair text parses back to positive infinity with its sign, and that two
 * pairs differing only in Timestamp count as one HashSet entry.
 */
using System.Collections.Generic;
using VPM;
using Xunit;

namespace DradaLio.Tests
{
    public class ValueUnitsPairTests
    {
        [Fact]
        public void ToStringOfInfinityParsesBackWithItsSign()
        {
            var pair = new ValueUnitsPair { Value = double.PositiveInfinity, Units = Units.Watts };

            Assert.Equal(double.PositiveInfinity, ValueUnitsPair.Parse(pair.ToString()).Value);
        }

        [Fact]
        public void EqualPairsAreOneKeyInAHashSet()
        {
            var set = new HashSet<ValueUnitsPair> { new ValueUnitsPair { Value = 1.5, Units = Units.Watts, Timestamp = 1 },
                new ValueUnitsPair { Value = 1.5, Units = Units.Watts, Timestamp = 2 } };

            Assert.Single(set);
        }
    }
}
