using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Calrira.PulsePowerMeter.Models;

namespace Calrira.PulsePowerMeter.ViewModels
{
    /// <summary>
    /// Maps the waveform series onto a canvas, for a Polyline. The values are the series, the X
    /// axis minimum and maximum, the Y axis maximum (the Y axis starts at 0), and the canvas width
    /// and height. Until both axes have a range there is nothing to draw.
    /// </summary>
    public class PlotPointsConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            PointCollection points = new PointCollection();
            if ((values[0] is IEnumerable<PlotInfo> series) && (values[1] is double minX) && (values[2] is double maxX)
                && (values[3] is double maxY) && (values[4] is double width) && (values[5] is double height)
                && (maxX > minX) && (maxY > 0))
            {
                foreach (PlotInfo point in series)
                {
                    points.Add(new Point((point.XVal - minX) * width / (maxX - minX), height - (point.YVal * height / maxY)));
                }
            }
            return points;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The plot is shown only, never edited.
            throw new NotSupportedException();
        }
    }
}
