using Microsoft.Extensions.DependencyInjection;

namespace WindroseServerManager.Hub;

/// <summary>
/// Registers a headless Agent's managed Hub client as a singleton, as
/// <see cref="IHubConnection"/> and as a hosted service.
/// </summary>
public static class ServiceCollectionExtensions {
    public static IServiceCollection AddWindroseHubAgent(this IServiceCollection services) {
        // One shared instance, so the status view and the hosted service see the same state and
        // counters.
        services.AddSingleton<HubConnectionService>();
        services.AddSingleton<IHubConnection>(sp => sp.GetRequiredService<HubConnectionService>());
        // Resolving from the container avoids a second instance that would run unseen by the
        // status view.
        services.AddHostedService(sp => sp.GetRequiredService<HubConnectionService>());
        return services;
    }
}
