/*
 * Renders Blazor pages with bUnit, taking any service the test context lacks from a scope of the
 * real application's container. One test puts an in-memory RCON client in front to check that a
 * ban's reply is still shown after the ban list reloads. The other plans no confirm call, so
 * bUnit's confirm throws, and checks that delete and reset then leave the stores unchanged.
 */
using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Discord;
using WindroseServerManager.Rcon;
using WindroseServerManager.Web.Components.Pages;

namespace WindroseServerManager.Web.Tests;

/// <summary>
/// Pages rendered over the services that Program.Main composes; the browser is bUnit's, which
/// throws on every script call that a test has not planned.
/// </summary>
public sealed class PageTests : BunitContext
{
    private static readonly WebApplicationFactory<Program> _factory = new();

    /// <summary>
    /// Services registered on the context win over the fallback, which is how BanRcon replaces the
    /// application's RCON client in the ban test.
    /// </summary>
    public PageTests() => Services.AddFallbackServiceProvider(_factory.Services.CreateScope().ServiceProvider);

    [Fact]
    public void A_ban_that_went_through_shows_its_reply_after_the_list_is_reloaded()
    {
        Services.AddSingleton<IRconClient>(new BanRcon());
        // Answers the confirm prompt with true so the ban goes ahead.
        JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        var page = Render<Bans>();

        page.Find("input[placeholder='32-char hex']").Change("0123456789ABCDEF0123456789ABCDEF");
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Ban").Click();

        // The ban and the reload run asynchronously, so the assertion is retried until the markup
        // catches up.
        page.WaitForAssertion(() => Assert.Contains("✓ Banned 0123456789ABCDEF0123456789ABCDEF", page.Markup));
        // The reload's list reply from BanRcon reports one entry, which the page shows as "1
        // bans".
        Assert.Contains("1 bans", page.Markup);
    }

    [Fact]
    public void A_confirm_prompt_that_fails_deletes_and_resets_nothing()
    {
        var channels = _factory.Services.GetRequiredService<DiscordChannelStore>();
        channels.AddOrUpdate(new DiscordChannel { Name = "kept", WebhookUrl = "http://127.0.0.1:1/k" });
        var integrations = Render<Integrations>();
        // Picks the Delete button by the channel's position in the store snapshot, which assumes
        // the page lists channels in that order.
        integrations.FindAll("button[title='Delete']")[channels.Snapshot().ToList().FindIndex(c => c.Name == "kept")].Click();
        Assert.Contains(channels.Snapshot(), c => c.Name == "kept");

        var rules = _factory.Services.GetRequiredService<RoutingRuleStore>();
        rules.SetChannelsForEvent("PlayerJoined", new List<string> { "kept" });
        Render<Routing>().FindAll("button").Single(b => b.TextContent.Contains("Reset to appsettings defaults")).Click();
        Assert.Equal("kept", rules.Snapshot().Single(r => r.EventType == "PlayerJoined").Channels.Single());
    }

    private sealed class BanRcon : IRconClient
    {
        private readonly List<string> _banned = new();

        public Task<string> ExecuteAsync(string command, CancellationToken ct = default)
        {
            var words = command.Split(' ');
            // "ban <id>" records the id; any other command is answered with the list, its count
            // first and then one id per line.
            if (words[0] == "ban") { _banned.Add(words[1]); return Task.FromResult($"Banned {words[1]}"); }
            return Task.FromResult($"Bans: {_banned.Count}\n" + string.Concat(_banned.Select(b => b + "\n")));
        }
    }
}
