// Stand-in for Telerik UI for WPF (Telerik.Windows.Data, Telerik.Charting), not served here:
// EnumDataSource and ScatterDataPoint. Only the members the program calls.
using System;
using System.Collections;

namespace Telerik.Windows.Data
{
    /// <summary>
    /// The values of EnumType, as items for a list or combo box.
    /// </summary>
    public class EnumDataSource : IEnumerable
    {
        public Type EnumType { get; set; }

        public IEnumerator GetEnumerator()
        {
            return Enum.GetValues(EnumType).GetEnumerator();
        }
    }
}

namespace Telerik.Charting
{
    public class ScatterDataPoint
    {
        public double XValue { get; set; }
        public double YValue { get; set; }
    }
}
