using Branelor.ValveControl.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Branelor.ValveControl.Views
{
    /// <summary>
    /// Represents a horizontally or vertically oriented axis that displays a time span.
    /// </summary>
    public class TimeAxisControl : ItemsControl
    {
        /// <summary>
        /// Value of the lower end of the axis.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
                "Minimum", typeof(Time), typeof(TimeAxisControl), new FrameworkPropertyMetadata(Time.Zero, OnAxisPropertyChanged));

        /// <summary>
        /// Value of the upper end of the axis.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
               "Maximum", typeof(Time), typeof(TimeAxisControl), new FrameworkPropertyMetadata(new Time("1 s"), OnAxisPropertyChanged));

        /// <summary>
        /// Width of the axis' line.
        /// </summary>
        public static readonly DependencyProperty LineWidthProperty = DependencyProperty.Register(
                "LineWidth", typeof(double), typeof(TimeAxisControl), new PropertyMetadata(1.0));

        /// <summary>
        /// Must be true if the axis is vertical, false if horizontal.
        /// </summary>
        public static readonly DependencyProperty IsVerticalProperty = DependencyProperty.Register(
                "IsVertical", typeof(bool), typeof(TimeAxisControl), new FrameworkPropertyMetadata(true, OnAxisPropertyChanged));

        /// <summary>
        /// The minimum distance between neighbouring major ticks.
        /// </summary>
        public static readonly DependencyProperty TickMinDistanceProperty = DependencyProperty.Register(
                "TickMinDistance", typeof(double), typeof(TimeAxisControl), new FrameworkPropertyMetadata(50.0, OnAxisPropertyChanged));

        /// <summary>
        /// If true, the major ticks are placed automatically. Otherwise they have to be placed manually via the 'MajorTicks' property.
        /// </summary>
        public static readonly DependencyProperty IsAutomaticProperty = DependencyProperty.Register(
                "IsAutomatic", typeof(bool), typeof(TimeAxisControl), new FrameworkPropertyMetadata(true, OnAxisPropertyChanged));

        /// <summary>
        /// The length of the ticks
        /// </summary>
        public static readonly DependencyProperty TickLengthProperty = DependencyProperty.Register(
                "TickLength", typeof(double), typeof(TimeAxisControl), new PropertyMetadata(5.0));

        /// <summary>
        /// Static constructor of <see cref="Branelor.ValveControl.Views.TimeAxisControl"/> class which overrides the default style key of this class.
        /// </summary>
        static TimeAxisControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TimeAxisControl), new FrameworkPropertyMetadata(typeof(TimeAxisControl)));
        }

        /// <summary>
        /// Value of the lower end of the axis.
        /// </summary>
        public Time Minimum
        {
            get { return (Time)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>
        /// Value of the upper end of the axis.
        /// </summary>
        public Time Maximum
        {
            get { return (Time)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// Width of the axis' line.
        /// </summary>
        public double LineWidth
        {
            get { return (double)GetValue(LineWidthProperty); }
            set { SetValue(LineWidthProperty, value); }
        }

        /// <summary>
        /// Must be true if the axis is vertical, false if horizontal.
        /// </summary>
        public bool IsVertical
        {
            get { return (bool)GetValue(IsVerticalProperty); }
            set { SetValue(IsVerticalProperty, value); }
        }

        /// <summary>
        /// The minimum distance between neighbouring major ticks.
        /// </summary>
        public double TickMinDistance
        {
            get { return (double)GetValue(TickMinDistanceProperty); }
            set { SetValue(TickMinDistanceProperty, value); }
        }

        /// <summary>
        /// If true, the major ticks are placed automatically. Otherwise they have to be placed manually via the 'MajorTicks' property.
        /// </summary>
        public bool IsAutomatic
        {
            get { return (bool)GetValue(IsAutomaticProperty); }
            set { SetValue(IsAutomaticProperty, value); }
        }

        /// <summary>
        /// The length of the ticks
        /// </summary>
        public double TickLength
        {
            get { return (double)GetValue(TickLengthProperty); }
            set { SetValue(TickLengthProperty, value); }
        }

        /// <summary>
        /// The collection of major ticks to display
        /// </summary>
        public ObservableCollection<AxisTick> Ticks { get; private set; }

        /// <summary>
        /// Creates a new instance of <see cref="Branelor.ValveControl.Views.TimeAxisControl"/> class.
        /// </summary>
        public TimeAxisControl()
        {
            this.Ticks = new ObservableCollection<AxisTick>();
        }

        /// <summary>
        /// Called when the control is re-layed out.
        /// </summary>
        /// <param name="sizeInfo"></param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            this.CreateTicks();
        }

        /// <summary>
        /// Creates the ticks that are displayed on the axis.
        /// </summary>
        internal void CreateTicks()
        {
            // With IsAutomatic off, the existing ticks are kept and only repositioned.
            if (this.IsAutomatic)
            {
                this.Ticks.Clear();

                // Axis direction:
                double size = this.IsVertical ? (this.ActualHeight - (this.Padding.Top + this.Padding.Bottom)) : (this.ActualWidth - (this.Padding.Left + this.Padding.Right));
                // Without room along the axis no ticks are made; this also keeps GetIncrement from
                // dividing by a zero length.
                if (size <= 0) return;

                Time start = this.Minimum;
                Time end = this.Maximum;

                // Calculation of the increments
                long increment = Math.Max(1, (long)Math.Round(this.GetIncrement((end - start), size)));

                // Calculation of the first and last tick position.
                Time first = (this.Minimum.Value % increment == 0) ? this.Minimum : new Time(((this.Minimum.Value / increment) + 1) * increment);

                // Create label converter for each axis tick.
                TimeToCommonUnitConverter converter = new TimeToCommonUnitConverter();

                // Major Ticks:
                for (Time currentTime = first; currentTime <= end; currentTime += (new Time(increment)))
                {
                    // Create the axis tick label with a certain precision.
                    string label = "";
                    // A tick at zero or below gets an empty label.
                    if (currentTime > Time.Zero)
                    {
                        label = (string)converter.Convert(new object[] { currentTime, end }, typeof(string), null, CultureInfo.InvariantCulture);
                    }

                    // Create major tick
                    AxisTick tick = new AxisTick(label, ((double)(currentTime - this.Minimum).Value / (double)(this.Maximum - this.Minimum).Value));
                    this.Ticks.Add(tick);
                }
            }

            // Positioning runs in both modes, so manually set ticks also follow a change in size
            // or padding.
            this.PositionTicks();
        }

        /// <summary>
        /// Calculates and sets the internal tick position.
        /// </summary>
        private void PositionTicks()
        {
            double size = this.IsVertical ? (this.ActualHeight - (this.Padding.Top + this.Padding.Bottom)) : (this.ActualWidth - (this.Padding.Left + this.Padding.Right));
            double offset = this.IsVertical ? this.Padding.Top : this.Padding.Left;

            // Major ticks:
            foreach (AxisTick tick in this.Ticks)
            {
                // Pixel position is the padding offset plus the relative position times the usable
                // length; with Padding.Top 10, length 200 and relative position 0.25 it is 60.
                tick.InternalPosition = offset + size * tick.RelativePosition;
            }
        }

        private double GetIncrement(Time duration, double size)
        {
            double timeFactor;
            // The time factor is the unit in which the nice step is chosen, based on which
            // threshold the duration falls below.
            if (duration < new Time("1 ms")) timeFactor = 1; 
            else if (duration < new Time("1 s")) timeFactor = 1000.0; 
            else if (duration < new Time("1 min")) timeFactor = 1000000.0; 
            else if (duration < new Time("1 h")) timeFactor = 60000000.0; 
            else timeFactor = 3600000000.0;

            // Calculation of the number of axis segments.
            double precisionScale = duration.Value / timeFactor / (size / this.TickMinDistance);
            double exponentFactor = Math.Pow(10, -Math.Floor(Math.Log10(precisionScale)));
            double magnitudeFactor = 1;
            // The step is rounded up to 1, 2, 5 or 10 times a power of ten. For a duration of 10 s
            // with 1000000 as time factor, a length of 500 and a minimum distance of 50,
            // precisionScale is 1, exponentFactor is 1, magnitudeFactor stays 1 and the increment
            // is 1000000.
            if (precisionScale * exponentFactor > 5) magnitudeFactor = 10;
            else if (precisionScale * exponentFactor > 2) magnitudeFactor = 5;
            else if (precisionScale * exponentFactor > 1) magnitudeFactor = 2;

            return ((exponentFactor > 0 ? (magnitudeFactor / exponentFactor) : 1) * timeFactor);
        }

        /// <summary>
        /// Called when a property of the axis has been changed.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnAxisPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeAxisControl axis = d as TimeAxisControl;
            if (axis != null)
            {
                // Any change to range, orientation, minimum distance or mode rebuilds the ticks.
                axis.CreateTicks();
            }
        }
    }


    /// <summary>
    /// Represents a tick on an axis.
    /// </summary>
    public class AxisTick : WpfTools.MVVM.ViewModelBase
    {
        /// <summary>
        /// Relative position runs from 0 at Minimum to 1 at Maximum.
        /// </summary>
        private double relativePosition;
        private string label;
        private double internalPosition;

        /// <summary>
        /// Value of the tick from 0 (left/bottom)..1 (right/top).
        /// </summary>
        public double RelativePosition
        {
            get
            {
                return this.relativePosition;
            }
            set
            {
                this.relativePosition = value;
                this.OnChanged("RelativePosition");
            }
        }

        /// <summary>
        /// Label of the tick.
        /// </summary>
        public string Label
        {
            get
            {
                return this.label;
            }
            set
            {
                this.label = value;
                this.OnChanged("Label");
            }
        }

        /// <summary>
        /// Exact pixel position of the tick.
        /// </summary>
        public double InternalPosition
        {
            get
            {
                return this.internalPosition;
            }
            // Only the axis control sets the pixel position, after it has laid out the ticks.
            internal set
            {
                this.internalPosition = value;
                this.OnChanged("InternalPosition");
            }
        }

        /// <summary>
        /// Creates a new instance of <see cref="Branelor.ValveControl.Views.AxisTick"/> class.
        /// </summary>
        /// <param name="label">Label of the tick (will be displayed at the axis).</param>
        /// <param name="relativePosition">Value of the tick from 0 (left/bottom)..1 (right/top).</param>
        public AxisTick(string label, double relativePosition)
        {
            // The fields are assigned directly, so construction raises no change notifications.
            this.label = label;
            this.relativePosition = relativePosition;
        }
    }
}
