namespace RendaLia.Web.Extensions;

using RendaLia.Web.Infrastructure.Archives;
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// DI registration for the archive infrastructure.
/// </summary>
public static class ArchiveServiceExtentions
{
    /// <summary>Registers the archive factory, validator and extraction service.</summary>
    public static IServiceCollection AddArchiveServices(this IServiceCollection services)
    {
        // All three are singletons, so their implementations must not hold request-scoped state.
        services.AddSingleton<IArchiveFactory, ZipArchiveFactory>();
        services.AddSingleton<IConfigurationFileValidator, ConfigurationFileValidator>();
        services.AddSingleton<IArchiveExtractionService, ArchiveExtractionService>();
        return services;
    }
}
