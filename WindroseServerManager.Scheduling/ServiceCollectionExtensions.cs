/*
 * Registers the store and scheduler as singletons and hosts that same scheduler instance, so code
 * resolving it can call Wake on the running loop.
 */
using Microsoft.Extensions.DependencyInjection;

namespace WindroseServerManager.Scheduling;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddWindroseScheduler(this IServiceCollection services)
    {
        services.AddSingleton<ScheduleStore>();
        services.AddSingleton<SchedulerService>();
        services.AddHostedService(sp => sp.GetRequiredService<SchedulerService>());
        return services;
    }
}
