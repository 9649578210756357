/*
 * Reports the configuration database's health by trying to connect through the injected context. A
 * false connection result and any thrown exception both give Unhealthy, and in the exception case
 * the exception is attached to the result.
 */
using RendaLia.Database.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace RendaLia.Health;

public class ConfigurationDbHealthCheck(ConfigurationContext context) : IHealthCheck
{
    private readonly ConfigurationContext cng = context;

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context1, CancellationToken cancellationToken = new CancellationToken())
    {
        try
        {
            if (!await cng.Database.CanConnectAsync(cancellationToken))
            {
                return HealthCheckResult.Unhealthy("Configuration database is unhealthy.");
            }
            return HealthCheckResult.Healthy("Configuration database is healthy.");
        }
        catch (Exception ex)
        {
            // Catching every exception turns a failed connection attempt into an Unhealthy result
            // instead of an error thrown out of the check.
            return HealthCheckResult.Unhealthy("Configuration database is unhealthy.", ex);
        }
    }
}
