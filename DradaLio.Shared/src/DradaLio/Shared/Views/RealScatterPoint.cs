/*
 * Telerik chart scatter point that also carries a raw value, a questionable flag and a time stamp.
 */
using System.Composition;
using System.Windows;
using System.Windows.Controls;
using DradaLio.Shared.Devices;
using DradaLio.Shared.Measurement;
using DradaLio.Shared.ViewModels;
using Telerik.Charting;
using Telerik.Windows.Controls;
using System;
using Prism.Events;
using Prism.Commands;
using DradaLio.Shared.Events;
using System.Windows.Threading;
using Calrira.PulsePowerMeter.PulseMath;
using Microsoft.Extensions.Logging;

namespace DradaLio.Shared.Views
{
	public class RealScatterPoint : ScatterDataPoint
	{
		public double RawValue { get; set; }
		public bool IsQuestionable { get; set; }
		public TimeSpan TimeStamp { get; set; }
	}

}
