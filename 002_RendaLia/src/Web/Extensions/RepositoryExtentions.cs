/*
 * Registers the configuration repository as a scoped service, giving each request scope its own
 * instance; AddDatabaseServices makes the same registration.
 */
using RendaLia.Web.Infrastructure.Repositories;
using RendaLia.Web.Infrastructure.Repositories.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace RendaLia.Web.Extensions;

public static class RepositoryExtentions
{
    public static IServiceCollection AddRepositoryServices(this IServiceCollection services)
    {
        services.AddScoped<IConfigurationRepository, ConfigurationRepository>();
        return services;
    }
}
