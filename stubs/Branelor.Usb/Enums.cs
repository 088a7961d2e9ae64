// Stand-in for the enumerations of the controller's USB driver (Branelor.Usb), which no registry
// serves. WvcValveModeEnumNet has five modes; the other names are the aliases its callers use.
namespace Branelor.Usb
{
    public enum WvcValveModeEnumNet
    {
        WvcValveMode_Off = 0,
        VALVE_OFF = WvcValveMode_Off,
        WVC_VALVE_MODE_IDLE = WvcValveMode_Off,

        WvcValveMode_Manual = 1,
        Manual = WvcValveMode_Manual,
        OPEN_MODE = WvcValveMode_Manual,
        Internal = WvcValveMode_Manual,

        WvcValveMode_Digital = 2,
        Digital = WvcValveMode_Digital,

        WvcValveMode_Analog = 3,
        Analog = WvcValveMode_Analog,

        WvcValveMode_Table = 4,
        Protocol = WvcValveMode_Table,
        Logic = WvcValveMode_Table,
        Automatic = WvcValveMode_Table
    }

    public enum WvcDisplayModeEnumNet
    {
        WvcDisplayMode_Standard,
        WvcDisplayMode_PC
    }

    public enum PortDirectionEnumNet
    {
        Port_In,
        Port_Out
    }

    public enum DeviceEnumNet
    {
        WvcValveController
    }

    public enum CFirmwareDestinationNet
    {
        Wvc,
        ControlFirmware,
        DisplayFirmware,
        ValveBoardFirmware
    }
}
