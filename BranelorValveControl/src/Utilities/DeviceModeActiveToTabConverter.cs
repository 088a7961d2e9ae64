/*
 * Decides whether a mode tab is enabled. It takes a multi-binding of the current valve mode, a
 * dialog-active flag and a read-only flag, plus a converter parameter that names the tab's mode.
 * Any input that is missing or of the wrong type leaves the tab enabled.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Branelor.Usb;

namespace Branelor.ValveControl.Utilities
{
    class DeviceModeActiveToTabConverter : IMultiValueConverter
    {
        #region public methods

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            WvcValveModeEnumNet currentValveMode;

            // Each bound value is checked by type, so a value that is still unset or of another
            // type yields true rather than an exception.
            if (values[0] is WvcValveModeEnumNet)
            {
                currentValveMode = (WvcValveModeEnumNet) values[0];
            }
            else
            {
                return true;
            }

            bool isDialogActive;

            if (values[1] is bool)
            {
                isDialogActive = (bool) values[1]; 
            }
            else
            {
                return true;
            }

            bool isReadOnly;

            if (values[2] is bool)
            {
                isReadOnly = (bool)values[2];
            }
            else
            {
                return true;
            }

            var converterParameter = parameter as string;

            if (converterParameter == null)
            {
                return true;
            }

            WvcValveModeEnumNet tabValveMode;
            // The "None" parameter does not parse as a mode; that tab is enabled only while no
            // dialog is active.
            if (!Enum.TryParse(converterParameter, out tabValveMode) && converterParameter == "None")
            {
                return !isDialogActive;
            }

            // Disable this tab if one of the following conditions is true
            // 1. The tab refers to steady state/protocol and the valves are not read-only
            if (tabValveMode != WvcValveModeEnumNet.WVC_VALVE_MODE_IDLE && isReadOnly == false)
            {
                return false;
            }

            // 2. The current mode is steady state/protocol and this tab refers to another mode
            if (currentValveMode != tabValveMode && isDialogActive)
            {
                return false;
            }

            // Reached when the tab is the idle mode or the valves are read-only, and either no
            // dialog is active or the tab matches the current mode. For example, an idle tab with
            // an idle current mode and an active dialog gives true.
            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only, so binding back throws.
            throw new NotSupportedException();
        }

        #endregion
    }
}
