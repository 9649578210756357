namespace BOSCommon.Docker;

/// <summary>
/// The Docker containers this server runs.
/// </summary>
public interface IDockerManager
{
    IEnumerable<DockerContainerConfig> Containers { get; }
}

/// <summary>
/// One container driven by the server.
/// </summary>
public interface IDockerContainer
{
}
