using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Settings.Client.Management;

/// <summary>
/// Extension methods for registering Settings Management Client in IServiceCollection
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds Settings Management Client to the service collection
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="serverAddress">The address of the Settings gRPC server</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddSettingsManagementClient(
        this IServiceCollection services,
        string serverAddress)
    {
        // Registered as a singleton so the whole container shares one client and one gRPC channel;
        // the container disposes it when the provider is disposed.
        services.AddSingleton<SettingsManagementClient>(sp =>
        {
            // GetService rather than GetRequiredService, so a container without logging still
            // builds the client, which then runs without log output.
            var logger = sp.GetService<ILogger<SettingsManagementClient>>();
            return new SettingsManagementClient(serverAddress, logger);
        });

        return services;
    }
}
