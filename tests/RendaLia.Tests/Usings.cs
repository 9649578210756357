global using Xunit;

/// <summary>
/// Tests that set the static <c>RendaLiaInstance.Server</c> run one after another.
/// </summary>
[CollectionDefinition("Server")]
public class ServerCollection { }
