// Stand-in for the firmware updater of the USB driver (Branelor.UsbUpdateNetDll), which no registry
// serves. It reads the newest firmware versions from the update ini file, lines such as
// "ControlFirmware=1.0.0", compares them with the versions the connected controller reports, and
// "updates" by setting the newer versions on the virtual controller.
using System;
using System.Collections.Generic;
using System.IO;
using Branelor.Usb;

namespace Branelor.UsbUpdateNetDll
{
    public class CheckForFirmwareUpdate : IDisposable
    {
        private readonly CWarnerValveControllerDeviceNet device;
        private readonly Dictionary<CFirmwareDestinationNet, Version> newestVersions = new Dictionary<CFirmwareDestinationNet, Version>();
        private string firmwarePath;

        public CheckForFirmwareUpdate(CWarnerValveControllerDeviceNet device)
        {
            this.device = device;
        }

        public void SetFirmwarePath(string path)
        {
            firmwarePath = path;
        }

        public void GetNewFirmwareFromIniFile(string iniFile)
        {
            newestVersions.Clear();
            foreach (string line in File.ReadAllLines(iniFile))
            {
                string[] parts = line.Split('=');
                if (parts.Length == 2 && Enum.TryParse(parts[0].Trim(), out CFirmwareDestinationNet destination))
                {
                    newestVersions[destination] = Version.Parse(parts[1].Trim());
                }
            }
        }

        public bool CheckFirmwareUpdateNeeded()
        {
            foreach (var newest in newestVersions)
            {
                if (device.Controller.FirmwareVersions.TryGetValue(newest.Key, out string current) && Version.Parse(current) < newest.Value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets every newer version from the ini file on the controller; returns true when done.
        /// </summary>
        public bool DoFirmwareUpdate(bool restartDevice)
        {
            if (!Directory.Exists(firmwarePath))
            {
                throw new DirectoryNotFoundException(firmwarePath);
            }

            var versions = device.Controller.FirmwareVersions;
            foreach (var newest in newestVersions)
            {
                if (versions.TryGetValue(newest.Key, out string current) && Version.Parse(current) < newest.Value)
                {
                    versions[newest.Key] = newest.Value.ToString();
                }
            }

            return true;
        }

        public void Dispose()
        {
            newestVersions.Clear();
        }
    }
}
