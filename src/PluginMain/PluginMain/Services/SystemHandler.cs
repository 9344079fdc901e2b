/*
 * Collects hardware details and live usage readings from the local Windows machine as string
 * dictionaries, using WMI queries, performance counters, DriveInfo and NetworkInterface.
 * GetSystemInfo gathers fixed details such as processor, OS, disks, network adapters, GPU, BIOS
 * and board. GetCurrentSystemInfo gathers CPU, RAM, disk and temperature readings each time it is
 * called. The two share TotalMemory: GetSystemInfo stores the physical memory size that the RAM
 * usage reading later divides by, so GetSystemInfo must run first. Each helper catches its own
 * errors and returns "N/A" or an empty list, so one failing source leaves the rest of the
 * dictionary intact.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace PluginMain.Services
{
    using System.IO;
    using System.Threading;

    class SystemHandler : Abstractions.ISystemHandler
    {
        /// <summary>
        /// Physical memory in bytes, set only by GetMemoryInfo; it stays 0 until GetSystemInfo has
        /// run.
        /// </summary>
        private double TotalMemory { get; set; }

        public (string ComputerName, Dictionary<string, string> Info) GetSystemInfo() => CollectStaticInfo();

        public Dictionary<string, string> GetCurrentSystemInfo() => CollectDynamicInfo();

        private Dictionary<string, string> CollectDynamicInfo()
        {
            // The CPU reading is taken first and blocks for about one second, so each call of this
            // method takes at least that long.
            var dynamicInfo = new Dictionary<string, string> 
            {
                { "CpuUsage", GetCpuUsage() },
                { "RamUsage", GetMemoryUsage() }
            };

            var disksInfo = GetDiskUsage();
            // Numbered keys keep drives distinct, e.g. DisksUsage[0], DisksUsage[1]; an empty list
            // adds no keys.
            int i = 0;
            foreach (var diskInfo in disksInfo)
            {
                dynamicInfo.Add($"DisksUsage[{i}]", diskInfo);
                i++;
            }

            dynamicInfo.Add("Temperature", GetTemperatureInfo());

            return dynamicInfo;
        }

        private (string ComputerName, Dictionary<string, string> Info) CollectStaticInfo()
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            string computerName = Environment.MachineName;

            // 1. Процессор
            info.Add("Processor", GetWmiInfo("Win32_Processor", "Name"));

            // 2. Память
            info.Add("RAM", GetMemoryInfo());

            // 3. Операционная система
            info.Add("OS", GetWmiInfo("Win32_OperatingSystem", "Caption,Version"));

            // 4. Диски
            var disksInfo = GetDiskInfo();
            // Physical drives get keys Disk[0], Disk[1] and so on, one per row returned by
            // Win32_DiskDrive.
            int i = 0;
            foreach (var diskInfo in disksInfo)
            {
                info.Add($"Disk[{i}]", diskInfo);
                i++;
            }

            // 5. Сетевые адаптеры
            i = 0;
            // The counter restarts, so adapters are numbered from Network[0] independently of the
            // disks.
            foreach (var net in GetNetworkAdaptersInfo().Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                info.Add($"Network[{i}]", net);
                i++;
            }

            // 6. Графический процессор
            info.Add("VideoController", GetWmiInfo("Win32_VideoController", "Name,AdapterRAM"));

            // 7. Материнская плата и BIOS
            info.Add("Bios", GetWmiInfo("Win32_BIOS", "Manufacturer,Name,Version"));

            info.Add("Motherboard", GetWmiInfo("Win32_BaseBoard", "Product,Manufacturer,SerialNumber"));

            return (computerName, info);
        }

        private List<string> GetNetworkAdaptersInfo()
        {
            try
            {
                var networkInfo = new List<string>();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Each adapter becomes one text block holding its name, type, status and MAC,
                    // followed by every unicast address appended on one line.
                    string adapterDetails = $"{ni.Name} ({ni.NetworkInterfaceType}) [Status = {ni.OperationalStatus}]:\n  MAC: {ni.GetPhysicalAddress()}\n";

                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        adapterDetails += $"  IP: {ip.Address}";
                    }

                    networkInfo.Add(adapterDetails);
                }

                return networkInfo;
            }
            catch
            {
                return new List<string>();
            }
        }
        
        /// <summary>
        /// Uses only the first Win32_ComputerSystem row and converts bytes to GB, e.g. 17179869184
        /// bytes gives 16.00 GB.
        /// </summary>
        private string GetMemoryInfo()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        // Storing the value here is the side effect that GetMemoryUsage relies on.
                        TotalMemory = Convert.ToDouble(obj["TotalPhysicalMemory"]);
                        return $"{TotalMemory / (1024 * 1024 * 1024):N2} GB";
                    }
                }
            }
            catch { return "N/A"; }
            // Reached only when the query returns no rows.
            return "N/A RAM";
        }

        private List<string> GetDiskInfo()
        {
            try
            {
                List<string> disks = new List<string>();

                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        // Size is in bytes, so each drive becomes "model: N GB", e.g. 512110190592
                        // bytes gives 476.94 GB.
                        double size = Convert.ToDouble(obj["Size"]);
                        disks.Add($"{obj["Model"]}: {size / (1024 * 1024 * 1024):N2} GB");
                    }
                }

                return disks;
            }
            catch 
            {
                return new List<string>();
            }
        }

        private string GetCpuUsage()
        {
            try
            {
                using (var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    // Первый вызов часто возвращает 0, поэтому делаем два
                    cpuCounter.NextValue();
                    // Percent processor time is a rate between two samples, so the one-second
                    // pause sets the measurement window.
                    System.Threading.Thread.Sleep(1000);
                    return $"{cpuCounter.NextValue():N1}%";
                }
            }
            catch { return "N/A"; }
        }

        private string GetMemoryUsage()
        {
            try
            {
                using (var ramCounter = new PerformanceCounter("Memory", "Available MBytes"))
                {
                    // Расчет на лету (без ожидания)
                    float availableRam = ramCounter.NextValue();

                    // Общая память определяется при первом вызове GetSystemInfo
                    double totalMb = TotalMemory / (1024.0 * 1024.0);
                    // The counter reports MB and TotalMemory is in bytes, so both are brought to
                    // MB. For example, 16384 MB total with 4096 MB available gives "12,288 MB /
                    // 16,384 MB (75.0%)".
                    double usedMb = totalMb - availableRam;

                    return $"{usedMb:N0} MB / {totalMb:N0} MB ({(usedMb / totalMb) * 100:N1}%)";
                }
            }
            catch { return "N/A"; }
        }

        private List<string> GetDiskUsage()
        {
            try
            {
                var diskInfo = new List<string>();

                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Drives that are not ready, such as empty removable media, throw on
                    // TotalSize, so they are skipped.
                    if (drive.IsReady)
                    {
                        var usedSpace = drive.TotalSize - drive.TotalFreeSpace;
                        // The 1024.0 literal forces floating division of the long byte counts.
                        diskInfo.Add($"{drive.Name}: {usedSpace / (1024.0 * 1024 * 1024):N1}GB / {drive.TotalSize / (1024.0 * 1024 * 1024):N1}GB");
                    }
                }

                return diskInfo;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Concatenates the requested fields of every returned instance, separated by spaces and
        /// skipping nulls. The properties argument is a comma list that goes straight into the WQL
        /// query.
        /// </summary>
        private string GetWmiInfo(string className, string properties)
        {
            try
            {
                string result = "";

                var fields = properties.Split(',');

                var query = $"SELECT {properties} FROM {className}";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (var obj in searcher.Get())
                    {
                        foreach (var field in fields)
                        {
                            var value = obj[field.Trim()];
                            if (value != null)
                            {
                                if (field.Trim() == "AdapterRAM")
                                {
                                    // AdapterRAM is in bytes and is shown as MB, e.g. 2147483648
                                    // gives 2,048 MB; no trailing space is added after it.
                                    result += $"{Convert.ToDouble(value) / (1024 * 1024):N0} MB";
                                }
                                else
                                {
                                    result += $"{value} ";
                                }
                            }
                        }
                    }
                }

                // Trim drops the trailing separator; the result is an empty string when nothing
                // matched.
                return result.Trim();
            }
            catch { return "N/A"; }
        }

        private string GetTemperatureInfo()
        {
            try
            {
                string result = "";

                var search = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSAcpi_ThermalZoneTemperature");

                foreach (ManagementObject obj in search.Get())
                {
                    double temp = Convert.ToDouble(obj["CurrentTemperature"]);
                    // The value is in tenths of Kelvin, so 3032 becomes (3032 - 2732) / 10 =
                    // 30.0°C; each thermal zone adds one reading.
                    temp = (temp - 2732) / 10.0d;

                    result += $"{temp:N1}°C ";
                }

                return result.Trim();
            }
            catch { return "N/A"; }
        }
    }
}
