/*
 * Pairs a firmware name with its version; both are set once at construction and never change.
 */
using WpfTools.MVVM;

namespace Branelor.ValveControl.Device
{
    public class FirmwareInfo : ViewModelBase
    {
        public string Name { get; }
        public string Version { get; }

        public FirmwareInfo(string name, string version)
        {
            Name = name;
            Version = version;
        }
    }
}
