/*
 * Carries out device tasks on Linux, mostly by running shell commands (top, free, ls, cat, sh) and
 * parsing their text output. Start starts the status lights and reset button, then starts the
 * firewall rule setup in the background and keeps its task in _ipOptionsFilter. StopAsync stops
 * the lights and then awaits that same task. This means a stop always waits for a setup that is
 * still running, and the script's one-minute timeout bounds that wait. The usage getters report
 * failure in different ways: CPU usage returns -1, memory usage returns 0, and temperature returns
 * 0.0.
 */
using BOSCommon.Helpers.Hardware;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RendaLia.OS
{
    /// <summary>
    /// Linux- and Raspberry-Pi specific device support.
    /// </summary>
    public class OSLinux : IOS
    {
        /// <summary>
        /// Starts out as a completed task so that StopAsync can await it even when Start never ran.
        /// </summary>
        private Task _ipOptionsFilter = Task.CompletedTask;

        public void Start()
        {
            try
            {
                // The status lights start only on hardware version 3, and only when the type is
                // Raspberry Pi or Unknown. The `or` joins the two types, and `&&` then adds the
                // version test.
                if(BOSCommon.Helpers.Instance.RendaLiaInstance.Server.HardwareInfo.HardwareType is HardwareInfo.HardwareTypeEnum.RaspberryPi or HardwareInfo.HardwareTypeEnum.Unknown && BOSCommon.Helpers.Instance.RendaLiaInstance.Server.HardwareInfo.HardwareVersion == 3)
                {
                    BOSCommon.Helpers.Hardware.StatusLights.Start();
                }
                BOSCommon.Helpers.Hardware.ResetButton.Start();
            }
            catch (Exception ex)
            {                
                // If the lights throw, the reset button is not started. Either failure is only
                // written to the console, and the firewall setup below still runs.
                Console.WriteLine($"Reset Button Start: {ex}");
            }

            // Not awaited, so Start returns at once. The marker file in Program.LocalDir records
            // the applied rule version, so the script runs again only when that version changes.
            _ipOptionsFilter = IpOptionsFilter.SetUpAsync(Path.Combine(Program.LocalDir, "IpOptionsFilterAppliedFor.txt"),
                (type, message, ex) => BOSCommon.Helpers.Instance.RendaLiaInstance.Server.LogDeviceMessage(type, "NORSAVANCommon", "Server", message, ex),
                IpOptionsFilter.RunScriptAsync);
        }

        public async Task StopAsync()
        {
            await BOSCommon.Helpers.Hardware.StatusLights.StopAsync();
            // Waits for the firewall setup. SetUpAsync logs its own failures rather than passing
            // them on here.
            await _ipOptionsFilter;
        }

        /// <summary>
        /// Turns each entry of /dev/serial/by-path into a full path. /dev/ttyAMA0 is always added,
        /// whether or not the device is present.
        /// </summary>
        public System.Collections.Generic.List<string> GetSerialPortNames()
        {
            // Serial ports on Raspberry Pi devices have the form "/dev/serial/by-path/platform-XXX:XXX"
            var serialPortNames = BOSCommon.Helpers.Hardware.OS.StartProcessLines("ls", "/dev/serial/by-path/")
                .Select(line => "/dev/serial/by-path/" + line).ToList();
            
            serialPortNames.Add("/dev/ttyAMA0"); // Our Serial adapters
            return serialPortNames;
        }

        public void RebootServer()
        {
            StartOnceClientsNoticed("reboot");
        }

        public void ShutdownServer()
        {
            StartOnceClientsNoticed("systemctl poweroff");
        }

        /// <summary>
        /// Starts the given command a few seconds later.
        /// </summary>
        /// <remarks>The sleep gives the clients time to notice before the server goes away.</remarks>
        private static void StartOnceClientsNoticed(string command)
        {
            // For example, "reboot" becomes sh -c "sleep 3; reboot". The returned task is not
            // awaited, so this returns before the command runs.
            BOSCommon.Helpers.Hardware.OS.StartProcessAsync("sh", $"-c \"sleep 3; {command}\"");
        }

        /// <summary>
        /// Gets CPU Usage in percent
        /// </summary>
        public int GetCpuUsage()
        {
            decimal? cpuUsage = null;
            // If several lines start with %Cpu(s), the last one decides.
            foreach (string line in BOSCommon.Helpers.Hardware.OS.StartProcessLines("top", "-bn1"))
            {
                if (line.StartsWith("%Cpu(s)"))
                {
                    cpuUsage = GetCpuUsageFromTopOutput(line);
                }
            }
            
            // Returns -1 when no %Cpu(s) line was found or the value falls outside 0 to 100.
            if (cpuUsage is null or < 0 or > 100)
            {
                BOSCommon.Helpers.Instance.RendaLiaInstance.Server.Debug("Unable to retrieve CPU usage");
                return -1;
            }
            // Convert.ToInt32 on a decimal rounds to the nearest integer, with ties going to the
            // even one. So 17.6 gives 18, and 16.5 gives 16.
            return Convert.ToInt32(cpuUsage);
        }
        
        
        // Returns CPU usage in percent from a line of the output of the `top` command, like:
        // "%Cpu(s):  8.8 us,  4.8 sy,  0.0 ni, 82.4 id,  0.0 wa,  3.2 hi,  0.0 si,  0.0 st"
        // Note that the usage is calculated as 100 - idle 
        public static decimal GetCpuUsageFromTopOutput(string? topLine)
        {
            // Group 2 is the number just before " id". For the example line it is 82.4, so the
            // result is 17.6. If nothing matches, the group is an empty string and decimal.Parse
            // throws.
            string idleCpu = Regex.Match(topLine, @"(:?, *)(\d+\.\d+)(:? id)").Groups[2].ToString();
            return 100 - decimal.Parse(idleCpu);
        }

        /// <summary>
        /// Gets storage usage in percent
        /// </summary>
        public int GetStorageUsage()
        {
            return StorageUsage.GetUsedPercentage();
        }

        public int GetMemoryUsage()
        {
            try
            {
                // Row 1 of `free -m` is the memory row. Splitting it on whitespace gives the
                // label, then the total, then the used value. For example, 3906 total and 1203
                // used gives 30.8, which becomes 31.
                string[] values = BOSCommon.Helpers.Hardware.OS.StartProcessLines("free", "-m")[1].ToString().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                double total = double.Parse(values[1]);
                double used = double.Parse(values[2]);
                return Convert.ToInt32((used / total) * 100); ;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public long GetTotalFreeSpace()
        {
            return long.MaxValue;
        }

        public double GetCpuTemperature()
        {
            try
            {
                if (File.Exists("/sys/class/thermal/thermal_zone0/temp"))
                {
                    // The file holds millidegrees, so a reading of 48312 becomes 48.3. A missing
                    // file or a failed read or parse gives 0.0.
                    return Math.Round(Convert.ToDouble(BOSCommon.Helpers.Hardware.OS.StartProcess("cat", "/sys/class/thermal/thermal_zone0/temp")) / 1000, 1);
                }
                return 0.0;
            }
            catch (Exception)
            {
                return 0.0;
            }
        }
    }
}
