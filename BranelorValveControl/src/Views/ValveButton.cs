/*
 * A toggle button that stores a valve state, line width and stroke brush as WPF dependency
 * properties, so styles, bindings and animations can set them. The static constructor registers
 * the three properties and points the button at its own default style.
 */
using Branelor.ValveControl.Models;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Branelor.ValveControl.Views
{
    public class ValveButton : ToggleButton
    {
        public static readonly DependencyProperty ValveStateProperty;
        public static readonly DependencyProperty LineWidthProperty;
        public static readonly DependencyProperty StrokeBrushProperty;

        /// <summary>
        /// Bindings and styles write to the property store without calling these accessors, so
        /// logic added here would be skipped.
        /// </summary>
        public enValveState ValveState
        {
            get { return (enValveState)GetValue(ValveStateProperty); }
            set { SetValue(ValveStateProperty, value); }
        }

        public double LineWidth
        {
            get { return (double)GetValue(LineWidthProperty); }
            set { SetValue(LineWidthProperty, value); }
        }

        public Brush StrokeBrush
        {
            get { return (Brush)GetValue(StrokeBrushProperty); }
            set { SetValue(StrokeBrushProperty, value); }
        }

        static ValveButton()
        {
            ValveButton.ValveStateProperty = DependencyProperty.Register("ValveState", typeof(enValveState), typeof(ValveButton),
                new PropertyMetadata(enValveState.Closed));
            ValveButton.LineWidthProperty = DependencyProperty.Register("LineWidth", typeof(double), typeof(ValveButton), new PropertyMetadata(2.0));
            ValveButton.StrokeBrushProperty = DependencyProperty.Register("StrokeBrush", typeof(Brush), typeof(ValveButton),
                new PropertyMetadata(Brushes.Black));
            // With this override, WPF looks up the default style keyed by ValveButton instead of
            // ToggleButton's, so the button can have its own template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ValveButton),
                new FrameworkPropertyMetadata(typeof(ValveButton)));
        }
    }
}
