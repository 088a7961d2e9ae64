// Stand-in for the valve controller device class of the USB driver (Branelor.Usb), which no
// registry serves. It reads and writes the registers of the virtual controller it is connected to
// and raises the matching event after each Set call, as the driver reports a changed register.
using System;
using System.Linq;

namespace Branelor.Usb
{
    public class CFirmwareVersionNet
    {
        private readonly (CFirmwareDestinationNet Destination, string Version)[] entries;

        internal CFirmwareVersionNet(VirtualController controller)
        {
            entries = controller.FirmwareVersions.Select(x => (x.Key, x.Value)).ToArray();
        }

        public uint GetNumEntries() => (uint)entries.Length;
        public CFirmwareDestinationNet GetDestinationCode(uint index) => entries[index].Destination;
        public string GetVersionString(uint index) => entries[index].Version;
    }

    public class CWarnerValveControllerDeviceNet : IDisposable
    {
        private VirtualController controller;

        #region events
        public event Action<ushort, bool> IsValveOpenEvent;
        public event Action<ushort, int> GetAnalogThresholdHighEvent;
        public event Action<ushort, int> GetAnalogThresholdLowEvent;
        public event Action<int> GetAnalogVoltageEvent;
        public event Action<ushort, WvcValveModeEnumNet> GetValveModeEvent;
        public event Action<ushort, int> GetValveActiveEvent;
        public event Action<ushort, bool> IsValveOpenInAnalogModeEvent;
        public event Action<ushort, bool> IsValveOpenInDigitalModeEvent;
        public event Action<ushort, uint> GetDigitalOutPortValveEvent;
        public event Action<ushort, PortDirectionEnumNet> GetDigitalPortDirectionEvent;
        public event Action<ushort, uint> GetValveDigitalInPortEvent;
        public event Action<ushort, bool> IsDigitalOutPortInvertedEvent;
        public event Action<ushort, bool> IsValveDigitalInInvertedEvent;
        public event Action<ushort, int> GetValveManualStateEvent;
        public event Action<uint> GetValveBoardRevisionEvent;
        public event Action<ushort, int> GetValveManualGroupEvent;
        #endregion

        public string SerialNumber => controller?.SerialNumber ?? string.Empty;

        private VirtualController C => controller ?? throw new InvalidOperationException("Device not connected");

        /// <summary>
        /// Returns 0 on success.
        /// </summary>
        public uint Connect(CBranelorUsbListEntryNet entry, int timeout)
        {
            controller = entry.Controller;
            return 0;
        }

        public bool IsConnected() => controller != null;

        public void Disconnect()
        {
            controller = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        #region device information
        public int GetTotalNumberOfValves() => VirtualController.ValveCount;
        public int GetCurrentNumberOfValves() => C.Mode.Length;
        public int GetTotalNumberOfDigitalPorts() => VirtualController.DigitalPortCount;
        public int GetTotalNumberOfTables() => VirtualController.TableCount;
        public int GetTotalTableSize() => VirtualController.TableSize;
        public string GetValveBoardRevisionString() => C.ValveBoardRevision;
        public CFirmwareVersionNet GetVersion() => new CFirmwareVersionNet(C);
        #endregion

        #region valves
        public WvcValveModeEnumNet GetValveMode(ushort valve) => C.Mode[valve];

        public void SetValveMode(ushort valve, WvcValveModeEnumNet mode)
        {
            C.Mode[valve] = mode;
            GetValveModeEvent?.Invoke(valve, mode);
        }

        public int GetValveActive(ushort valve) => C.Active[valve];

        public void SetValveActive(ushort valve, int active)
        {
            C.Active[valve] = active;
            GetValveActiveEvent?.Invoke(valve, active);
        }

        public int GetValveManualState(ushort valve) => C.ManualState[valve];

        /// <summary>
        /// Opening a valve first closes the other open valves of its manual group.
        /// </summary>
        public void SetValveManualState(ushort valve, int state)
        {
            for (ushort other = 0; state == 1 && other < C.ManualState.Length; other++)
            {
                if (other != valve && C.ManualState[other] == 1 && C.ManualGroup[other] == C.ManualGroup[valve])
                {
                    SetValveManualState(other, 0);
                }
            }

            C.ManualState[valve] = state;
            GetValveManualStateEvent?.Invoke(valve, state);
            IsValveOpenEvent?.Invoke(valve, IsValveOpen(valve));
        }

        public bool IsValveOpen(ushort valve) => C.ManualState[valve] == 1;

        public int GetValveManualGroup(ushort valve) => C.ManualGroup[valve];

        public void SetValveManualGroup(ushort valve, int group)
        {
            C.ManualGroup[valve] = group;
            GetValveManualGroupEvent?.Invoke(valve, group);
        }

        public int GetAnalogVoltage() => C.AnalogVoltage;

        public int GetAnalogThresholdLow(ushort valve) => C.ThresholdLow[valve];

        public void SetAnalogThresholdLow(ushort valve, int threshold)
        {
            C.ThresholdLow[valve] = threshold;
            GetAnalogThresholdLowEvent?.Invoke(valve, threshold);
            IsValveOpenInAnalogModeEvent?.Invoke(valve, IsValveOpenInAnalogMode(valve));
        }

        public int GetAnalogThresholdHigh(ushort valve) => C.ThresholdHigh[valve];

        public void SetAnalogThresholdHigh(ushort valve, int threshold)
        {
            C.ThresholdHigh[valve] = threshold;
            GetAnalogThresholdHighEvent?.Invoke(valve, threshold);
            IsValveOpenInAnalogModeEvent?.Invoke(valve, IsValveOpenInAnalogMode(valve));
        }

        /// <summary>
        /// The analog input opens a valve while its voltage lies above the upper threshold.
        /// </summary>
        public bool IsValveOpenInAnalogMode(ushort valve) => C.AnalogVoltage > C.ThresholdHigh[valve];

        public uint GetValveDigitalInPort(ushort valve) => C.DigitalInPort[valve];

        public void SetValveDigitalInPort(ushort valve, uint port)
        {
            C.DigitalInPort[valve] = port;
            GetValveDigitalInPortEvent?.Invoke(valve, port);
            IsValveOpenInDigitalModeEvent?.Invoke(valve, IsValveOpenInDigitalMode(valve));
        }

        public bool IsValveDigitalInInverted(ushort valve) => C.DigitalInInverted[valve];

        public void SetValveDigitalInInvert(ushort valve, bool inverted)
        {
            C.DigitalInInverted[valve] = inverted;
            IsValveDigitalInInvertedEvent?.Invoke(valve, inverted);
            IsValveOpenInDigitalModeEvent?.Invoke(valve, IsValveOpenInDigitalMode(valve));
        }

        /// <summary>
        /// Nothing drives the virtual inputs, so they stay low: a valve opens only on an assigned,
        /// inverted input.
        /// </summary>
        public bool IsValveOpenInDigitalMode(ushort valve) => C.DigitalInPort[valve] < VirtualController.DigitalPortCount && C.DigitalInInverted[valve];
        #endregion

        #region digital ports
        public PortDirectionEnumNet GetDigitalPortDirection(ushort port) => C.PortDirection[port];

        public void SetDigitalPortDirection(ushort port, PortDirectionEnumNet direction)
        {
            C.PortDirection[port] = direction;
            GetDigitalPortDirectionEvent?.Invoke(port, direction);
        }

        public uint GetDigitalOutPortValve(ushort port) => C.PortValve[port];

        public void SetDigitalOutPortValve(ushort port, uint valve)
        {
            C.PortValve[port] = valve;
            GetDigitalOutPortValveEvent?.Invoke(port, valve);
        }

        public bool IsDigitalOutPortInverted(ushort port) => C.PortInverted[port];

        public void SetDigitalOutPortInvert(ushort port, bool inverted)
        {
            C.PortInverted[port] = inverted;
            IsDigitalOutPortInvertedEvent?.Invoke(port, inverted);
        }
        #endregion

        #region display
        public WvcDisplayModeEnumNet GetDisplayMode() => C.DisplayMode;

        public void SetDisplayMode(WvcDisplayModeEnumNet mode, int timeout)
        {
            C.DisplayMode = mode;
        }
        #endregion

        #region tables
        public void SetCurrentEditTableNumber(ushort table)
        {
            if (table >= VirtualController.TableCount)
            {
                throw new ArgumentOutOfRangeException(nameof(table));
            }

            C.EditTable = table;
        }

        public void SetActiveRunningTableNumber(ushort table)
        {
            if (table >= VirtualController.TableCount)
            {
                throw new ArgumentOutOfRangeException(nameof(table));
            }

            C.RunningTable = table;
        }

        public string GetTableName() => C.TableNames[C.EditTable];

        public void SetTableName(string name)
        {
            C.TableNames[C.EditTable] = name;
        }

        public void ClearTableName()
        {
            C.TableNames[C.EditTable] = string.Empty;
        }

        public void ClearValveTable(ushort valve)
        {
            C.Tables[C.EditTable, valve].Clear();
        }

        public void SetValveTableEntry(ushort valve, ushort entry, uint duration, bool open)
        {
            var table = C.Tables[C.EditTable, valve];
            while (table.Count <= entry)
            {
                table.Add((0, false));
            }

            table[entry] = (duration, open);
        }

        /// <summary>
        /// An entry past the end of the table reads as duration 0, closed.
        /// </summary>
        public void GetValveTableEntry(ushort valve, ushort entry, ref uint duration, ref bool open)
        {
            var table = C.Tables[C.EditTable, valve];
            (duration, open) = entry < table.Count ? table[entry] : (0u, false);
        }

        /// <summary>
        /// The virtual controller keeps every write at once, so storing only needs a connection.
        /// </summary>
        public void StoreValveTable()
        {
            if (!IsConnected())
            {
                throw new InvalidOperationException("Device not connected");
            }
        }
        #endregion

        internal VirtualController Controller => C;
    }
}
