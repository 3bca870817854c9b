/*
 * Builds and runs the ASP.NET Core host for the manager. It loads the layered configuration and
 * Serilog, registers the trackers, the event bus, Discord, the scheduler, the hub agent, and the
 * process and RCON engines, and sets up cookie authentication. A login-required fallback policy is
 * added only when a password is configured. After the build it wires the middleware, the login and
 * logout endpoints and the Razor components. It then resolves the event subscribers eagerly and
 * attaches a diagnostic logger to the bus. Manager start and stop events are published from the
 * host lifetime hooks.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Endpoints;
using Microsoft.AspNetCore.Components.Web;
using Serilog;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Discord;
using WindroseServerManager.Hub;
using WindroseServerManager.Scheduling;
using WindroseServerManager.Web.Components;
using WindroseServerManager.Web.Infrastructure;

internal class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Operator overrides (password, RCON, webhooks) live beside appsettings.json and win over it.
        builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: true);
        // Lets UseStaticFiles serve the framework's blazor.web.js from a build, not only from a publish.
        builder.WebHost.UseStaticWebAssets();
        // Run as Windows Service when installed; harmless when run from a desktop session.
        builder.Host.UseWindowsService(options => options.ServiceName = "WindroseServerManager");

        // ---- Logging: Serilog with two sinks. Console for interactive runs. File sink
        // writes one log per day to logs/wsm-YYYYMMDD.log — keeps 14 files.
        builder.Host.UseSerilog((ctx, cfg) => cfg
            .ReadFrom.Configuration(ctx.Configuration)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                "logs/wsm-.log",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

        // ---- Settings
        builder.Services.Configure<AppSettings>(builder.Configuration);
        // Read once here to decide authRequired; setting or clearing the password later does not
        // switch the fallback policy until the host restarts.
        var password = builder.Configuration["Auth:Password"];
        // Defaults to 7 days when the key is absent.
        var cookieDays = builder.Configuration.GetValue<int>("Auth:CookieLifetimeDays", 7);

        // ---- Core services
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // MainLayout's AuthorizeView reads the signed-in user from this cascade.
        builder.Services.AddCascadingAuthenticationState();
        // Each interface is registered as a factory that resolves the concrete singleton below, so
        // the interface and the class share one instance; the registration order does not matter
        // because the factory runs lazily.
        builder.Services.AddSingleton<WindroseServerManager.Core.IServerStatus>(sp => sp.GetRequiredService<ServerStatusTracker>());
        builder.Services.AddSingleton<WindroseServerManager.Core.IPlayerList>(sp => sp.GetRequiredService<PlayerListTracker>());
        builder.Services.AddSingleton<WindroseServerManager.Core.IPlayerNameLookup>(sp => sp.GetRequiredService<PlayerNameStore>());
        builder.Services.AddSingleton<ServerStatusTracker>();
        builder.Services.AddSingleton<PlayerListTracker>();
        builder.Services.AddSingleton<PlayerNameStore>();
        builder.Services.AddSingleton<AuditLogWriter>();
        builder.Services.AddSingleton<PlayerNameObservedSubscriber>();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<AdminActionLog>();
        // One shared bus: the trackers, the audit writer, the login endpoint and the diagnostic
        // logger all publish to or subscribe on this same instance.
        builder.Services.AddSingleton<IEventBus, InMemoryEventBus>();

        // ---- Discord integration and scheduler
        builder.Services.AddWindroseDiscord();
        builder.Services.AddWindroseScheduler();

        // ---- Hub agent
        builder.Services.AddWindroseHubAgent();

        // ---- Process / rcon engines: each interface resolves to the one singleton
        builder.Services.AddSingleton<WindroseServerManager.Process.ProcessManager>();
        builder.Services.AddSingleton<WindroseServerManager.Process.IProcessSupervisor>(sp => sp.GetRequiredService<WindroseServerManager.Process.ProcessManager>());
        builder.Services.AddSingleton<WindroseServerManager.Rcon.RconClient>();
        builder.Services.AddSingleton<WindroseServerManager.Rcon.IRconClient>(sp => sp.GetRequiredService<WindroseServerManager.Rcon.RconClient>());

        // ---- Wire the manager to RCON status updates
        builder.Services.AddHostedService<WindroseManagerWorker>();

        // ---- Cookie authentication for the admin UI
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                options.Cookie.Name = "wsm-auth";
                options.Cookie.HttpOnly = true;
                // Lax sends the cookie on top-level navigations from other sites but not on
                // cross-site POSTs.
                options.Cookie.SameSite = SameSiteMode.Lax;
                options.LoginPath = "/login";
                options.LogoutPath = "/api/logout";
                options.AccessDeniedPath = "/login";
                options.ExpireTimeSpan = TimeSpan.FromDays(cookieDays);
                // The cookie is reissued once more than half its lifetime has passed; with 7 days,
                // a request on day 4 renews it for another 7.
                options.SlidingExpiration = true;
            });
        var authRequired = !string.IsNullOrWhiteSpace(password);
        builder.Services.AddAuthorization(options =>
        {
            if (authRequired)
            {
                // The fallback applies to every endpoint without its own authorization metadata,
                // so all pages need a login; with no password this branch is skipped and
                // everything is open.
                options.FallbackPolicy = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .Build();
            }
        });
        builder.Services.AddAntiforgery();
        // A single instance is shared by every request, so failure counts per IP persist across
        // requests until the process ends.
        builder.Services.AddSingleton(new LoginRateLimiter());

        var app = builder.Build();

        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
        }
        app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
        // Placed before authorization, so static assets are served even to users who are not
        // signed in.
        app.UseStaticFiles();
        app.UseAntiforgery();
        app.UseAuthentication();
        app.UseAuthorization();

        // Login / logout endpoints (anti-forgery disabled for the plain HTML form post;
        // the password is the sole protection here).
        app.MapPost("/api/login", async (HttpContext ctx, Microsoft.Extensions.Options.IOptions<AppSettings> opts, LoginRateLimiter rate, WindroseServerManager.Core.Events.IEventBus bus) =>
        {
            // Connections with no remote address all share the "unknown" bucket in the limiter.
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";

            // The lockout is checked before the form is read, so a locked-out address never gets
            // its password compared.
            if (rate.IsLockedOut(ip))
            {
                // Falls back to 15 minutes in the audit text when the limiter reports no remaining
                // time.
                var remaining = rate.LockoutRemaining(ip) ?? TimeSpan.FromMinutes(15);
                bus.Publish(new WindroseServerManager.Core.Events.AdminActionPerformed(
                    DateTimeOffset.UtcNow, ip, "auth.login.locked", null,
                    $"locked out — {remaining.TotalMinutes:F0}m remaining"));
                return Results.Redirect("/login?locked=1", permanent: false, preserveMethod: false);
            }
            var form = await ctx.Request.ReadFormAsync();
            var provided = form["password"].ToString();
            var expected = opts.Value.Auth.Password ?? "";
            // An empty configured password makes every login fail. Otherwise the UTF-8 bytes are
            // compared in constant time.
            var ok = !string.IsNullOrEmpty(expected)
                  && ConstantTimeExtensions.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(provided), System.Text.Encoding.UTF8.GetBytes(expected));
            if (!ok)
            {
                // The returned count goes into the audit detail, for example "failure #3".
                var n = rate.RecordFailure(ip);
                bus.Publish(new WindroseServerManager.Core.Events.AdminActionPerformed(
                    DateTimeOffset.UtcNow, ip, "auth.login.fail", null, $"failure #{n}"));
                return Results.Redirect("/login?bad=1", permanent: false, preserveMethod: false);
            }
            rate.RecordSuccess(ip);
            bus.Publish(new WindroseServerManager.Core.Events.AdminActionPerformed(
                DateTimeOffset.UtcNow, ip, "auth.login.success", null, null));
            // Every session gets the same fixed "admin" name claim, so audit entries cannot tell
            // sessions apart by user.
            var claims = new[] {
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, "admin"),
            };
            var identity = new System.Security.Claims.ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new System.Security.Claims.ClaimsPrincipal(identity);
            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
            return Results.Redirect("/", permanent: false, preserveMethod: false);
        }).DisableAntiforgery().AllowAnonymous();

        // No AllowAnonymous here, so when the fallback policy is active only a signed-in user
        // reaches logout.
        app.MapPost("/api/logout", async (HttpContext ctx) =>
        {
            await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Redirect("/login", permanent: false, preserveMethod: false);
        }).DisableAntiforgery();

        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode();

        // ---- DIAGNOSTIC LOGGER ----
        // Subscribes to every ServerEvent fired by the manager and logs the event
        // type name together with the event itself.
        var diagLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("WindroseServerManager.Diag");
        // Resolved from the root provider; being a singleton, it is the same bus the trackers and
        // the login endpoint use.
        var bus = app.Services.GetRequiredService<WindroseServerManager.Core.Events.IEventBus>();
        // Built now rather than on first use: the trackers replay only the bus's last 200 events and
        // the status tracker stamps the manager's start time; the audit writer and the name
        // subscriber must see every event from the start.
        app.Services.GetRequiredService<ServerStatusTracker>();
        app.Services.GetRequiredService<PlayerListTracker>();
        app.Services.GetRequiredService<AuditLogWriter>();
        app.Services.GetRequiredService<PlayerNameObservedSubscriber>();
        // Logs every bus event as its type name plus its string form, at Information level.
        bus.Subscribe(evt =>
        {
            diagLogger.LogInformation("BUS {EventType} {Detail}",
                evt.GetType().Name, evt);
        });

        // Lifecycle: manager-up / manager-down
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
        // Runs once the server has started listening; version falls back to "?" when the assembly
        // has no version.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            bus.Publish(new WindroseServerManager.Core.Events.ManagerStarted(DateTimeOffset.UtcNow, version));
        });
        // Fires at the start of shutdown, so ManagerStopped is published while the subscribers are
        // still alive.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            bus.Publish(new WindroseServerManager.Core.Events.ManagerStopped(DateTimeOffset.UtcNow, "ApplicationStopping"));
        });

        // Blocks until the host shuts down.
        app.Run();
    }
}

internal static class ConstantTimeExtensions
{
    /// <summary>
    /// Takes time that depends only on the lengths, not on where the bytes first differ; inputs of
    /// different lengths return false.
    /// </summary>
    public static bool FixedTimeEquals(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
        => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
}
