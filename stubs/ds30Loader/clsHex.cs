// Stand-in for the PIC24 bootloader library (namespace ds30Loader) that the form calls:
// reads an Intel HEX file (records 00, 01, 02 and 04) into the words of a PIC24 device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ds30Loader
{
    public class clsHexFileValidateEventArgs : EventArgs
    {
        public enum EventType { Started, ProcessEnded, Successful }
        public EventType eventType;
        public string message;
        public clsHexFileValidateEventArgs(EventType eventType, string message) { this.eventType = eventType; this.message = message; }
    }

    public class clsHexFileParseEventArgs : EventArgs
    {
        public enum EventType { Started, ErrorFound, WarningFound, Aborted, Successful }
        public EventType eventType;
        public string message;
        public clsHexFileParseEventArgs(EventType eventType, string message) { this.eventType = eventType; this.message = message; }
    }

    public class clsHex
    {
        public delegate void HexFileValidateDelegate(object sender, clsHexFileValidateEventArgs e);
        public delegate void HexFileParseDelegate(object sender, clsHexFileParseEventArgs e);
        public event HexFileValidateDelegate HexFileValidate;
        public event HexFileParseDelegate HexFileParse;

        public int progWordsUsed, progRowsUsed, eeWordsUsed, configWordsUsed;
        internal SortedDictionary<int, int> progWords = new SortedDictionary<int, int>();   // program address -> instruction
        internal List<int> progRows = new List<int>();                                         // program address of each used row
        readonly string fileName;

        public clsHex(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>The form passes false and 0 for reserved and tabLevel; they have no other use here.</summary>
        public void ParseHexFile(clsParseSettings settings, bool reserved, int tabLevel, ref bool success)
        {
            clsDevice device = settings.device;
            HexFileParse?.Invoke(this, new clsHexFileParseEventArgs(clsHexFileParseEventArgs.EventType.Started, fileName));
            progWords.Clear();
            progRows.Clear();
            eeWordsUsed = configWordsUsed = 0;

            var data = new SortedDictionary<int, byte>();   // byte address in the file -> byte
            string error = File.Exists(fileName) ? Validate(data) : "Hex file not found: " + fileName;
            success = error == null;
            if (!success)
            {
                HexFileParse?.Invoke(this, new clsHexFileParseEventArgs(clsHexFileParseEventArgs.EventType.ErrorFound, error));
                HexFileParse?.Invoke(this, new clsHexFileParseEventArgs(clsHexFileParseEventArgs.EventType.Aborted, error));
                return;
            }

            // The byte address is twice the program address; each instruction takes 4 bytes, the 4th (phantom) one unused.
            foreach (var word in data.GroupBy(b => b.Key / 4))
            {
                int address = word.Key * 2, value = 0xFFFFFF;
                foreach (var b in word.Where(b => b.Key % 4 < 3))
                    value = value & ~(0xFF << 8 * (b.Key % 4)) | b.Value << 8 * (b.Key % 4);

                if (address >= device.progStart && address <= device.progEnd) progWords[address] = value;
                else if (address >= device.configStart && address <= device.configEnd) configWordsUsed++;
                else if (address >= device.eeStart && address <= device.eeEnd) eeWordsUsed++;
                else HexFileParse?.Invoke(this, new clsHexFileParseEventArgs(clsHexFileParseEventArgs.EventType.WarningFound,
                    string.Format("Data at address 0x{0:X6} is outside the device's memory and was left out", address)));
            }
            progRows.AddRange(progWords.Keys.Select(a => a - a % (2 * device.rowSize)).Distinct());
            progWordsUsed = progWords.Count;
            progRowsUsed = progRows.Count;
            HexFileParse?.Invoke(this, new clsHexFileParseEventArgs(clsHexFileParseEventArgs.EventType.Successful, fileName));
        }

        // Reads every record into data; returns null, or the line and the reason of the first fault.
        string Validate(SortedDictionary<int, byte> data)
        {
            HexFileValidate?.Invoke(this, new clsHexFileValidateEventArgs(clsHexFileValidateEventArgs.EventType.Started, fileName));
            string[] lines = File.ReadAllLines(fileName);
            int baseAddress = 0;
            for (int n = 0; n < lines.Length; n++)
            {
                string fault = null;
                byte[] record = ToBytes(lines[n].Trim());
                if (record == null || record.Length < 5 || record.Length != record[0] + 5) fault = "not a valid hex record";
                else if (record.Sum(b => b) % 256 != 0) fault = "checksum error";
                else if ((record[3] == 2 || record[3] == 4) && record[0] != 2) fault = "bad address record";
                else switch (record[3])
                {
                    case 0:
                        int address = baseAddress + (record[1] << 8 | record[2]);
                        for (int i = 0; i < record[0]; i++) data[address + i] = record[4 + i];
                        break;
                    case 1:
                        HexFileValidate?.Invoke(this, new clsHexFileValidateEventArgs(clsHexFileValidateEventArgs.EventType.Successful, fileName));
                        return null;
                    case 2:
                        baseAddress = (record[4] << 8 | record[5]) << 4;
                        break;
                    case 4:
                        baseAddress = (record[4] << 8 | record[5]) << 16;
                        break;
                    default:
                        fault = "unknown record type " + record[3];
                        break;
                }
                if (fault != null) return Ended("Line " + (n + 1) + ": " + fault);
            }
            return Ended("Line " + lines.Length + ": no end record");
        }

        string Ended(string fault)
        {
            HexFileValidate?.Invoke(this, new clsHexFileValidateEventArgs(clsHexFileValidateEventArgs.EventType.ProcessEnded, fault));
            return fault;
        }

        static byte[] ToBytes(string line)
        {
            if (!line.StartsWith(":") || line.Length % 2 == 0) return null;
            try
            {
                return Enumerable.Range(0, line.Length / 2).Select(i => Convert.ToByte(line.Substring(1 + 2 * i, 2), 16)).ToArray();
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
