using System;
using System.Net.Http;
using RendaLia.Web.Services.KnxImportAI;
using RendaLia.Web.Services.KnxImportAI.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace RendaLia.Web.Extensions;

public static class AiExtensions
{
    public static IServiceCollection AddAiServices(this IServiceCollection services)
    {
        // The memory cache is registered here for the AI service.
        services.AddMemoryCache();

        // Generous timeout - the model call can take some time.
        services.AddHttpClient<IKnxAiService, KnxAiService>(client =>
        {
            // Fifteen minutes applies to each request made by this typed client.
            client.Timeout = TimeSpan.FromMinutes(15);
        }).RemoveAllLoggers(); // Keeps the AI calls from flooding the logs.
        
        return services;
    }
}
