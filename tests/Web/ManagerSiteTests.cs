/*
 * Checks the manager site through WebApplicationFactory, which builds the host from Program and
 * answers requests without a network. The tests fetch every menu page and an unknown path, then
 * use a derived host with a configured password to walk through the login redirect, cookie sign-in
 * and lockout after repeated failures. The last test drives LoginRateLimiter directly to check
 * that failures recorded concurrently are all counted.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Web.Infrastructure;

namespace WindroseServerManager.Web.Tests;

/// <summary>
/// The manager as Program.Main composes it, served in memory.
/// </summary>
public sealed class ManagerSiteTests
{
    /// <summary>
    /// One factory is shared by every test in the class, so the host is built once; tests that need
    /// other configuration derive their own host from it with WithWebHostBuilder.
    /// </summary>
    private static readonly WebApplicationFactory<Program> _factory = new();

    [Theory]
    [InlineData("/", "Dashboard")]
    [InlineData("/players", "Players")]
    [InlineData("/bans", "Ban management")]
    [InlineData("/console", "Manual RCON console")]
    [InlineData("/logs", "Logs")]
    [InlineData("/schedules", "Scheduled tasks")]
    [InlineData("/announce", "Send announcement")]
    [InlineData("/integrations", "Discord webhooks")]
    [InlineData("/routing", "Event routing")]
    [InlineData("/login", "Sign in")]
    [InlineData("/Error", "An error occurred while processing your request")]
    public async Task Every_page_of_the_menu_is_served(string path, string heading)
    {
        var response = await _factory.CreateClient().GetAsync(path);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Matching the heading proves the intended page rendered, not just that some page returned
        // 200.
        Assert.Contains(heading, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task An_unknown_address_shows_the_not_found_page_with_404()
    {
        var response = await _factory.CreateClient().GetAsync("/no-such-page");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("Not found", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task With_a_password_set_anonymous_requests_go_to_login_and_the_right_password_signs_in()
    {
        // UseSetting sets Auth:Password only on this derived host, which is disposed at the end of
        // the test.
        using var site = _factory.WithWebHostBuilder(b => b.UseSetting("Auth:Password", "s3cret"));
        // Redirects are not followed so the 302 and its Location header can be checked directly.
        var client = site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        var anonymous = await client.GetAsync("/players");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.StartsWith("/login", anonymous.Headers.Location!.PathAndQuery);

        var wrong = await client.PostAsync("/api/login", Form("nope"));
        Assert.Equal("/login?bad=1", wrong.Headers.Location!.OriginalString);

        var right = await client.PostAsync("/api/login", Form("s3cret"));
        Assert.Equal("/", right.Headers.Location!.OriginalString);
        // The sign-in response must set exactly one wsm-auth cookie.
        var cookie = right.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("wsm-auth="));

        var request = new HttpRequestMessage(HttpMethod.Get, "/players");
        // Only the name=value part before the first ';' is sent back; attributes such as the path
        // are dropped, as a browser would.
        request.Headers.Add("Cookie", cookie.Split(';')[0]);
        var signedIn = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
    }

    [Fact]
    public async Task Repeated_wrong_passwords_lock_the_client_out_and_are_audited()
    {
        using var site = _factory.WithWebHostBuilder(b => b.UseSetting("Auth:Password", "s3cret"));
        var client = site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        // Each of the five wrong attempts still answers bad=1; the sixth, even with the right
        // password, answers locked=1, so the lockout takes effect after five failures.
        for (var i = 0; i < 5; i++)
            Assert.Equal("/login?bad=1", (await client.PostAsync("/api/login", Form("nope"))).Headers.Location!.OriginalString);
        var locked = await client.PostAsync("/api/login", Form("s3cret"));

        Assert.Equal("/login?locked=1", locked.Headers.Location!.OriginalString);
        Assert.Contains(site.Services.GetRequiredService<IEventBus>().RecentEvents(), e => e is ManagerStarted);
        // The audit log is read from the data directory relative to the current working directory,
        // and the locked event's name appears as a quoted JSON string.
        var audit = File.ReadAllLines(Path.Combine("data", "audit.log"));
        Assert.Contains(audit, l => l.Contains("\"auth.login.locked\""));
    }

    [Fact]
    public void Concurrent_failures_from_one_client_are_each_counted()
    {
        var limiter = new LoginRateLimiter(new LoginRateLimiter.Settings(100_000, TimeSpan.FromHours(1), TimeSpan.FromMinutes(1)));

        // RecordFailure returns the running count, so 20,000 parallel failures plus one more must
        // give 20,001; any increment lost to a race would lower it.
        Parallel.For(0, 20_000, _ => limiter.RecordFailure("client"));

        Assert.Equal(20_001, limiter.RecordFailure("client"));
    }

    /// <summary>
    /// Sends the password as a URL-encoded form field named password.
    /// </summary>
    private static FormUrlEncodedContent Form(string password) =>
        new(new Dictionary<string, string> { ["password"] = password });
}
