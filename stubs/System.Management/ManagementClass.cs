// Stand-in for WMI (System.Management), which Mono lacks: its ManagementClass.GetInstances throws
// NotImplementedException. Only the members MachineInfo calls are here. The instances come from
// this Linux machine's own files, one per device; a property the machine doesn't expose reads null.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// A WMI class, whose instances are read from /proc and /sys.
    /// </summary>
    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            this.className = path;
        }

        /// <summary>
        /// Reads the instances of the class; a class this machine doesn't describe has none.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            switch (this.className)
            {
                case "Win32_Processor":
                    // /proc/cpuinfo lists every logical processor; each physical id is one device.
                    HashSet<string> packages = new HashSet<string>();
                    foreach (string block in (ReadFact("/proc/cpuinfo") ?? "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Dictionary<string, string> cpu = new Dictionary<string, string>();
                        foreach (string line in block.Split('\n'))
                        {
                            int colon = line.IndexOf(':');
                            if (colon > 0)
                            {
                                cpu[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                            }
                        }
                        string physicalId;
                        cpu.TryGetValue("physical id", out physicalId);
                        if (packages.Add(physicalId ?? ""))
                        {
                            instances.Add(new ManagementObject("Name", Value(cpu, "model name"), "Manufacturer", Value(cpu, "vendor_id")));
                        }
                    }
                    break;
                case "Win32_DiskDrive":
                    // Block devices without a device folder, such as loop devices, are no drives.
                    foreach (string disk in Entries("/sys/block", "*"))
                    {
                        if (Directory.Exists(disk + "/device"))
                        {
                            instances.Add(new ManagementObject("Model", ReadFact(disk + "/device/model"), "Manufacturer", ReadFact(disk + "/device/vendor")));
                        }
                    }
                    break;
                case "Win32_BaseBoard":
                    const string board = "/sys/class/dmi/id";
                    if (Directory.Exists(board))
                    {
                        instances.Add(new ManagementObject("Manufacturer", ReadFact(board + "/board_vendor"),
                            "Model", ReadFact(board + "/board_name"), "SerialNumber", ReadFact(board + "/board_serial")));
                    }
                    break;
                case "Win32_VideoController":
                    // The kernel names each display adapter's frame buffer.
                    foreach (string frameBuffer in Entries("/sys/class/graphics", "fb*"))
                    {
                        instances.Add(new ManagementObject("Name", ReadFact(frameBuffer + "/name")));
                    }
                    break;
            }
            return new ManagementObjectCollection(instances);
        }

        /// <summary>
        /// The folders under a folder that match a pattern; none when the folder isn't there.
        /// </summary>
        private static string[] Entries(string folder, string pattern)
        {
            return Directory.Exists(folder) ? Directory.GetDirectories(folder, pattern) : new string[0];
        }

        /// <summary>
        /// A file's trimmed text, or null when it is missing, unreadable or empty.
        /// </summary>
        private static string ReadFact(string path)
        {
            try
            {
                string text = File.ReadAllText(path).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static string Value(Dictionary<string, string> facts, string name)
        {
            string value;
            return facts.TryGetValue(name, out value) && value.Length > 0 ? value : null;
        }
    }

    /// <summary>
    /// The instances of a WMI class.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return this.instances.GetEnumerator();
        }
    }

    /// <summary>
    /// One instance of a WMI class: its properties by name.
    /// </summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Takes the properties as name, value, name, value...
        /// </summary>
        internal ManagementObject(params string[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                this.properties[namesAndValues[i]] = namesAndValues[i + 1];
            }
        }

        /// <summary>
        /// The property's value; null for one the machine doesn't expose.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                this.properties.TryGetValue(propertyName, out value);
                return value;
            }
        }
    }
}
