// Stand-in for the valve controller hardware behind the USB driver (Branelor.Usb): no device is
// driven. One virtual controller keeps its registers in memory for as long as the program runs.
using System.Collections.Generic;

namespace Branelor.Usb
{
    internal sealed class VirtualController
    {
        internal const int ValveCount = 8;
        internal const int DigitalPortCount = 17;
        internal const int TableCount = 12;
        internal const int TableSize = 256;

        internal static readonly VirtualController Instance = new VirtualController();

        internal readonly string DeviceName = "Virtual Valve Controller";
        internal readonly string SerialNumber = "VIRTUAL-0001";
        internal readonly string ValveSerialNumber = "VIRTUAL-VALVES-0001";
        internal readonly string ValveBoardRevision = "Virtual Valve Board";

        // per valve
        internal readonly WvcValveModeEnumNet[] Mode = new WvcValveModeEnumNet[ValveCount];
        internal readonly int[] Active = new int[ValveCount];
        internal readonly int[] ManualState = new int[ValveCount];
        internal readonly int[] ManualGroup = new int[ValveCount];
        internal readonly int[] ThresholdLow = new int[ValveCount];
        internal readonly int[] ThresholdHigh = new int[ValveCount];
        internal readonly uint[] DigitalInPort = new uint[ValveCount];
        internal readonly bool[] DigitalInInverted = new bool[ValveCount];

        // per digital port
        internal readonly PortDirectionEnumNet[] PortDirection = new PortDirectionEnumNet[DigitalPortCount];
        internal readonly uint[] PortValve = new uint[DigitalPortCount];
        internal readonly bool[] PortInverted = new bool[DigitalPortCount];

        // tables: name and, per valve, its (duration in ms, open) entries
        internal readonly string[] TableNames = new string[TableCount];
        internal readonly List<(uint Duration, bool Open)>[,] Tables = new List<(uint, bool)>[TableCount, ValveCount];
        internal ushort EditTable;
        internal ushort RunningTable;

        internal WvcDisplayModeEnumNet DisplayMode = WvcDisplayModeEnumNet.WvcDisplayMode_Standard;
        internal int AnalogVoltage;

        internal readonly Dictionary<CFirmwareDestinationNet, string> FirmwareVersions = new Dictionary<CFirmwareDestinationNet, string>
        {
            { CFirmwareDestinationNet.ControlFirmware, "1.0.0" },
            { CFirmwareDestinationNet.DisplayFirmware, "1.0.0" },
            { CFirmwareDestinationNet.ValveBoardFirmware, "1.0.0" }
        };

        private VirtualController()
        {
            // valves start in manual mode, closed and inactive, each in its own manual group
            for (int valve = 0; valve < ValveCount; valve++)
            {
                Mode[valve] = WvcValveModeEnumNet.WvcValveMode_Manual;
                ManualGroup[valve] = valve;
                DigitalInPort[valve] = DigitalPortCount;
            }

            for (int port = 0; port < DigitalPortCount; port++)
            {
                PortValve[port] = ValveCount;
            }

            for (int table = 0; table < TableCount; table++)
            {
                TableNames[table] = string.Empty;
                for (int valve = 0; valve < ValveCount; valve++)
                {
                    Tables[table, valve] = new List<(uint, bool)>();
                }
            }
        }
    }
}
