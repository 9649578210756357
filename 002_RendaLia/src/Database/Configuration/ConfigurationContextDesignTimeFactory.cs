using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace RendaLia.Database.Configuration;

/// <summary>
/// Lets the dotnet-ef tool create the context when it makes migrations; the server itself configures
/// the context when it starts.
/// </summary>
public class ConfigurationContextDesignTimeFactory : IDesignTimeDbContextFactory<ConfigurationContext>
{
    public ConfigurationContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<ConfigurationContext>().UseSqlite($"Data Source={ConfigurationContext.FileName}").Options);
}
