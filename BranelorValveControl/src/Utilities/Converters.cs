/*
 * Value converters for WPF bindings that turn valve states, numbers, voltages and times into
 * display values and back. Single-value converters map one source value, and the multi-value ones
 * read the first two entries of the values array in a fixed order. Where ConvertBack throws
 * NotSupportedException the binding works one way only. When a Convert method gets an input of an
 * unexpected type, it returns a neutral result such as false, zero, an empty string, Visible or a
 * gray brush instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Branelor.ValveControl.Models;
using Branelor.Usb;

namespace Branelor.ValveControl.Utilities
{
    /// <summary>
    /// Maps Open to true and Closed to false. A value that is not an enValveState gives false,
    /// while any other enValveState member throws ArgumentOutOfRangeException.
    /// </summary>
    public class ValveStateToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is enValveState valveState))
            {
                return false;
            }

            switch (valveState)
            {
                case enValveState.Open:
                    return true;
                case enValveState.Closed:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Anything that is not a bool, including null, converts back to Closed.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool boolValue))
            {
                return enValveState.Closed;
            }

            return boolValue ? enValveState.Open : enValveState.Closed;
        }
    }
    
    /// <summary>
    /// Computes A·x + B, where the converter parameter replaces A as the factor when it converts to
    /// double. Example: with A = 2, B = 1 and no parameter, value 3 gives 7, and ConvertBack of 7
    /// gives (7 − 1) / 2 = 3.
    /// </summary>
    public class LinearFunctionConverter : IValueConverter
    {
        public double A { get; set; }
        public double B { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var parameterValue = GetDoubleValue(parameter, A);
            var generalValue = GetDoubleValue(value, 0);
            return parameterValue * generalValue + B;
        }

        /// <summary>
        /// Inverts Convert by subtracting B and dividing by the factor. With a factor of zero the
        /// double division yields infinity or NaN rather than throwing.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var parameterValue = GetDoubleValue(parameter, A);
            return (GetDoubleValue(value, 0) - B) / parameterValue;
        }

        private double GetDoubleValue(object parameter, double defaultValue)
        {
            double valueToReturn;
            if (parameter != null)
            {
                try
                {
                    valueToReturn = System.Convert.ToDouble(parameter);
                }
                catch
                {
                    valueToReturn = defaultValue;
                } 
            }
            else
            {
                valueToReturn = defaultValue;
            }

            return valueToReturn;
        }
    }
    
    /// <summary>
    /// Shows a Voltage as a decimal scaled by 10^-9 and turns a number back into a Voltage scaled
    /// by 10^9, built with -9 as its second constructor argument.
    /// </summary>
    class VoltageToVoltageValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) 
        {
            if (!(value is Voltage voltage))
            {
                return 0.0m;
            }
        
            
            // The product is computed in double before the decimal cast. Example: Value 1500000000
            // gives 1.5.
            return (decimal)(voltage.Value * Math.Pow(10, -9));
        }
 
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Dividing by 10^-9 scales up by 10^9, and the long cast truncates toward zero, so
                // "1.5" gives new Voltage(1500000000, -9).
                return new Voltage((long) (System.Convert.ToDecimal(value, culture) / (decimal) Math.Pow(10, -9)), -9);
            }
            catch (FormatException)
            {
                return Voltage.Zero;
            }
        }
    }
    
    /// <summary>
    /// Formats values[0] as a Time expressed in the unit of values[1]. The unit is the second
    /// whitespace-separated word of that Time's text, so a tick reading "1 min" gives "min".
    /// </summary>
    internal class TimeToCommonUnitConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(values[0] is Time time) || !(values[1] is Time tick))
            {
                return "";
            }

            var unit = tick.ToString().Split()[1];
            switch (unit)
            {
                case "ms":
                    return time.AsMilliseconds() + " " + unit;

                case "s":
                    // Units other than ms are rounded to one decimal, midpoints away from zero,
                    // and formatted with the invariant culture. Examples: 5250 ms in "s" gives
                    // "5.3 s", and 90000 ms in "min" gives "1.5 min".
                    return (DoubleToString(time.AsMilliseconds() / 1000.0, 1)) + " " + unit;
                case "min":
                    return (DoubleToString(time.AsMilliseconds() / 60000.0, 1)) + " " + unit;
                case "h":
                    return (DoubleToString(time.AsMilliseconds() / 3600000.0, 1)) + " " + unit;
                // Units other than ms, s, min and h give an empty string.
                default:
                    return "";
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private string DoubleToString(double originalDouble, int decimalPlaces)
        {
            return Math.Round(originalDouble, decimalPlaces, MidpointRounding.AwayFromZero)
                .ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Picks a brush resource from the valve state in values[0] and the connection flag in
    /// values[1].
    /// </summary>
    class ValveToDigitalBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if(!(values[0] is enValveState valveState))
            {
                return Application.Current.FindResource("GrayToGrayBrush");
            }

            if (!(values[1] is bool isConnected))
            {
                return Application.Current.FindResource("GrayToGrayBrush");
            }

            // A Closed valve while disconnected gives MidToMidBrush. While connected, Open gives
            // GrayToMidBrush and Closed gives MidToGrayBrush.
            if (valveState == enValveState.Closed && !isConnected)
            {
                return Application.Current.FindResource("MidToMidBrush");
            }

            if (valveState == enValveState.Open && isConnected)
            {
                return Application.Current.FindResource("GrayToMidBrush");
            }

            if (valveState == enValveState.Closed && isConnected)
            {
                return Application.Current.FindResource("MidToGrayBrush");
            }
            
            // Open while disconnected, and any other enValveState member, end here with the same
            // GrayToGrayBrush as mistyped inputs.
            return Application.Current.FindResource("GrayToGrayBrush");
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Decides whether the control for the mode named by the converter parameter is shown. It reads
    /// the current mode from values[0] and the connection flag from values[1], and missing or
    /// mistyped inputs keep the control Visible.
    /// </summary>
    class DeviceModeToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(values[0] is WvcValveModeEnumNet mode))
            {
                return Visibility.Visible;
            }
            if (!(values[1] is bool isConnected))
            {
                return Visibility.Visible;
            }

            if (!(parameter is string controlName))
            {
                return Visibility.Visible;
            }
            // Enum.Parse is case-sensitive here and throws for a name that is not a
            // WvcValveModeEnumNet member. A control whose mode differs from the current mode is
            // collapsed whatever the connection state.
            var controlMode = (WvcValveModeEnumNet) Enum.Parse(typeof(WvcValveModeEnumNet), controlName);

            // while disconnected, only the automatic mode's control stays visible
            if (mode != controlMode || (!isConnected && mode != WvcValveModeEnumNet.Automatic))
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ValveListIndexToLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value is the Valves collection and the parameter a valve index; an index with no
            // valve gives an empty label.
            if (value is IList<Valve> valves && parameter is int index && index >= 0 && index < valves.Count)
            {
                return valves[index].Label;
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
