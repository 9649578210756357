using BOSCommon.Docker;
using BOSCommon.Log.Common;
using BOSCommon.Helpers;
using Docker.DotNet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RendaLia.Docker
{
    /// <summary>
    /// Local Docker Engine <see cref="IDockerManager"/> for BOS devices.
    /// Talks to Docker through the default local Docker endpoint.
    /// </summary>
    public class DockerManager : IDockerManager
    {
        const string DockerBinaryPath = "/usr/bin/docker";

        private readonly ConcurrentDictionary<string, DockerContainerConfig> _containers = new();
        private bool _installAttempted;

        public bool IsHardwareSupported => IsSupportedHardware(Instance.RendaLiaInstance.Server?.HardwareInfo);

        /// <summary>
        /// The five-minute default timeout covers slow calls such as image pulls on small devices.
        /// </summary>
        public DockerClient Client { get; } = new DockerClientConfiguration(
            defaultTimeout: TimeSpan.FromMinutes(5)).CreateClient();

        public IEnumerable<DockerContainerConfig> Containers => _containers.Values;

        /// <summary>Resolves a container handle for one driver container, remembering its configuration under its name.</summary>
        public IDockerContainer GetContainer(DockerContainerConfig config, string logSource, Action<string>? onContainerOutput = null)
        {
            // A later config with the same ContainerName replaces the earlier one.
            _containers[config.ContainerName] = config;
            return new DockerContainer(this, config, logSource, onContainerOutput);
        }

        /// <summary>
        /// Make sure Docker itself is up and running, installing it via the bundled
        /// install script the first time round if it isn't already. Safe to call
        /// for every container; installation only ever runs once per BOS instance.
        /// </summary>
        public async Task<bool> EnsureDockerAvailableAsync(string logSource)
        {
            // A fast path so that repeated calls for each container do nothing once the engine
            // answers.
            if (await IsDockerAvailableAsync())
            {
                return true;
            }

            // The Docker engine can be installed but simply not started (for example after a reboot) - get it going before anything else.
            if (File.Exists(DockerBinaryPath))
            {
                LogDockerStatus(logSource, MessageType.Information, "Container manager is installed but not responding. Starting it...");
                await RunProcessAsync("systemctl", "start docker", TimeSpan.FromMinutes(1), logSource);

                if (await IsDockerAvailableAsync())
                {
                    LogDockerStatus(logSource, MessageType.Information, "Container manager started successfully.");
                    return true;
                }

                LogDockerStatus(logSource, MessageType.Error, "Container manager did not start.");
                return false;
            }

            if (!IsHardwareSupported)
            {
                LogDockerStatus(logSource, MessageType.Error, "Container manager is not installed and installation is not supported on this device.");
                return false;
            }

            // Checked and set in one step before running the script, so only one of several
            // concurrent callers installs, and a failed or timed-out install is never retried
            // until BOS restarts.
            if (Interlocked.Exchange(ref _installAttempted, true))
            {
                LogDockerStatus(logSource, MessageType.Warning, "Container manager installation was already attempted. Restart BOS to try again.");
                return false;
            }

            LogDockerStatus(logSource, MessageType.Information, "Container manager is not installed. Installing, this can take a few minutes...");

            string scriptPath = Path.Combine(AppContext.BaseDirectory, "Helpers", "Scripts", "install-docker.sh");
            // The path is quoted so the base directory can contain spaces.
            int exitCode = await RunProcessAsync("bash", $"\"{scriptPath}\"", TimeSpan.FromMinutes(10), logSource);

            if (exitCode != 0)
            {
                LogDockerStatus(logSource, MessageType.Error, $"Container manager installation failed with exit code {exitCode}.");
                return false;
            }

            // A zero exit code is not trusted alone. Docker must also answer a ping.
            if (await IsDockerAvailableAsync())
            {
                LogDockerStatus(logSource, MessageType.Information, "Container manager installed successfully.");
                return true;
            }

            LogDockerStatus(logSource, MessageType.Error, "Container manager installation finished but it is not responding.");
            return false;
        }

        private async Task<bool> IsDockerAvailableAsync()
        {
            try
            {
                // Any failure, including no socket or a permission error, counts as unavailable.
                await Client.System.PingAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only allow automatic installation on devices where container support has been confirmed to work:
        /// 64-bit processes (x64 or arm64) on Raspberry Pi OS running on a supported Raspberry Pi model.
        /// </summary>
        private static bool IsSupportedHardware(BOSCommon.Helpers.Hardware.HardwareInfo? hardwareInfo)
        {
            if (hardwareInfo == null)
            {
                return false;
            }

            // Checks the process architecture, not the OS architecture, so a 32-bit process on a
            // 64-bit Pi is rejected.
            bool supportedArchitecture = RuntimeInformation.ProcessArchitecture is Architecture.X64 or Architecture.Arm64;
            if (!supportedArchitecture)
            {
                return false;
            }

            if (hardwareInfo.LinuxDistro != BOSCommon.Helpers.Hardware.HardwareInfo.LinuxDistroEnum.RaspberryPiOS)
            {
                return false;
            }

            // Only 64-bit Pi models are allowed. RaspberryPi_64_Unknown is also accepted.
            return hardwareInfo.HardwareType switch
            {
                BOSCommon.Helpers.Hardware.HardwareInfo.HardwareTypeEnum.RaspberryPi_64_Unknown or
                BOSCommon.Helpers.Hardware.HardwareInfo.HardwareTypeEnum.RaspberryPi_64_5 or
                BOSCommon.Helpers.Hardware.HardwareInfo.HardwareTypeEnum.RaspberryPi_64_4 or
                BOSCommon.Helpers.Hardware.HardwareInfo.HardwareTypeEnum.RaspberryPi_64_3 or
                BOSCommon.Helpers.Hardware.HardwareInfo.HardwareTypeEnum.RaspberryPi_64_ZeroW2 => true,
                _ => false
            };
        }

        /// <summary>
        /// Run a process and return its exit code.
        /// Gets killed if it takes longer than allowed, so a stalled install can't hang BOS forever.
        /// </summary>
        private static async Task<int> RunProcessAsync(string fileName, string arguments, TimeSpan timeout, string logSource)
        {
            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();

            using CancellationTokenSource cts = new CancellationTokenSource(timeout);
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole tree so that children of bash, such as package installs, also
                // stop. Returns -1, which callers treat as a non-zero failure.
                process.Kill(entireProcessTree: true);
                LogDockerStatus(logSource, MessageType.Error, $"'{fileName} {arguments}' timed out after {timeout.TotalMinutes} minutes and was killed.");
                return -1;
            }

            return process.ExitCode;
        }

        private static void LogDockerStatus(string logSource, MessageType type, string message)
        {
            Instance.RendaLiaInstance.Server?.LogDeviceMessage(type, "RendaLia", logSource, message);
        }
    }
}
