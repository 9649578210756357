namespace BOSCommon.Docker;

/// <summary>
/// How a container is created and run.
/// </summary>
public class DockerContainerConfig
{
    public string ContainerName { get; set; }
    public string DisplayName { get; set; }
    public string ImageSource { get; set; }
    public string User { get; set; }
    public string NetworkMode { get; set; }
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();
    public List<DockerPortBinding> PortBindings { get; set; } = new();
    public List<DockerBindMount> BindMounts { get; set; } = new();
    public DockerRestartPolicy RestartPolicy { get; set; }
    public DockerHealthcheck? Healthcheck { get; set; }
}

/// <summary>
/// A container port published on the host.
/// </summary>
public class DockerPortBinding
{
    public int ContainerPort { get; set; }
    public string Protocol { get; set; } = "tcp";
    public string HostIP { get; set; }
    public int HostPort { get; set; }
}

/// <summary>
/// A host folder mounted into the container.
/// </summary>
public class DockerBindMount
{
    public string HostPath { get; set; }
    public string ContainerPath { get; set; }
}

/// <summary>
/// The command Docker runs to tell whether the container is healthy.
/// </summary>
public class DockerHealthcheck
{
    public IEnumerable<string> Test { get; set; }
    public TimeSpan Interval { get; set; }
    public TimeSpan Timeout { get; set; }
    public TimeSpan StartPeriod { get; set; }
    public long Retries { get; set; }
}

/// <summary>
/// When Docker restarts the container.
/// </summary>
public enum DockerRestartPolicy
{
    No,
    OnFailure,
    Always,
    UnlessStopped,
}
