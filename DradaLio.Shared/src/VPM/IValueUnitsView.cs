/*
 * View contract holding display text and a ValueUnitsPair, both read-write.
 */
namespace VPM
{
    public interface IValueUnitsView
	{
		string Text { get; set; }
		ValueUnitsPair ValueUnitsPair { get; set; }
	}
}
