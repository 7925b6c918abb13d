// Stand-in for WMI (System.Management), which this machine lacks: only the members that
// sybeTro.HardwareInfo calls. It answers the Win32_ classes and properties that HardwareInfo
// reads with this machine's own facts (/proc, /sys, the network interfaces, the mounted drives,
// the user), and null where the machine has no such fact.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; }

        internal PropertyData(object value) { Value = value; }
    }

    public class PropertyDataCollection
    {
        private readonly IDictionary<string, object> values;

        internal PropertyDataCollection(IDictionary<string, object> values) { this.values = values; }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException here, where System.Management
        /// throws ManagementException.
        /// </summary>
        public PropertyData this[string propertyName] => new PropertyData(values[propertyName]);
    }

    public class ManagementObject : IDisposable
    {
        public PropertyDataCollection Properties { get; }

        internal ManagementObject(IDictionary<string, object> values) { Properties = new PropertyDataCollection(values); }

        /// <summary>An object path of the form Class.Key="value", as in Win32_LogicalDisk.DeviceID="/".</summary>
        public ManagementObject(string path)
        {
            int dot = path.IndexOf('.'), equals = path.IndexOf('=');
            string key = path.Substring(dot + 1, equals - dot - 1);
            string value = path.Substring(equals + 2, path.Length - equals - 3).Replace("\\\"", "\"").Replace("\\\\", "\\");
            // Only one Key="value" pair is parsed, and when no instance matches, First throws
            // InvalidOperationException, where System.Management reports ManagementException.
            Properties = new PropertyDataCollection(Win32Facts.Instances(path.Substring(0, dot)).First(i => Equals(i[key], value)));
        }

        public object this[string propertyName] => Properties[propertyName].Value;

        public object GetPropertyValue(string propertyName) => Properties[propertyName].Value;

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(string className)
        {
            objects = Win32Facts.Instances(className).Select(i => new ManagementObject(i)).ToList();
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        /// <summary>
        /// The path is taken whole as a class name, so a namespace-qualified path such as
        /// root\cimv2:Win32_BIOS ends in ArgumentException, though System.Management accepts it.
        /// </summary>
        public ManagementClass(string path) { className = path; }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(className);

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        /// <summary>Takes queries of the form SELECT * FROM Class.</summary>
        public ManagementObjectSearcher(string queryString) { className = queryString.Substring("SELECT * FROM ".Length).Trim(); }

        /// <summary>
        /// No WQL is evaluated: a WHERE clause or a property list stays in the class name, which
        /// Instances refuses with ArgumentException, whereas System.Management would filter by it
        /// or select those properties.
        /// </summary>
        public ManagementObjectCollection Get() => new ManagementObjectCollection(className);

        public void Dispose() { }
    }

    /// <summary>The Win32_ classes that HardwareInfo reads, each instance a property table.</summary>
    internal static class Win32Facts
    {
        private static readonly string[] cpuidEdxFlags = { "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", null, "sep", "mtrr", "pge", "mca", "cmov", "pat", "pse36", "pn", "clflush", null, "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe" };

        [DllImport("libc")]
        private static extern int statvfs(string path, [Out] ulong[] buffer);

        public static List<Dictionary<string, object>> Instances(string className)
        {
            var list = new List<Dictionary<string, object>>();
            switch (className)
            {
                case "Win32_BaseBoard":
                    list.Add(new Dictionary<string, object> { ["SerialNumber"] = Read("/sys/class/dmi/id/board_serial") });
                    break;
                case "Win32_BIOS":
                    list.Add(new Dictionary<string, object> { ["SerialNumber"] = Read("/sys/class/dmi/id/product_serial") });
                    break;
                case "Win32_Processor":
                    list.Add(new Dictionary<string, object> { ["ProcessorId"] = ProcessorId() });
                    break;
                case "Win32_ComputerSystem":
                    list.Add(new Dictionary<string, object>
                    {
                        ["UserName"] = Environment.UserName,
                        ["SystemType"] = SystemType(),
                        ["TotalPhysicalMemory"] = MemTotalBytes(),
                        ["Manufacturer"] = Read("/sys/class/dmi/id/sys_vendor"),
                        ["Model"] = Read("/sys/class/dmi/id/product_name"),
                    });
                    break;
                case "Win32_DiskDrive":
                case "Win32_PhysicalMedia":
                    // Block devices backed by hardware (loop and RAM disks have no device folder).
                    foreach (string block in Directory.GetDirectories("/sys/block").Where(b => Directory.Exists(b + "/device")))
                        list.Add(new Dictionary<string, object>
                        {
                            ["Model"] = Read(block + "/device/model"),
                            ["SerialNumber"] = Read(block + "/serial") ?? Read(block + "/device/serial"),
                        });
                    break;
                case "Win32_NetworkAdapterConfiguration":
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                    {
                        byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
                        list.Add(new Dictionary<string, object>
                        {
                            ["IPEnabled"] = nic.OperationalStatus == OperationalStatus.Up && nic.GetIPProperties().UnicastAddresses.Count > 0,
                            ["MacAddress"] = mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2"))),
                        });
                    }
                    break;
                case "Win32_LogicalDisk":
                    // Each mounted block device is a drive named by its mount point; the volume
                    // serial is the low half of the file system id.
                    foreach (string[] mount in File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ')).Where(m => m[0].StartsWith("/dev/")))
                    {
                        string name = mount[1].Replace("\\040", " ");
                        var buffer = new ulong[16];
                        list.Add(new Dictionary<string, object>
                        {
                            ["Name"] = name,
                            ["DeviceID"] = name,
                            ["VolumeSerialNumber"] = statvfs(name, buffer) == 0 ? (buffer[8] & 0xFFFFFFFF).ToString("X8") : null,
                        });
                    }
                    break;
                default:
                    throw new ArgumentException("Invalid class: " + className);
            }
            return list;
        }

        private static string Read(string path)
        {
            try
            {
                string text = File.ReadAllText(path).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static string CpuInfo(string field)
        {
            string line = (Read("/proc/cpuinfo") ?? "").Split('\n').FirstOrDefault(l => l.Split(':')[0].Trim() == field);
            return line?.Substring(line.IndexOf(':') + 1).Trim();
        }

        /// <summary>x86: CPUID leaf 1's EDX and EAX in hex, as Windows shows them; Arm: MIDR_EL1.</summary>
        private static string ProcessorId()
        {
            string midr = Read("/sys/devices/system/cpu/cpu0/regs/identification/midr_el1");
            if (midr != null)
                return Convert.ToUInt64(midr, 16).ToString("X16");
            if (CpuInfo("cpu family") == null)
                return null;
            int family = int.Parse(CpuInfo("cpu family")), model = int.Parse(CpuInfo("model")), stepping = int.Parse(CpuInfo("stepping"));
            uint eax = (uint)(stepping | (model & 0xF) << 4 | Math.Min(family, 15) << 8 | (model >> 4) << 16 | Math.Max(family - 15, 0) << 20);
            string[] flags = CpuInfo("flags").Split(' ');
            uint edx = 0;
            for (int bit = 0; bit < 32; bit++)
                if (flags.Contains(cpuidEdxFlags[bit]))
                    edx |= 1u << bit;
            return edx.ToString("X8") + eax.ToString("X8");
        }

        private static string SystemType()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X64: return "x64-based PC";
                case Architecture.X86: return "X86-based PC";
                case Architecture.Arm64: return "ARM64-based PC";
                default: return "ARM-based PC";
            }
        }

        private static ulong? MemTotalBytes()
        {
            string line = File.ReadAllLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:"));
            return line == null ? (ulong?)null : ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        }
    }
}
