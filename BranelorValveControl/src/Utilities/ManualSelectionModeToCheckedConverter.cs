/*
 * Maps the manual selection mode to a check box state and back. Single is checked, and every other
 * mode or unexpected input is unchecked. Unchecking, or any value that is not a bool, yields
 * Multi.
 */
using System;
using System.Windows.Data;
using Branelor.ValveControl.Device;

namespace Branelor.ValveControl.Utilities
{
    class ManualSelectionModeToCheckedConverter : IValueConverter
    {
        #region public methods

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is enManualSelectionMode)
                return (enManualSelectionMode)value == enManualSelectionMode.Single;

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
                return (bool)value ? enManualSelectionMode.Single : enManualSelectionMode.Multi;

            return enManualSelectionMode.Multi;
        }

        #endregion
    }
}
