/*
 * Registers the SQLite snapshot service and the configuration repository as scoped services, one
 * instance per request scope.
 */
using RendaLia.Web.Infrastructure.Database;
using RendaLia.Web.Infrastructure.Database.Interfaces;
using RendaLia.Web.Infrastructure.FileSystem;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Repositories;
using RendaLia.Web.Infrastructure.Repositories.Interfaces;
using RendaLia.Web.Infrastructure.Uploads;
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using RendaLia.Web.Services.Configuration;
using RendaLia.Web.Services.Configuration.Interfaces;
using RendaLia.Web.Services.Operations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RendaLia.Web.Extensions;

public static class DatabaseExtentions
{
    public static IServiceCollection AddDatabaseServices(this IServiceCollection services)
    {
        services.AddScoped<IDatabaseSnapshotService, DatabaseSnapshotService>();
        // AddRepositoryServices registers the same mapping. Calling both adds two scoped
        // descriptors, and resolving the interface returns the one registered last.
        services.AddScoped<IConfigurationRepository, ConfigurationRepository>();
        return services;
    }
}
