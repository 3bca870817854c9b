using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;

namespace WindroseServerManager.Discord;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the channel and routing stores (seeded from appsettings on first run), the
    /// webhook poster, IDiscordAnnouncer and the event router, which starts with the host. Needs
    /// IEventBus and the AppSettings options registered by the caller.
    /// </summary>
    public static IServiceCollection AddWindroseDiscord(this IServiceCollection services)
    {
        services.AddSingleton(sp => new DiscordChannelStore(
            seed: sp.GetRequiredService<IOptions<AppSettings>>().Value.DiscordChannels));
        services.AddSingleton(sp => new RoutingRuleStore(
            seed: sp.GetRequiredService<IOptions<AppSettings>>().Value.Routing));
        services.AddSingleton(_ => new DiscordWebhookPoster(new HttpClient()));
        services.AddSingleton<IDiscordAnnouncer, DiscordAnnouncer>();
        services.AddHostedService<DiscordEventRouter>();
        return services;
    }
}
