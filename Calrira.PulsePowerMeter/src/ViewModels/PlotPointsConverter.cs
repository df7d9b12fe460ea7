using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Calrira.PulsePowerMeter.Models;
using Telerik.Charting;

namespace Calrira.PulsePowerMeter.ViewModels
{
    /// <summary>
    /// Maps a series onto a canvas, for a Polyline. The values are the series (the waveform's
    /// PlotInfo points or a readout's chart points), the X axis minimum and maximum, the Y axis
    /// maximum, the canvas width and height, and optionally the Y axis minimum (0 when absent).
    /// Until both axes have a range there is nothing to draw.
    /// </summary>
    public class PlotPointsConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            PointCollection points = new PointCollection();
            IEnumerable<Point> series = (values[0] is IEnumerable<PlotInfo> plot) ? plot.Select(p => new Point(p.XVal, p.YVal))
                : (values[0] as IEnumerable<ScatterDataPoint>)?.Select(p => new Point(p.XValue, p.YValue));
            double minY = ((values.Length > 6) && (values[6] is double yMin)) ? yMin : 0;
            if ((series != null) && (values[1] is double minX) && (values[2] is double maxX)
                && (values[3] is double maxY) && (values[4] is double width) && (values[5] is double height)
                && (maxX > minX) && (maxY > minY))
            {
                foreach (Point point in series)
                {
                    points.Add(new Point((point.X - minX) * width / (maxX - minX), height - ((point.Y - minY) * height / (maxY - minY))));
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
