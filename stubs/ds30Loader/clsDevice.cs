// Stand-in for the PIC24 bootloader library (namespace ds30Loader) that the form calls:
// the device table and the settings the form hands to the parser and the writer.
using System.Collections.Generic;

namespace ds30Loader
{
    public class clsDevice
    {
        internal string name;
        // Program addresses, inclusive: each 24-bit instruction takes two addresses.
        internal int progStart, progEnd, configStart, configEnd, eeStart, eeEnd;
        internal int rowSize;   // instructions a row
    }

    public static class clsDeviceDb
    {
        static readonly Dictionary<string, clsDevice> devices = new Dictionary<string, clsDevice>
        {
            { "PIC24HJ128GP204", new clsDevice { name = "PIC24HJ128GP204", progStart = 0x000000, progEnd = 0x0157FF,
                rowSize = 64, configStart = 0xF80000, configEnd = 0xF80017, eeStart = 0, eeEnd = -1 } },
        };

        /// <summary>The device of that name, or null for a name the table does not hold.</summary>
        public static clsDevice DeviceGet(string name)
        {
            clsDevice device;
            return devices.TryGetValue(name, out device) ? device : null;
        }
    }

    public class clsParseSettings
    {
        public clsDevice device;
    }

    public class clsWriteSettings
    {
        public string portName;
        public bool writeProgram;
        public int baudRate;
        public int timeout;   // ms
    }
}
