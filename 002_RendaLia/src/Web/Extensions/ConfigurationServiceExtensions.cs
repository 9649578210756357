/*
 * Registers the configuration import, export, backup and restore services for dependency
 * injection. These four are scoped, so each request scope gets its own instances. The backup
 * progress tracker and the operation registry are singletons, so their state outlives any one
 * request and is shared across requests.
 */
using RendaLia.Web.Infrastructure.Archives;
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using RendaLia.Web.Infrastructure.Database;
using RendaLia.Web.Infrastructure.Database.Interfaces;
using RendaLia.Web.Infrastructure.FileSystem;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Repositories;
using RendaLia.Web.Infrastructure.Repositories.Interfaces;
using RendaLia.Web.Services.Configuration;
using RendaLia.Web.Services.Configuration.Interfaces;
using RendaLia.Web.Services.Operations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RendaLia.Web.Extensions;

public static class ConfigurationServiceExtensions
{
    public static IServiceCollection AddConfigurationServices(this IServiceCollection services)
    {
        services.AddScoped<IConfigurationImportService, ConfigurationImportService>();
        services.AddScoped<IConfigurationExportService, ConfigurationExportService>();
        services.AddScoped<IConfigurationBackupService, ConfigurationBackupService>();
        services.AddSingleton<BackupProgressTracker>();
        // TryAdd leaves an earlier TimeProvider registration in place and only adds the system
        // clock when none exists.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<BackgroundOperationRegistry>();
        services.AddScoped<IConfigurationRestoreService, ConfigurationRestoreService>();
        return services;
    }
}
