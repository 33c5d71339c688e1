// Stand-in for System.Management (WMI). Mono ships an assembly of this name whose every query
// throws NotImplementedException, so Licensing could not read the system disk's serial number.
// This one holds only the members Licensing calls and answers its one query from Linux itself:
// the partition is the block device mounted at the given DeviceID (/proc/mounts), its disk and
// serial come from /sys/block, and /etc/machine-id stands in where the disk reports no serial.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }

        /// <summary>
        /// Answers "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='...'} WHERE
        /// AssocClass=Win32_LogicalDiskToPartition" with the device mounted last at that path.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"^ASSOCIATORS OF \{Win32_LogicalDisk\.DeviceID='([^']*)'\} WHERE AssocClass=Win32_LogicalDiskToPartition$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new NotSupportedException("Unsupported query: " + query);
            string device = File.ReadAllLines("/proc/mounts").Select(line => line.Split(' '))
                .Where(field => field.Length > 1 && field[1] == match.Groups[1].Value).Select(field => field[0]).LastOrDefault();
            return new ManagementObjectCollection(device == null ? new ManagementObject[0] : new[] { new ManagementObject(device, null) });
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly IEnumerable<ManagementObject> items;
        internal ManagementObjectCollection(IEnumerable<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        readonly string device, serial;
        internal ManagementObject(string device, string serial) { this.device = device; this.serial = serial; }

        public object this[string propertyName]
        {
            get
            {
                if (propertyName != "SerialNumber" || serial == null) throw new NotSupportedException("Unsupported property: " + propertyName);
                return serial;
            }
        }

        /// <summary>
        /// The disk of a partition is the /sys/block entry that holds it (or the device itself when
        /// it is a whole disk). A device outside /sys/block, such as an overlay, has no serial.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            if (relatedClass != "Win32_DiskDrive") throw new NotSupportedException("Unsupported class: " + relatedClass);
            string name = Path.GetFileName(device);
            string disk = Directory.Exists("/sys/block/" + name) ? name :
                Directory.GetDirectories("/sys/block").Select(Path.GetFileName).FirstOrDefault(d => Directory.Exists("/sys/block/" + d + "/" + name));
            string found = disk == null ? "" : new[] { "/sys/block/" + disk + "/serial", "/sys/block/" + disk + "/device/serial" }
                .Where(File.Exists).Select(path => File.ReadAllText(path).Trim()).FirstOrDefault(text => text.Length > 0) ?? "";
            if (found.Length == 0 && File.Exists("/etc/machine-id")) found = File.ReadAllText("/etc/machine-id").Trim();
            return new ManagementObjectCollection(new[] { new ManagementObject(device, found) });
        }

        public void Dispose() { }
    }
}
