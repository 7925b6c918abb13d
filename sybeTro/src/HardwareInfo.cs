using System;
using System.Collections.Generic;
using System.Management;
namespace sybeTro
{
    public class HardwareInfo
    {
        /// <summary>
        /// 获取主板序列号
        /// </summary>
        /// <returns></returns>
        public static string GetMB_SN()
        {
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_BaseBoard");
                ManagementObjectCollection instances = managementClass.GetInstances();
                string boardSN = "";
                foreach (ManagementObject board in instances)
                {
                    // Each pass overwrites boardSN, so with several Win32_BaseBoard instances the
                    // last one wins. A null SerialNumber throws on ToString and the catch returns
                    // "".
                    boardSN = board["SerialNumber"].ToString();
                    board.Dispose();
                }
                instances.Dispose();
                managementClass.Dispose();
                return boardSN;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// 获取BIOS序列号
        /// </summary>
        /// <returns></returns>
        public static string GetBIOS_SN()
        {
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_BIOS");
                ManagementObjectCollection instances = managementClass.GetInstances();
                string bios_sn = "";
                foreach (ManagementObject board in instances)
                {
                    bios_sn = board.Properties["SerialNumber"].Value.ToString(); ;
                    board.Dispose();
                }
                instances.Dispose();
                managementClass.Dispose();
                return bios_sn;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// 获取CPU序列号
        /// </summary>
        /// <returns></returns>
        public static string GetCPUID()
        {
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                ManagementObjectCollection instances = mc.GetInstances();
                // Starts as null, not "", so a machine with no Win32_Processor instance gets null
                // back, while a failing query gets "".
                string cpuId = null;
                foreach (ManagementObject managementObject in instances)
                {
                    // With more than one processor socket, only the ProcessorId of the last
                    // instance enumerated is returned.
                    cpuId = managementObject.Properties["ProcessorId"].Value.ToString();
                    managementObject.Dispose();
                }
                instances.Dispose();
                mc.Dispose();
                return cpuId;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>  
        /// 获取硬盘型号
        /// </summary>  
        public static string GetHDModel()
        {
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_DiskDrive");
                ManagementObjectCollection instances = managementClass.GetInstances();
                string HDModel = "";
                foreach (ManagementObject managementObject in instances)
                {
                    // Uses a cast instead of ToString, so a null Model ends the loop value as null
                    // without throwing. With several disks, the last disk's model is kept.
                    HDModel = (string)managementObject.Properties["Model"].Value;
                    managementObject.Dispose();
                }
                instances.Dispose();
                managementClass.Dispose();
                return HDModel;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>  
        /// 获取网卡MAC地址
        /// </summary>  
        public static string GetMoAddress()
        {
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection instances = managementClass.GetInstances();
                string Mac_Address = "";
                foreach (ManagementObject managementObject in instances)
                {
                    // Adapters without IP enabled are skipped. Among enabled ones the last wins,
                    // so the result can change when adapter order changes. A null IPEnabled throws
                    // on the unbox and yields "".
                    if ((bool)managementObject["IPEnabled"] == true)
                        Mac_Address = managementObject["MacAddress"].ToString();
                    managementObject.Dispose();
                }
                instances.Dispose();
                managementClass.Dispose();
                return Mac_Address;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>  
        /// 获取硬盘序列号
        /// </summary>  
        public static string GetHardDiskID()
        {
            try
            {
                ManagementObjectSearcher MOS = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                ManagementObjectCollection instances = MOS.Get();

                // Stays null when Win32_PhysicalMedia has no rows, so callers can see null, "" or
                // a serial.
                String HardDiskSN = null;
                foreach (ManagementObject managementObject in instances)
                {
                    // Only the first medium is read, and Trim drops surrounding blanks some drives
                    // report.
                    HardDiskSN = managementObject["SerialNumber"].ToString().Trim();
                    managementObject.Dispose();
                    break;
                }
                instances.Dispose();
                MOS.Dispose();
                return HardDiskSN;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>  
        /// 获取当前登陆用户名
        /// </summary>  
        public static string GetUserName()
        {
            try
            {
                using (ManagementClass managementClass = new ManagementClass("Win32_ComputerSystem"))
                using (ManagementObjectCollection instances = managementClass.GetInstances())
                {
                    string UserName = "";
                    foreach (ManagementObject managementObject in instances)
                    {
                        using (managementObject)
                        {
                            // UserName can be null when no one is logged on interactively. ToString then
                            // throws, and the catch returns "Unknow" with a capital U, unlike the other
                            // fallbacks.
                            UserName = managementObject["UserName"].ToString();
                        }
                    }
                    return UserName;
                }
            }
            catch (Exception)
            {
                // This spelling and casing differ from the "unknow" used elsewhere. Callers
                // comparing the fallback text must match each method's own string.
                return "Unknow";
            }
        }
        /// <summary>  
        /// 获取本机操作系统类型
        /// </summary>  
        public static string GetSystemType()
        {
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection instances = managementClass.GetInstances();
                string SystemType = "";
                foreach (ManagementObject managementObject in instances)
                {
                    SystemType = managementObject["SystemType"].ToString();
                }
                instances.Dispose();
                managementClass.Dispose();
                return SystemType;
            }
            catch (Exception)
            {
                return "unknow";
            }
        }
        /// <summary>  
        /// 获取物理内存大小
        /// </summary>  
        public static string GetTotalPhysicalMemory()
        {
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection instances = managementClass.GetInstances();
                string TotalPhysicalMemory = "";
                foreach (ManagementObject managementObject in instances)
                {
                    // The value is a byte count rendered as a decimal string, for example
                    // "8589934592" for 8 GiB. It is not converted to MB or GB.
                    TotalPhysicalMemory = managementObject["TotalPhysicalMemory"].ToString();
                }
                instances.Dispose();
                managementClass.Dispose();
                return TotalPhysicalMemory;
            }
            catch
            {
                return "unknow";
            }
        }
        /// <summary>  
        /// 取得计算机名
        /// </summary>  
        public static string GetComputerName()
        {
            try
            {
                // Returns null, not "unknow", when the variable is unset, because
                // GetEnvironmentVariable does not throw in that case.
                return System.Environment.GetEnvironmentVariable("ComputerName");
            }
            catch (Exception)
            {
                return "unknow";
            }
        }
        /// <summary>  
        /// 获取计算机厂商
        /// </summary>  
        public static string GetComputerBrand()
        {
            try
            {
                String strBrand = "";
                ManagementClass mcSystemBrand = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection mocSystemBrand = mcSystemBrand.GetInstances();
                foreach (ManagementObject mo in mocSystemBrand)
                {
                    strBrand = mo.Properties["Manufacturer"].Value.ToString();
                }
                mocSystemBrand.Dispose();
                mcSystemBrand.Dispose();
                // The trim is done after the loop, so trailing padding in the maker name is
                // removed. If there is no instance, "" is returned.
                return strBrand.Trim();
            }
            catch (Exception)
            {
                return "unknow";
            }
        }
        /// <summary>  
        /// 获取计算机型号
        /// </summary>  
        public static string GetComputerModel()
        {
            try
            {
                String strModel = "";
                ManagementClass mcSystemModle = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection mocSystemModel = mcSystemModle.GetInstances();
                foreach (ManagementObject mo in mocSystemModel)
                {
                    strModel = mo.Properties["Model"].Value.ToString();
                }
                mocSystemModel.Dispose();
                mcSystemModle.Dispose();
                return strModel.Trim();
            }
            catch (Exception)
            {
                return "unknow";
            }
        }
        /// <summary>
        /// 枚举逻辑分区并返回相应的卷标序列号和卷标名
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> EnumHDVolume()
        {
            try
            {
                //用于查询一些如系统信息的管理对象 
                ManagementObjectSearcher serarcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk");
                // The keys are drive names such as "C:". Add throws on a duplicate, and the whole
                // method would then return null through the catch.
                Dictionary<string, string> HdVolBufs = new Dictionary<string, string>();
                //索引集合 
                foreach (ManagementObject disk in serarcher.Get())
                {
                    //Win32_LogicalDisk.Name屬性表示磁盘名 
                    if (disk["Name"] != null)
                    {
                        // A drive with no Name is skipped entirely, not added with an empty key.
                        string DiskName = disk["Name"].ToString();
                        //磁盘序列号
                        string DiskVolumnSerialNum = "";
                        // Drives without a volume serial, such as an empty optical drive, map to
                        // "" instead of being left out.
                        if (disk["VolumeSerialNumber"] != null)
                            DiskVolumnSerialNum = disk["VolumeSerialNumber"].ToString();
                        HdVolBufs.Add(DiskName, DiskVolumnSerialNum);
                    }
                    disk.Dispose();
                }
                serarcher.Dispose(); return HdVolBufs;
            }
            catch (Exception)
            {
                // Callers get null on failure but an empty dictionary when no logical disks exist,
                // so both cases must be handled.
                return null;
            }
        }
        /// <summary>
        /// 用于获取某一盘符的卷标SN
        /// </summary>
        /// <param name="HD_Name"></param>
        /// <returns></returns>
        public static string GetHDVolSN(string HD_Name)
        {
            try
            {
                // Backslashes are doubled first, and then quotes are escaped, so the added
                // backslashes are not doubled again. This keeps the name valid inside the quoted
                // WMI object path key.
                string escapedName = HD_Name == null ? null : HD_Name.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // The drive is expected in "C:" form. An unknown or null name makes the path
                // lookup throw, and the catch returns "".
                using (ManagementObject LogicalDisk = new ManagementObject("Win32_LogicalDisk.DeviceID=\"" + escapedName + "\""))
                {
                    // A missing VolumeSerialNumber makes ToString throw, which also ends in "".
                    return LogicalDisk.GetPropertyValue("VolumeSerialNumber").ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

    }
    /// <summary>
    /// As a struct, a copy is made on each assignment, so changing a copy does not update the
    /// stored record. Unset dates default to DateTime.MinValue.
    /// </summary>
    public struct SerialNumberInfo
    {
        public string SerialNumber; 
        public DateTime FirstLogonDate; //首次登录时间
        public DateTime LastLogonDate; //最近一次成功登录记录的时间
    }
}
