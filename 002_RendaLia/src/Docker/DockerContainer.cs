using BOSCommon.Data;
using BOSCommon.Docker;
using BOSCommon.Helpers;
using BOSCommon.Log.Common;
using Docker.DotNet;
using Docker.DotNet.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RendaLia.Docker
{
    /// <summary>
    /// Generic Docker <see cref="IDockerContainer"/> implementation that runs any container defined by a
    /// <see cref="DockerContainerConfig"/> on the local host through Docker Engine.
    /// </summary>
    public class DockerContainer : IDockerContainer
	{
		public DockerContainer(DockerManager dockerManager, DockerContainerConfig config, string logSource, Action<string> onContainerOutput)
		{
			_dockerManager = dockerManager;
            _config = config;
			_logSource = logSource;
            _onContainerOutput = onContainerOutput;
		}

        private readonly DockerManager _dockerManager;
        private readonly DockerContainerConfig _config;
        private readonly string _logSource;
        private readonly Action<string>? _onContainerOutput;

        private DockerClient Client => _dockerManager.Client;

        /// <summary>
        /// Prepare Docker for container creation by checking if it's installed, downloading image if required, and creating container on first start.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            if (!await _dockerManager.EnsureDockerAvailableAsync(_logSource))
            {
                LogDockerStatus(MessageType.Error, "Container manager is not available on this machine.");
                return false;
            }

            await PrepareContainerAsync();
            return true;
        }

        /// <summary>
        /// Start configured container.
        /// </summary>
        public async Task StartAsync()
        {
            // Requires InitializeAsync to have created the container first.
            ContainerListResponse container = await FindExistingContainerAsync() ?? throw new InvalidOperationException($"Container '{_config.ContainerName}' not found. Initialization may have failed.");

            if (container.State != "running")
            {
                await Client.Containers.StartContainerAsync(container.ID, null);
                LogDockerStatus(MessageType.Information, $"Started {_config.DisplayName} container.");
            }

            // Attach a log stream now that the container is running.
            if (_onContainerOutput != null)
            {
                // Fire-and-forget so StartAsync does not block on a stream that follows until the
                // container exits. Calling StartAsync again attaches another stream, and every
                // output line is then delivered once per stream.
                _ = StreamContainerLogsAsync(container.ID);
            }
        }

        /// <summary>
        /// Stop configured container.
        /// </summary>
        public async Task StopAsync()
        {
            ContainerListResponse? container = await FindExistingContainerAsync();

            // Any state other than "running" counts as stopped, so paused or restarting containers
            // are left alone.
            if (container == null || container.State != "running")
            {
                return; // Already stopped or never started.
            }

            // Docker sends a stop signal and kills the container if it has not exited within 5 s.
            await Client.Containers.StopContainerAsync(container.ID, new ContainerStopParameters { WaitBeforeKillSeconds = 5 });
            LogDockerStatus(MessageType.Information, $"Stopped {_config.DisplayName} container.");
        }

        /// <summary>
        /// Wait until the container reports a healthy status, throwing if it becomes unhealthy or the timeout elapses.
        /// </summary>
        public async Task WaitForHealthyAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            ContainerListResponse container = await FindExistingContainerAsync() ?? throw new InvalidOperationException($"Container '{_config.ContainerName}' not found. Initialization may have failed.");

            DateTime start = DateTime.UtcNow;
            DateTime end = start + timeout;
            bool loggedWaiting = false;

            // The timeout is checked only between polls. An inspect call or a delay can run past
            // the end. A cancelled ct throws OperationCanceledException.
            while (DateTime.UtcNow < end)
            {
                ContainerInspectResponse inspect = await Client.Containers.InspectContainerAsync(container.ID, ct);
                // Health is null when the image and the create parameters define no healthcheck.
                string? status = inspect.State?.Health?.Status;

                // No healthcheck defined means we can't gate on readiness, so just proceed instead of waiting forever.
                if (status == null)
                {
                    LogDockerStatus(MessageType.Warning, $"{_config.DisplayName} container has no healthcheck configured, skip waiting for healthy signal.");
                    return;
                }

                if (string.Equals(status, "healthy", StringComparison.OrdinalIgnoreCase))
                {
                    if (loggedWaiting)
                    {
                        LogDockerStatus(MessageType.Information, $"{_config.DisplayName} container became healthy after {(int)(DateTime.UtcNow - start).TotalSeconds}s.");
                    }
                    return;
                }

                if (string.Equals(status, "unhealthy", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception($"Container '{_config.ContainerName}' reported UNHEALTHY.");
                }

                if (!loggedWaiting)
                {
                    LogDockerStatus(MessageType.Information, $"Waiting for {_config.DisplayName} container to become healthy...");
                    loggedWaiting = true;
                }

                // Polls once per second.
                await Task.Delay(1000, ct);
            }

            throw new TimeoutException($"Timed out waiting for '{_config.ContainerName}' to become healthy.");
        }

        /// <summary>
        /// Stream the container's stdout/stderr into <see cref="_onContainerOutput"/>, line by line, as long as the container is alive.
        /// </summary>
        private async Task StreamContainerLogsAsync(string containerId)
        {
            if (_onContainerOutput == null)
            {
                return;
            }

            try
            {
                ContainerLogsParameters parameters = new ContainerLogsParameters
                {
                    ShowStdout = true,
                    ShowStderr = true,
                    Follow = true,
                    Tail = "0"
                };

                using MultiplexedStream logStream = await Client.Containers.GetContainerLogsAsync(containerId, false, parameters);

                // Docker muxes stdout/stderr inside one byte stream, so accumulate incoming bytes and emit complete lines.
                byte[] buffer = new byte[4096];
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                string pending = string.Empty;

                while (true)
                {
                    // CancellationToken.None means only EOF or an exception ends this loop.
                    MultiplexedStream.ReadResult result = await logStream.ReadOutputAsync(buffer, 0, buffer.Length, CancellationToken.None);
                    if (result.EOF)
                    {
                        break;
                    }

                    // The decoder keeps a multi-byte UTF-8 character that straddles two reads until
                    // its last byte arrives. Text after the last newline stays in pending and is
                    // never emitted when the stream ends.
                    pending += new string(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0));

                    int newline;
                    // Emits each complete line without its '\n'. A trailing '\r' from CRLF output
                    // is kept.
                    while ((newline = pending.IndexOf('\n')) >= 0)
                    {
                        _onContainerOutput(pending[..newline]);
                        pending = pending[(newline + 1)..];
                    }
                }
            }
            catch (Exception ex)
            {
                LogDockerStatus(MessageType.Warning, $"Log streaming for {_config.DisplayName} container stopped, restart driver to resume: {ex.Message}");
            }
        }

        /// <summary>
        /// Download the container image on first start and recreate the container if the image or environment variables change.
        /// </summary>
        private async Task PrepareContainerAsync()
        {
            ImageInspectResponse imageInfo;
            try
            {
                imageInfo = await Client.Images.InspectImageAsync(_config.ImageSource);
                LogDockerStatus(MessageType.Information, $"{_config.DisplayName} image found locally.");
            }
            catch (DockerImageNotFoundException)
            {
                LogDockerStatus(MessageType.Information, $"Downloading {_config.DisplayName} image. This can take several minutes...");

                HashSet<string> downloadedLayers = new();
                HashSet<string> extractedLayers = new();
                await Client.Images.CreateImageAsync(
                    new ImagesCreateParameters { FromImage = _config.ImageSource },
                    null,
                    new InlineProgress<JSONMessage>(message =>
                    {
                        // Progress messages without a layer ID or status, such as overall pull
                        // status, are ignored.
                        if (string.IsNullOrEmpty(message.ID) || string.IsNullOrEmpty(message.Status))
                        {
                            return;
                        }

                        switch (message.Status)
                        {
                            case "Download complete":
                                // Docker can report the same layer more than once. The sets count
                                // each layer only once.
                                if (downloadedLayers.Add(message.ID))
                                {
                                    LogDockerStatus(MessageType.Information, $"Downloaded image part {downloadedLayers.Count}.");
                                }

                                break;

                            case "Pull complete":
                                if (extractedLayers.Add(message.ID))
                                {
                                    LogDockerStatus(MessageType.Information, $"Extracted image part {extractedLayers.Count}.");
                                }

                                break;
                        }
                    }));
                LogDockerStatus(MessageType.Information, $"{_config.DisplayName} image downloaded.");
                // Inspecting again gives the ID of the image just pulled. That ID is needed to
                // compare against an existing container.
                imageInfo = await Client.Images.InspectImageAsync(_config.ImageSource);
            }

            ContainerListResponse? existingContainer = await FindExistingContainerAsync();
            if (existingContainer != null)
            {
                ContainerInspectResponse inspect = await Client.Containers.InspectContainerAsync(existingContainer.ID);
                bool envChanged = EnvironmentVariablesChanged(inspect.Config?.Env ?? new List<string>(), _config.EnvironmentVariables);
                // Compares the container's image ID with the ID of the image now resolved locally
                // for ImageSource. If the image was found locally, it is not pulled again, so a
                // newer remote tag is only picked up once the local image is gone.
                bool imageChanged = existingContainer.ImageID != imageInfo.ID;
                // Null and empty user are treated as equal, so an unset User does not force a
                // recreate.
                bool userChanged = (inspect.Config?.User ?? string.Empty) != (_config.User ?? string.Empty);

                if (imageChanged || envChanged || userChanged)
                {
                    LogDockerStatus(MessageType.Information, $"Recreating {_config.DisplayName} container...");
                    // Stopping an already stopped container is expected to succeed here. Removal
                    // without Force needs the container stopped.
                    await Client.Containers.StopContainerAsync(existingContainer.ID, new ContainerStopParameters { WaitBeforeKillSeconds = 5 });

                    // Remove the container first so its reference to the old image is gone.
                    string oldImageId = existingContainer.ImageID;
                    await Client.Containers.RemoveContainerAsync(existingContainer.ID, new ContainerRemoveParameters());
                    await CreateContainerAsync();
                    LogDockerStatus(MessageType.Information, $"{_config.DisplayName} container created.");

                    // The old image is only removed when it differs. Otherwise the new container
                    // would still be using it.
                    if (imageChanged)
                    {
                        await TryRemoveOldImageAsync(oldImageId);
                    }
                }
                else
                {
                    LogDockerStatus(MessageType.Information, $"{_config.DisplayName} container is up to date.");
                }
            }
            else
            {
                LogDockerStatus(MessageType.Information, $"Creating {_config.DisplayName} container. This can take a few minutes on first start...");
                await CreateContainerAsync();
                LogDockerStatus(MessageType.Information, $"{_config.DisplayName} container created.");
            }
        }

        /// <summary>
        /// Compare the container's existing environment variables with the required ones.
        /// </summary>
        private static bool EnvironmentVariablesChanged(IList<string> existingEnv, Dictionary<string, string> required)
        {
            // Only checks that every required key=value is present. Extra variables in the
            // container, such as ones baked into the image, do not count as a change. An empty
            // dictionary never triggers a recreate.
            foreach ((string key, string value) in required)
            {
                string expected = $"{key}={value}";
                if (!existingEnv.Contains(expected))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Find an existing BOS container by its fixed name.
        /// </summary>
        private async Task<ContainerListResponse?> FindExistingContainerAsync()
        {
            IList<ContainerListResponse> containers = await Client.Containers.ListContainersAsync(new ContainersListParameters { All = true });
            // Docker reports names with a leading slash. SingleOrDefault throws if more than one
            // container matches, and returns null when none do.
            return containers.SingleOrDefault(x => x.Names.Contains($"/{_config.ContainerName}"));
        }

        /// <summary>
        /// Delete the image referenced by an old container after a recreate, to avoid leaving unused blobs behind.
        /// </summary>
        private async Task TryRemoveOldImageAsync(string imageId)
        {
            try
            {
                await Client.Images.DeleteImageAsync(imageId, new ImageDeleteParameters());
                LogDockerStatus(MessageType.Information, $"Removed old {_config.DisplayName} image to save on disk space.");
            }
            catch (Exception ex)
            {
                // Usually just means the image is still referenced by another container, not an error condition.
                LogDockerStatus(MessageType.Warning, $"Failed to remove old {_config.DisplayName} image: {ex.Message}");
            }
        }

        /// <summary>
        /// Create the target container from the driver configuration.
        /// </summary>
        private Task<CreateContainerResponse> CreateContainerAsync()
        {
            CreateContainerParameters parameters = BuildCreateParameters(_config);
            return Client.Containers.CreateContainerAsync(parameters);
        }

        /// <summary>
        /// Log a container manager event to the device log through the RendaLia instance.
        /// </summary>
        private void LogDockerStatus(MessageType type, string message)
        {
            Instance.RendaLiaInstance.Server?.LogDeviceMessage(type, "RendaLia", _logSource, message);
        }

        /// <summary>
        /// Translates a <see cref="DockerContainerConfig"/> into the Docker.DotNet create parameters for that container.
        /// </summary>
        private static CreateContainerParameters BuildCreateParameters(DockerContainerConfig config)
        {
            Dictionary<string, IList<PortBinding>> portBindings = config.PortBindings
                .GroupBy(p => $"{p.ContainerPort}/{p.Protocol}")
                .ToDictionary(g => g.Key, g => (IList<PortBinding>)g.Select(p => new PortBinding { HostIP = p.HostIP, HostPort = p.HostPort.ToString() }).ToList());

            // Two bindings with the same container port and protocol, such as one per host address
            // family, expose that port once.
            Dictionary<string, EmptyStruct> exposedPorts = config.PortBindings
                .Select(p => $"{p.ContainerPort}/{p.Protocol}")
                .Distinct()
                .ToDictionary(key => key, _ => new EmptyStruct());

            CreateContainerParameters parameters = new CreateContainerParameters
            {
                Image = config.ImageSource,
                Name = config.ContainerName,
                User = config.User,
                Env = config.EnvironmentVariables.Select(kv => $"{kv.Key}={kv.Value}").ToList(),
                HostConfig = new HostConfig
                {
                    NetworkMode = config.NetworkMode,
                    PortBindings = portBindings,
                    Binds = config.BindMounts.Select(b => $"{b.HostPath}:{b.ContainerPath}").ToList(),
                    RestartPolicy = ToRestartPolicy(config.RestartPolicy),
                    LogConfig = new LogConfig
                    {
                        Type = "json-file",
                        Config = new Dictionary<string, string>
                        {
                            // Keep a bounded amount of container output on disk so long-running containers don't fill the host's disk space.
                            ["max-size"] = "10m",
                            ["max-file"] = "3"
                        }
                    },
                },
                ExposedPorts = exposedPorts,
                Healthcheck = config.Healthcheck == null ? null : new HealthConfig
                {
                    Test = config.Healthcheck.Test.ToList(),
                    Interval = config.Healthcheck.Interval,
                    Timeout = config.Healthcheck.Timeout,
                    StartPeriod = (long)(config.Healthcheck.StartPeriod.TotalMilliseconds * 1_000_000),
                    Retries = config.Healthcheck.Retries
                }
            };

            return parameters;
        }

        /// <summary>
        /// Translate the driver's <see cref="DockerRestartPolicy"/> into the Docker.DotNet <see cref="RestartPolicy"/>.
        /// </summary>
        private static RestartPolicy? ToRestartPolicy(DockerRestartPolicy policy) => policy switch
        {
            DockerRestartPolicy.OnFailure => new RestartPolicy { Name = RestartPolicyKind.OnFailure, MaximumRetryCount = 5 },
            DockerRestartPolicy.Always => new RestartPolicy { Name = RestartPolicyKind.Always },
            DockerRestartPolicy.UnlessStopped => new RestartPolicy { Name = RestartPolicyKind.UnlessStopped },
            _ => null
        };

        /// <summary>
        /// Simple <see cref="IProgress{T}"/> implementation that invokes a delegate inline.
        /// Needed because some Docker.DotNet progress events are reported from a background thread,
        /// so BOS's synced log context does not apply.
        /// </summary>
        private class InlineProgress<T> : IProgress<T>
        {
            public InlineProgress(Action<T> handler)
            {
                _handler = handler;
            }

            private readonly Action<T> _handler;

            public void Report(T value) => _handler(value);
        }
    }
}
