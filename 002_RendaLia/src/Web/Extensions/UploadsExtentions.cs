/*
 * Wires the upload pipeline: a singleton queue and storage service shared across requests, plus a
 * hosted service that the host starts with the application and runs in the background.
 */
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using RendaLia.Web.Infrastructure.Uploads;
using Microsoft.Extensions.DependencyInjection;

namespace RendaLia.Web.Extensions;

public static class UploadsExtentions
{
    public static IServiceCollection AddUploadsServices(this IServiceCollection services)
    {
        services.AddSingleton<IUploadQueue, UploadQueue>();
        services.AddSingleton<IUploadStorageService, UploadStorageService>();
        services.AddHostedService<UploadProcessingService>();
        return services;
    }
}
