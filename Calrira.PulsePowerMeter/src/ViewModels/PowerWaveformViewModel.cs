/*
 * Turns pulse sensor waveforms into a power-versus-time chart with a trigger point and four user
 * markers. When the device config reports a new Measurements value, OnDevicePropertyChanged stores
 * it, reads the trigger and sweep delays from the saved sensor configuration and calls
 * GraphMeasurement. GraphMeasurement picks a time unit, rebuilds plotData, sets the axis ranges,
 * locates the trigger and refreshes the marker powers. Markers snap to samples through
 * findDataIndex, a nearest-match binary search that needs plotData to be non-empty and sorted by
 * ascending X.
 */
using Calrira.PowerSensor;
using Calrira.PulsePowerMeter.Models;
using static DradaLio.Shared.Devices.PulseSensor;
using DradaLio.Shared.Interfaces;
using DradaLio.Shared.Measurement;
using DradaLio.Shared.TelerikSupport;
using DradaLio.Shared.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Calrira.PulsePowerMeter.ViewModels
{
    public class PowerWaveformViewModel : BaseViewModel, IPageTitle, IViewBehavior, Telerik.Windows.Controls.IActiveAware
    {
        /// <summary>
        /// A disabled marker's chart position is parked at this value. It is assigned at
        /// construction and whenever a marker is disabled.
        /// </summary>
        private const double UndefinedMarkerPosition = -1000;

        /// <summary>
        /// Holds one point per waveform sample, in ascending XVal order, and TDSeries hands out
        /// this same instance. Only its contents are replaced, so a chart bound to it keeps
        /// working. Every marker and trigger lookup indexes it, so it must not be empty.
        /// </summary>
        private readonly ObservableCollection<PlotInfo> plotData = new ObservableCollection<PlotInfo>();

        public ObservableCollection<MeasurementModel> Measurements { get; }
        public IPulsePowerMeterDeviceConfig Device { get; set; }

        #region IActiveAware
        private bool isActive;
        public event EventHandler<EventArgs> Activated;
        public event EventHandler<EventArgs> Deactivated;
        #endregion

        #region IViewBehavior
        public bool CanClose { get { return true; } }
        public bool CanUserClose { get { return false; } }
        public bool CanFloat { get { return false; } }
        public bool CanUserPin { get { return false; } }
        public bool CanDock { get { return false; } }
        #endregion

        #region X and Y axis Min,Max and text
        private string xAxisText;
        private string yAxisText;
        private double maxXValue;
        private double minXValue;
        private double maxYValue;

        /// <summary>
        /// GraphMeasurement ignores any waveform with more samples than this, and then nothing on
        /// the chart changes.
        /// </summary>
        private readonly int maxSampleCount = 4096;
        /// <summary>
        /// Holds the point count plotData was last built for. Its start value makes the constructor
        /// create 4095 placeholder points. GraphMeasurement compares it with each waveform's count
        /// to decide whether to reinitialise the graph.
        /// </summary>
        private int sampleCount = 4095;
        #endregion

        public PowerWaveformViewModel(IEventAggregator eventAggregator, IPulsePowerMeterDeviceConfig pulsePowerMeterDeviceConfig)
        {
            // This must run first: the Marker1X setter below calls findDataIndex, which indexes
            // plotData[0].
            initGraph(sampleCount);

            Device = pulsePowerMeterDeviceConfig;
            pulsePowerMeterDeviceConfig.PropertyChanged += OnDevicePropertyChanged;

            // These equal the bool default, so the setters return without doing anything. The
            // position setters below do run and raise notifications.
            MarkerEnabled1 = false;
            MarkerEnabled2 = false;
            MarkerEnabled3 = false;
            MarkerEnabled4 = false;
            MarkerPosition1 = UndefinedMarkerPosition;
            MarkerPosition2 = UndefinedMarkerPosition;
            MarkerPosition3 = UndefinedMarkerPosition;
            MarkerPosition4 = UndefinedMarkerPosition;
            // Marker1X goes through its setter. The setter only looks up an index and changes
            // nothing while marker 1 is disabled. Markers 2 to 4 get their fields set directly,
            // and those X values are restored when a marker is enabled.
            Marker1X = 0;
            marker2X = 0.1;
            marker3X = 0.2;
            marker4X = 0.3;

            TriggerPosition = 0;
            TriggerYValue = 0;

            // TriggerPosition and TriggerYValue are plain auto-properties, so each writer has to
            // raise the notification itself.
            RaisePropertyChanged("TriggerPosition");
            RaisePropertyChanged("TriggerYValue");
        }

        #region UpdatePlotData
        /// <summary>
        /// Runs the optional update and then the notification synchronously on the WPF dispatcher.
        /// If there is no Application or no dispatcher, nothing runs at all.
        /// </summary>
        private void RaisePropertyChangedOnMainThread(string propertyName, Action<PowerWaveformViewModel> update = null)
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                update?.Invoke(this);
                RaisePropertyChanged(propertyName);
            });
        }

        /// <summary>
        /// Reacts only to Measurements changes and runs on whatever thread raised the event. The
        /// cast throws if the sender is not a device config.
        /// </summary>
        private void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IPulsePowerMeterDeviceConfig.Measurements))
            {
                var deviceConfig = (IPulsePowerMeterDeviceConfig)sender;
                Measurement = deviceConfig.Measurements;

                var measConfig = deviceConfig.GetSavedSensorConfiguration();
                // Dividing by 1000 turns the configured delays into the seconds that
                // GraphMeasurement scales to display units, e.g. a Delay of 2500 becomes 2.5.
                float triggerDelay = measConfig.TriggerParams.Delay / 1000.0f;
                float sweepDelay = measConfig.WaveformParams.SweepDelay / 1000.0f;

                GraphMeasurement(sweepDelay, triggerDelay);
            }
        }

        /// <summary>
        /// Builds sampleCount zero-power points at X = 0, 1, 2 and so on, resets the axis titles
        /// and sets the X range to [0, sampleCount]. The Y range is left as it is. For a count of 0
        /// or 1 only the titles are reset and plotData stays empty.
        /// </summary>
        private void initGraph(int sampleCount)
        {
            plotData.Clear();
            XAxisText = "Time (ms)";
            YAxisText = "Peak Power (W)";
            if (sampleCount > 1)
            {
                for (var i = 0; i < sampleCount; i++)
                {
                    plotData.Add(new PlotInfo() { XVal = (double)i, YVal = 0 });   // X is time in ms, Y is peak power
                }

                // For example, 4095 points span X 0 to 4094 while the axis runs to 4095.
                MaxXValue = sampleCount;
                MinXValue = 0;

                // 2023-06-21 Do not set MarkerPosition. Do not call updateMarkerValues here
                TriggerPosition = 0;
                TriggerYValue = 0;
                RaisePropertyChanged("TriggerPosition");
                RaisePropertyChanged("TriggerYValue");
            }
        }
        #endregion

        #region X and Y values
        /// <summary>
        /// The axis range and title setters notify only on a real change, so assigning the same
        /// value raises nothing.
        /// </summary>
        public double MaxXValue
        {
            get { return maxXValue; }
            set
            {
                if (maxXValue != value)
                {
                    maxXValue = value;
                    RaisePropertyChanged("MaxXValue");
                }
            }
        }

        public double MinXValue
        {
            get { return minXValue; }
            set
            {
                if (minXValue != value)
                {
                    minXValue = value;
                    RaisePropertyChanged("MinXValue");
                }
            }
        }

        public double MaxYValue
        {
            get { return maxYValue; }
            set
            {
                if (maxYValue != value)
                {
                    maxYValue = value;
                    RaisePropertyChanged("MaxYValue");
                }
            }
        }

        public string XAxisText
        {
            get { return xAxisText; }
            set
            {
                if (xAxisText != value)
                {
                    xAxisText = value;
                    RaisePropertyChanged("XAxisText");
                }
            }
        }

        public string YAxisText
        {
            get { return yAxisText; }
            set
            {
                if (yAxisText != value)
                {
                    yAxisText = value;
                    RaisePropertyChanged("YAxisText");
                }
            }
        }

        /// <summary>
        /// These are not auto-notifying. The constructor, initGraph and GraphMeasurement each raise
        /// the notification after assigning them.
        /// </summary>
        public double TriggerPosition { get; set; }
        public double TriggerYValue { get; set; }
        #endregion

        /// <summary>
        /// Holds the latest sensor measurements. GraphMeasurement dereferences it without a null
        /// check, so it must be assigned before GraphMeasurement runs.
        /// </summary>
        private PulseSensorMeasurements Measurement { get; set; }

        public string PageTitle
        {
            get { return "Power Waveform"; }
        }

        #region Graph Series
        public ObservableCollection<PlotInfo> TDSeries
        {
            get { return plotData; }
        }
        #endregion

        // UserControl.Loaded / UnLoaded event of the View
        public bool IsActive
        {
            // Every assignment raises Activated or Deactivated, even when the value is unchanged.
            // No PropertyChanged is raised.
            get { return isActive; }
            set
            {
                isActive = value;
                if (isActive)
                {
                    Activated?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    Deactivated?.Invoke(this, EventArgs.Empty);
                }
            }
        }


        #region Marker position
        private bool markerEnabled1;
        private bool markerEnabled2;
        private bool markerEnabled3;
        private bool markerEnabled4;
        /// <summary>
        /// Holds the chart-facing marker positions. Each equals the marker's X while enabled and
        /// the sentinel while disabled.
        /// </summary>
        private double markerPosition1;
        private double markerPosition2;
        private double markerPosition3;
        private double markerPosition4;

        public bool MarkerEnabled1
        {
            get { return markerEnabled1; }
            set
            {
                if (markerEnabled1 != value)
                {
                    // Enabling a marker restores its last X and re-reads its power from
                    // the current samples, and disabling it parks it at the sentinel. The X and Y
                    // notifications are raised because both getters return 0 while the marker is
                    // disabled.
                    markerPosition1 = value ? marker1X : UndefinedMarkerPosition;
                    markerEnabled1 = value;
                    // This call has to follow the assignment of markerEnabled1. Enabling re-reads
                    // Y at the stored X without moving X, and disabling makes it a no-op because
                    // the flag is already false.
                    updateMarkerValues(marker1X, "Marker1X", false);
                    RaisePropertyChanged("MarkerEnabled1");
                    RaisePropertyChanged("Marker1X");
                    RaisePropertyChanged("Marker1Y");
                    RaisePropertyChanged("MarkerPosition1");
                }
            }
        }

        /// <summary>
        /// Follows the same sequence as MarkerEnabled1, applied to marker 2's fields.
        /// </summary>
        public bool MarkerEnabled2
        {
            get { return markerEnabled2; }
            set
            {
                if (markerEnabled2 != value)
                {
                    // The field is written directly, so the MarkerPosition2 notification below has
                    // to be raised by hand.
                    markerPosition2 = value ? marker2X : UndefinedMarkerPosition;
                    markerEnabled2 = value;
                    updateMarkerValues(marker2X, "Marker2X", false);
                    RaisePropertyChanged("MarkerEnabled2");
                    RaisePropertyChanged("Marker2X");
                    RaisePropertyChanged("Marker2Y");
                    RaisePropertyChanged("MarkerPosition2");
                }
            }
        }

        public bool MarkerEnabled3
        {
            get { return markerEnabled3; }
            set
            {
                if (markerEnabled3 != value)
                {
                    markerPosition3 = value ? marker3X : UndefinedMarkerPosition;
                    markerEnabled3 = value;
                    updateMarkerValues(marker3X, "Marker3X", false);
                    RaisePropertyChanged("MarkerEnabled3");
                    RaisePropertyChanged("Marker3X");
                    RaisePropertyChanged("Marker3Y");
                    RaisePropertyChanged("MarkerPosition3");
                }
            }
        }

        public bool MarkerEnabled4
        {
            get { return markerEnabled4; }
            set
            {
                if (markerEnabled4 != value)
                {
                    markerPosition4 = value ? marker4X : UndefinedMarkerPosition;
                    markerEnabled4 = value;
                    updateMarkerValues(marker4X, "Marker4X", false);
                    RaisePropertyChanged("MarkerEnabled4");
                    RaisePropertyChanged("Marker4X");
                    RaisePropertyChanged("Marker4Y");
                    RaisePropertyChanged("MarkerPosition4");
                }
            }
        }

        /// <summary>
        /// Writing a position only moves the chart marker. It does not change the marker's X or Y
        /// values.
        /// </summary>
        public double MarkerPosition1
        {
            get { return markerPosition1; }
            set
            {
                if (markerPosition1 != value)
                {
                    markerPosition1 = value;
                    RaisePropertyChanged("MarkerPosition1");
                }
            }
        }

        public double MarkerPosition2
        {
            get { return markerPosition2; }
            set
            {
                if (markerPosition2 != value)
                {
                    markerPosition2 = value;
                    RaisePropertyChanged("MarkerPosition2");
                }
            }
        }

        public double MarkerPosition3
        {
            get { return markerPosition3; }
            set
            {
                if (markerPosition3 != value)
                {
                    markerPosition3 = value;
                    RaisePropertyChanged("MarkerPosition3");
                }
            }
        }

        public double MarkerPosition4
        {
            get { return markerPosition4; }
            set
            {
                if (markerPosition4 != value)
                {
                    markerPosition4 = value;
                    RaisePropertyChanged("MarkerPosition4");
                }
            }
        }

        /// <summary>
        /// Each X keeps the last snapped time even while its marker is disabled. Each Y caches the
        /// power of the sample nearest that X.
        /// </summary>
        private double marker1X;
        private double marker1Y;
        private double marker2X;
        private double marker2Y;
        private double marker3X;
        private double marker3Y;
        private double marker4X;
        private double marker4Y;


        /// <summary>
        /// Reads as 0 while disabled. A write snaps to the nearest sample, e.g. with samples at
        /// 0.000, 0.010 and 0.020, writing 0.013 stores 0.010 and moves MarkerPosition1. While the
        /// marker is disabled, a write is dropped.
        /// </summary>
        public double Marker1X
        {
            get { return (markerEnabled1) ? marker1X : 0; }
            set { updateMarkerValues(value, "Marker1X"); }
        }

        /// <summary>
        /// The empty setter discards any write-back, so Y changes only through updateMarkerValues.
        /// </summary>
        public double Marker1Y
        {
            get { return (markerEnabled1) ? marker1Y : 0; }
            set { }
        }

        public double Marker2X
        {
            get { return (markerEnabled2) ? marker2X : 0; }
            set { updateMarkerValues(value, "Marker2X"); }
        }

        public double Marker2Y
        {
            get { return (markerEnabled2) ? marker2Y : 0; }
            set { }
        }

        public double Marker3X
        {
            get { return (markerEnabled3) ? marker3X : 0; }
            set { updateMarkerValues(value, "Marker3X"); }
        }

        public double Marker3Y
        {
            get { return (markerEnabled3) ? marker3Y : 0; }
            set { }
        }

        public double Marker4X
        {
            get { return (markerEnabled4) ? marker4X : 0; }
            set { updateMarkerValues(value, "Marker4X"); }
        }

        public double Marker4Y
        {
            get { return (markerEnabled4) ? marker4Y : 0; }
            set { }
        }
        /// <summary>
        /// Refreshes one marker, picked by exact name match; an unknown name does nothing beyond
        /// the index lookup. When ValidateX is true, X snaps to the sample's X and is mirrored into
        /// the position. Y is always re-read from that sample, but only for an enabled marker.
        /// </summary>
        private void updateMarkerValues(double x, string MarkerName, bool ValidateX = true)
        {
            // The lookup runs even for disabled markers, so plotData must be non-empty whenever
            // this is called.
            int index = findDataIndex(x);

            if (MarkerName == "Marker1X")
            {
                if (markerEnabled1)
                {
                    if (ValidateX && (marker1X != plotData[index].XVal))
                    {
                        marker1X = plotData[index].XVal;
                        RaisePropertyChanged("Marker1X");
                        MarkerPosition1 = marker1X;
                    }
                    if (marker1Y != plotData[index].YVal)
                    {
                        marker1Y = plotData[index].YVal;
                        RaisePropertyChanged("Marker1Y");
                    }
                }
            }
            else if (MarkerName == "Marker2X")
            {
                if (markerEnabled2)
                {
                    if (ValidateX && (marker2X != plotData[index].XVal))
                    {
                        marker2X = plotData[index].XVal;
                        RaisePropertyChanged("Marker2X");
                        MarkerPosition2 = marker2X;
                    }
                    if (marker2Y != plotData[index].YVal)
                    {
                        marker2Y = plotData[index].YVal;
                        RaisePropertyChanged("Marker2Y");
                    }
                }
            }
            else if (MarkerName == "Marker3X")
            {
                if (markerEnabled3)
                {
                    if (ValidateX && (marker3X != plotData[index].XVal))
                    {
                        marker3X = plotData[index].XVal;
                        RaisePropertyChanged("Marker3X");
                        MarkerPosition3 = marker3X;
                    }
                    if (marker3Y != plotData[index].YVal)
                    {
                        marker3Y = plotData[index].YVal;
                        RaisePropertyChanged("Marker3Y");
                    }
                }
            }
            else if (MarkerName == "Marker4X")
            {
                if (markerEnabled4)
                {
                    if (ValidateX && (marker4X != plotData[index].XVal))
                    {
                        marker4X = plotData[index].XVal;
                        RaisePropertyChanged("Marker4X");
                        MarkerPosition4 = marker4X;
                    }
                    if (marker4Y != plotData[index].YVal)
                    {
                        marker4Y = plotData[index].YVal;
                        RaisePropertyChanged("Marker4Y");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the sample whose XVal is nearest x. Values outside the range clamp
        /// to the first or last index. For example, with X = 0 to 4 and x = 2.6, the search probes
        /// index 2, then index 3, and returns 3. On equal distances the sample probed first wins.
        /// </summary>
        private int findDataIndex(double x)
        {
            //Assuming x is increasing
            if (plotData[0].XVal > x)
            {
                return 0;
            }
            if (plotData[plotData.Count - 1].XVal < x)
            {
                return (plotData.Count - 1);
            }

            // Now do a binary search for the closest match index
            int low = 0;
            int hi = plotData.Count - 1;
            int minMatchIndex = 0;
            // minDelta holds the X value of the closest sample seen so far, not a distance. It
            // starts at the first sample's X.
            double minDelta = plotData[minMatchIndex].XVal;
            int mid;

            while (low <= hi)
            {
                // Written this way so low + hi cannot overflow int.
                mid = low + (hi - low) / 2;
                if (plotData[mid].XVal == x)
                {
                    return mid;
                }
                else
                {
                    if (Math.Abs(plotData[mid].XVal - x) < Math.Abs(minDelta - x))
                    {
                        minDelta = plotData[mid].XVal;
                        minMatchIndex = mid;
                    }
                }

                if (plotData[mid].XVal < x)
                {
                    // Trim off all X indexes below mid
                    low = mid + 1;
                }
                else
                {
                    // Trim off all X indexes above mid
                    hi = mid - 1;
                }
            }

            // Not an exact match, return the minimum index
            return minMatchIndex;
        }
        #endregion

        /// <summary>
        /// Performs the same rebuild as initGraph's loop, but leaves the axes and trigger alone.
        /// The Clear and each Add raise their own collection-change notifications.
        /// </summary>
        private void ClearPlotData(int sampleCount)
        {
            plotData.Clear();
            if (sampleCount > 1)
            {
                for (var i = 0; i < sampleCount; i++)
                {
                    plotData.Add(new PlotInfo() { XVal = (double)i, YVal = 0 });   // X is time in ms, Y is peak power
                }
            }

        }

        /// <summary>
        /// Redraws the chart from Measurement. The sweep and trigger delays are in seconds and are
        /// converted to the chosen display unit.
        /// </summary>
        public void GraphMeasurement(double sweepDelay, double triggerDelay)
        {
            double time;
            double power;
            double timeRange = 0;
            double firstSampleTime = 0;
            double lastSampleTime = 0;
            string firstSampleStr = "";
            string lastSampleStr = "";
            string unitStr = "secs";
            int secondsToDisplayUnits = 1;
            int i;
            double normalizedSweepDelay = 0;
            double normalizedTriggerDelay = 0;
            double peakSample = 0.1; //Can't start at zero or TD graph won't work.

            // A missing waveform, one with at most one sample or one with more than maxSampleCount
            // samples is ignored entirely, and the questionable-reading icon is left as it was.
            if ((Measurement.WaveForm != null) && (Measurement.WaveForm.Samples != null) && (Measurement.WaveForm.NumberOfSamples > 1) && (Measurement.WaveForm.NumberOfSamples <= maxSampleCount))
            {
                lastSampleTime = Measurement.WaveForm.LastSampleTime;
                firstSampleTime = Measurement.WaveForm.FirstSampleTime;
                timeRange = lastSampleTime - firstSampleTime;

                // A new sample count reinitialises the axes through initGraph before they are
                // recomputed below.
                if (sampleCount != Measurement.WaveForm.NumberOfSamples)
                {
                    sampleCount = (int)Measurement.WaveForm.NumberOfSamples;
                    initGraph(sampleCount);
                }

                //Determine units to display on graph
                if (timeRange < 0.001)
                {
                    secondsToDisplayUnits = 1000000; //micro seconds
                    unitStr = "us";
                }
                else if (timeRange < 1.0)
                {
                    secondsToDisplayUnits = 1000; //milli seconds
                    unitStr = "ms";
                }
                else
                {
                    secondsToDisplayUnits = 1; //secs
                    unitStr = "s";
                }

                timeRange = timeRange * secondsToDisplayUnits;
                // These are rounded to three decimals in display units and parsed back for the
                // axis bounds, e.g. 0.0000123 s in microseconds gives "12.300".
                firstSampleStr = (secondsToDisplayUnits * firstSampleTime).ToString("0.000");
                lastSampleStr = (secondsToDisplayUnits * lastSampleTime).ToString("0.000");

                normalizedSweepDelay = secondsToDisplayUnits * sweepDelay;
                normalizedTriggerDelay = secondsToDisplayUnits * triggerDelay;

                //Plot the points. Time must include both the plot points and the trigger or marker position delta from the trigger.
                double numberOfSamples = Measurement.WaveForm.NumberOfSamples;
                // Rebuilds N zero points so each indexed assignment below has a slot.
                ClearPlotData((int)Measurement.WaveForm.NumberOfSamples);

                for (i = 0; i < Measurement.WaveForm.NumberOfSamples; i++)
                {
                    // Sample i sits at i times (span divided by N), plus the sweep delay. For
                    // example, a 500 us span with N = 1000 and a 10 us delay puts sample 3 at
                    // 11.5. The last point lands one step short of the full span.
                    time = ((double)i * (timeRange / numberOfSamples)) + normalizedSweepDelay;
                    power = Measurement.WaveForm.Samples[i];
                    if (power > peakSample)
                    {
                        peakSample = power;
                    }

                    // X is rounded to three decimals, so marker and trigger lookups compare
                    // against the rounded times. Each slot gets a new PlotInfo object.
                    plotData[i] = new PlotInfo() { XVal = double.Parse(time.ToString("0.000")), YVal = power };
                }

                MinXValue = double.Parse(firstSampleStr);
                MaxXValue = double.Parse(lastSampleStr);
                // With a 5 W peak the Y axis runs to 5.5. Because of the 0.1 floor, it never runs
                // below 0.11.
                MaxYValue = 1.1 * peakSample;

                // TDSeries returns the same collection, so this notification prompts the chart to
                // re-read it.
                RaisePropertyChanged("TDSeries");

                //Update X-axis text to include units
                XAxisText = "Time (" + unitStr + ")";

                // Set Trigger Position
                TriggerPosition = -normalizedTriggerDelay;
                RaisePropertyChanged("TriggerPosition");

                // For a 20 us trigger delay the trigger sits at -20. Its power comes from the
                // nearest sample, which is the first one when -20 lies below every X.
                int triggerIndex = findDataIndex(-normalizedTriggerDelay);
                TriggerYValue = plotData[triggerIndex].YVal;
                RaisePropertyChanged("TriggerYValue");
                // Must not validate X on updating of Markers when just setting Power Meter
                updateMarkerValues(marker1X, "Marker1X", false);
                updateMarkerValues(marker2X, "Marker2X", false);
                updateMarkerValues(marker3X, "Marker3X", false);
                updateMarkerValues(marker4X, "Marker4X", false);

                // Show warning icon if there is 1 or more questionable power measurements
                if ((Measurement.questionableReadings & (int)QuestionableReadingTypes.QuestionableReadingsPower) == (int)QuestionableReadingTypes.QuestionableReadingsPower)
                {
                    MeasIconVisible = "Visible";
                    MeasIconFilename = MeasQ1Filename; //Questionable1
                    MeasIconTooltip = "The sensor indicates that the power measurement is questionable.\n The measurement may be out of tolerance or may be old.";
                }
                else
                {
                    // The tooltip and file name keep their previous values while the icon is
                    // hidden.
                    MeasIconVisible = "Hidden";
                }

                // These auto-properties do not notify on their own, so all three are raised here.
                RaisePropertyChanged("MeasIconTooltip");
                RaisePropertyChanged("MeasIconFilename");
                RaisePropertyChanged("MeasIconVisible");

            }
        }

        #region MeasQuestionableIcone Properties
        public string MeasIconVisible { get; set; } = "Hidden";
        public string MeasIconTooltip { get; set; } = "";
        public string MeasIconFilename { get; set; } = "";

        /// <summary>
        /// This relative image path is assigned to MeasIconFilename only when the power reading is
        /// questionable.
        /// </summary>
        private string MeasQ1Filename = "../../Questionable1.png";
        #endregion
    }
}
