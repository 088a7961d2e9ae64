// Stand-in for the USB device list and factory of the controller's USB driver (Branelor.Usb),
// which no registry serves. The list holds the one virtual controller; nothing is ever plugged in
// or out, so DeviceArrival and DeviceRemoval are never raised.
using System;
using System.Collections.Generic;

namespace Branelor.Usb
{
    public class CBranelorUsbListEntryNet
    {
        internal VirtualController Controller { get; }

        public string DeviceName => Controller.DeviceName;
        public string SerialNumber => Controller.SerialNumber;

        internal CBranelorUsbListEntryNet(VirtualController controller)
        {
            Controller = controller;
        }
    }

    public class CBranelorUsbListNet : IDisposable
    {
        private readonly List<CBranelorUsbListEntryNet> entries = new List<CBranelorUsbListEntryNet>();

        public event Action<CBranelorUsbListEntryNet> DeviceArrival;
        public event Action<CBranelorUsbListEntryNet> DeviceRemoval;

        public CBranelorUsbListNet(DeviceEnumNet deviceType)
        {
            entries.Add(new CBranelorUsbListEntryNet(VirtualController.Instance));
        }

        public uint Count => (uint)entries.Count;

        public CBranelorUsbListEntryNet GetUsbListEntry(uint index)
        {
            return entries[(int)index];
        }

        public IEnumerable<CBranelorUsbListEntryNet> GetUsbListEntries()
        {
            return entries;
        }

        public void Dispose()
        {
            DeviceArrival = null;
            DeviceRemoval = null;
            entries.Clear();
        }
    }

    public class CBranelorUsbFactoryNet
    {
        private VirtualController controller;

        public uint Connect(CBranelorUsbListEntryNet entry, int timeout)
        {
            controller = entry.Controller;
            return 0;
        }

        public string GetDestinationSerialNumber(CFirmwareDestinationNet destination)
        {
            if (controller == null)
            {
                throw new InvalidOperationException("Not connected");
            }

            return destination == CFirmwareDestinationNet.Wvc ? controller.ValveSerialNumber : controller.SerialNumber;
        }

        public void Disconnect()
        {
            controller = null;
        }
    }
}
