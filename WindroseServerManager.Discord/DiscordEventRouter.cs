namespace WindroseServerManager.Discord;

using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;

/// <summary>
/// Posts bus events as embeds to the channels their routing rules name. The bus calls handlers on
/// the publisher's thread, so the handler only queues the event; this service's loop posts in
/// order.
/// </summary>
internal sealed class DiscordEventRouter : BackgroundService
{
    private readonly IEventBus _bus;
    private readonly RoutingRuleStore _rules;
    private readonly DiscordChannelStore _channels;
    private readonly IOptionsMonitor<AppSettings> _settings;
    private readonly DiscordWebhookPoster _poster;
    private readonly ILogger<DiscordEventRouter> _log;
    private readonly Channel<ServerEvent> _queue =
        Channel.CreateUnbounded<ServerEvent>(new UnboundedChannelOptions { SingleReader = true });
    private IDisposable? _subscription;

    public DiscordEventRouter(
        IEventBus bus,
        RoutingRuleStore rules,
        DiscordChannelStore channels,
        IOptionsMonitor<AppSettings> settings,
        DiscordWebhookPoster poster,
        ILogger<DiscordEventRouter> log)
    {
        _bus = bus;
        _rules = rules;
        _channels = channels;
        _settings = settings;
        _poster = poster;
        _log = log;
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // A failed post is itself never routed, so a broken webhook can't feed itself.
        _subscription = _bus.Subscribe(evt =>
        {
            if (evt is not DiscordWebhookFailed) _queue.Writer.TryWrite(evt);
        });
        return base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Stops taking events, then lets the loop post what is queued (ManagerStopped among it) until
    /// the host's shutdown timeout.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _subscription?.Dispose();
        _queue.Writer.TryComplete();
        await base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var evt in _queue.Reader.ReadAllAsync())
            await RouteAsync(evt);
    }

    private async Task RouteAsync(ServerEvent evt)
    {
        var targets = Targets(evt);
        if (targets.Count == 0) return;
        var payload = new DiscordWebhookPayload
        {
            Username = "Windrose Server Manager",
            Embeds = new List<DiscordEmbed> { DiscordEmbedFormatter.Format(evt) },
        };
        foreach (var (channel, url) in targets)
        {
            var r = await _poster.PostAsync(url, payload).ConfigureAwait(false);
            if (r.Ok) continue;
            _log.LogWarning("Discord post of {EventType} to '{Channel}' failed: HTTP {Status} {Body}",
                evt.GetType().Name, channel, r.StatusCode, r.Body);
            _bus.Publish(new DiscordWebhookFailed(DateTimeOffset.UtcNow, channel, r.StatusCode, r.Body));
        }
    }

    /// <summary>
    /// The channels of every rule whose event type is the event's type name (any case) or "*",
    /// each once, with its webhook; a "*" channel stands for every channel. Unknown channels and
    /// empty or placeholder webhooks are skipped.
    /// </summary>
    internal List<(string Channel, string Url)> Targets(ServerEvent evt)
    {
        var type = evt.GetType().Name;
        var settings = _settings.CurrentValue;
        var targets = new List<(string Channel, string Url)>();
        foreach (var name in _rules.Snapshot()
                     .Where(r => r.EventType == "*" || string.Equals(r.EventType, type, StringComparison.OrdinalIgnoreCase))
                     .SelectMany(r => r.Channels)
                     .SelectMany(n => n == "*" ? _channels.Snapshot().Concat(settings.DiscordChannels).Select(c => c.Name) : new[] { n })
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var url = DiscordChannelLookup.Find(_channels, settings, name)?.WebhookUrl;
            if (string.IsNullOrWhiteSpace(url) || DiscordChannelLookup.IsPlaceholder(url)) continue;
            targets.Add((name, url));
        }
        return targets;
    }
}
