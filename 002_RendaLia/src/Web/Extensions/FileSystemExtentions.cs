/*
 * Registers the path provider and the physical file system as singletons, so one instance of each
 * is shared for the application's lifetime.
 */
using RendaLia.Web.Infrastructure.FileSystem;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace RendaLia.Web.Extensions;

public static class FileSystemExtentions
{
    public static IServiceCollection AddFileSystemServices(this IServiceCollection services)
    {
        services.AddSingleton<IAppPaths, AppPaths>();
        services.AddSingleton<IFileSystem, PhysicalFileSystem>();
        return services;
    }
}
