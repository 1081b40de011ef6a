// Stand-in for the PIC24 bootloader library (namespace ds30Loader) that the form calls:
// writes the parsed program rows into the device through its bootloader, over a serial port.
//
// The protocol (its own; stubs/device/device.py answers it). Every answer is one byte, awaited
// for settings.timeout ms: 'K' accepted, 'N' refused.
//   0xC1                 hello; the bootloader answers it once it runs.
//   0x02 A A A D*192 C   write one row: its program address (3 bytes, high byte first), its
//                        64 instructions of 3 bytes (low byte first; 0xFFFFFF where the hex file
//                        has none) and a checksum C that brings the sum of A, D and C to 0 mod 256.
//   0x03                 end: the bootloader starts the firmware.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace ds30Loader
{
    public class clsWriteingEventArgs : EventArgs
    {
        public enum EventType { Aborted, Started, Stopped, Information, Warning, StepStarted, StepProgress, StepDone, Error }
        public EventType eventType;
        public string message;
        public int tabLevel;   // on StepStarted and StepProgress, the percent done
        public clsWriteingEventArgs(EventType eventType, string message, int tabLevel) { this.eventType = eventType; this.message = message; this.tabLevel = tabLevel; }
    }

    public static class clsds30Loader
    {
        const byte Hello = 0xC1, WriteRow = 0x02, End = 0x03, Accepted = (byte)'K';

        public delegate void WriteingDelegate(object sender, clsWriteingEventArgs e);
        public static event WriteingDelegate Writeing;

        /// <summary>The device table is built in; success tells whether the given folder exists.</summary>
        public static void Initialize(string folder, ref bool success)
        {
            success = Directory.Exists(folder);
        }

        public static void Write(clsDevice device, clsHex hex, clsWriteSettings settings, int tabLevel, ref bool success)
        {
            success = false;
            Raise(clsWriteingEventArgs.EventType.Started, "Writing to " + device.name + " on " + settings.portName, tabLevel);
            try
            {
                using (SerialPort port = new SerialPort(settings.portName, settings.baudRate))
                {
                    port.ReadTimeout = settings.timeout;
                    port.Open();
                    Send(port, new[] { Hello }, "hello");
                    if (settings.writeProgram)
                    {
                        Raise(clsWriteingEventArgs.EventType.StepStarted, "Writing program", 0);
                        for (int i = 0; i < hex.progRows.Count; i++)
                        {
                            Send(port, RowPacket(device, hex, hex.progRows[i]), string.Format("row at 0x{0:X6}", hex.progRows[i]));
                            Raise(clsWriteingEventArgs.EventType.StepProgress, "Writing program", (i + 1) * 100 / hex.progRows.Count);
                        }
                        Raise(clsWriteingEventArgs.EventType.StepDone, "Writing program", 0);
                        Raise(clsWriteingEventArgs.EventType.Information, hex.progRows.Count + " program rows written", tabLevel);
                    }
                    Send(port, new[] { End }, "end command");
                }
                Raise(clsWriteingEventArgs.EventType.Stopped, "Write finished", tabLevel);
                success = true;
            }
            catch (Exception ex)
            {
                Raise(clsWriteingEventArgs.EventType.Error, ex.Message, tabLevel);
                Raise(clsWriteingEventArgs.EventType.Aborted, "Write aborted", tabLevel);
            }
        }

        static byte[] RowPacket(clsDevice device, clsHex hex, int address)
        {
            var body = new[] { (byte)(address >> 16), (byte)(address >> 8), (byte)address }.Concat(
                Enumerable.Range(0, device.rowSize).SelectMany(i =>
                {
                    int word;
                    if (!hex.progWords.TryGetValue(address + 2 * i, out word)) word = 0xFFFFFF;
                    return new[] { (byte)word, (byte)(word >> 8), (byte)(word >> 16) };
                })).ToList();
            body.Insert(0, WriteRow);
            body.Add((byte)-body.Skip(1).Sum(b => b));
            return body.ToArray();
        }

        static void Send(SerialPort port, byte[] packet, string what)
        {
            port.Write(packet, 0, packet.Length);
            int answer;
            try
            {
                answer = port.ReadByte();
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("The bootloader did not answer the " + what + " in time");
            }
            if (answer != Accepted) throw new IOException("The bootloader refused the " + what);
        }

        static void Raise(clsWriteingEventArgs.EventType type, string message, int tabLevel)
        {
            Writeing?.Invoke(null, new clsWriteingEventArgs(type, message, tabLevel));
        }
    }
}
