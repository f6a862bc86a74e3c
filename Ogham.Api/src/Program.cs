/*
 * Builds and starts the service in one of two shapes. Settings come from the Ogham section, and
 * AddOgham registers the services both shapes share. When the MCP transport is stdio, a bare host
 * serves MCP over standard input and output and nothing after that branch runs. Otherwise an HTTP
 * app adds bearer-or-cookie authentication, one policy per scope, controllers filtered by
 * HostSurfaceFilter and an optional Blazor console. On first start it writes a config holding a
 * generated admin key, then maps the endpoints. Both shapes run PrepareDatabase before serving.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.EntityFrameworkCore;
using MudBlazor.Services;
using Ogham.Api.Auth;
using Ogham.Api.Components;
using Ogham.Api.Mcp.Admin;
using Ogham.Api.Mcp.Agent;
using Ogham.Api.Services;
using Ogham.Api.Workers;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;
using Ogham.Application.Services;
using Ogham.Infrastructure.LlmAdapters;
using Ogham.Infrastructure.Persistence;
using Pgvector.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
// Environment variables and command-line arguments are added again after the local JSON file so
// they still override it; later sources win.
builder.Configuration
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.local.json"), optional: true, reloadOnChange: true)
    .AddEnvironmentVariables()
    .AddCommandLine(args);

// A missing section binds to a default OghamConfig. This one instance is later registered as a
// singleton, and the scoped client factories read it.
var config = builder.Configuration.GetSection(OghamConfig.SectionName).Get<OghamConfig>() ?? new OghamConfig();
var services = builder.Services;
// The comparison ignores case; any value other than "stdio" falls through to the HTTP setup.
if (config.Mcp.Transport.Equals("stdio", StringComparison.OrdinalIgnoreCase))
{
    // MCP over standard input/output only: no HTTP host, logs on standard error
    var stdio = Host.CreateApplicationBuilder(args);
    // Copies every source of the web builder, so the stdio host sees the local JSON file and the
    // command line too.
    stdio.Configuration.AddConfiguration(builder.Configuration);
    // A threshold of Trace sends every log level to standard error, which keeps standard output
    // free for the MCP messages.
    stdio.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
    AddOgham(stdio.Services, config).WithStdioServerTransport();
    var stdioHost = stdio.Build();
    // The schema must exist before tools run. This path registers no SetupService, so no admin key
    // is generated here.
    PrepareDatabase(stdioHost.Services);
    await stdioHost.RunAsync();
    // Ends the top-level program once the stdio host stops.
    return;
}
// Stateless keeps no MCP session between HTTP requests.
AddOgham(services, config).WithHttpTransport(o => o.Stateless = true);
// SetupService is registered only for the HTTP app; it is resolved after Build for the first-start
// check.
services.AddSingleton<SetupService>();

// Authentication: the bearer key when an Authorization header is present, else the console cookie
services.AddAuthentication("Ogham")
    .AddPolicyScheme("Ogham", null, o => o.ForwardDefaultSelector = ctx =>
        ctx.Request.Headers.ContainsKey("Authorization") ? "Bearer" : CookieAuthenticationDefaults.AuthenticationScheme)
    .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>("Bearer", null)
    .AddCookie(o =>
    {
        o.LoginPath = "/ui/login";
        // Answer turns the login redirect into a bare 401 and the access-denied redirect into a
        // 403 for /api and /mcp callers; other paths keep the redirect.
        o.Events.OnRedirectToLogin = ctx => Answer(ctx, StatusCodes.Status401Unauthorized);
        o.Events.OnRedirectToAccessDenied = ctx => Answer(ctx, StatusCodes.Status403Forbidden);
    });
// ScopeAuthorizationHandler decides each ScopeRequirement the policies below add.
services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationHandler, ScopeAuthorizationHandler>();
services.AddAuthorization(o =>
{
    // Each pair names a policy and the scope it demands; for example, "InsightsQuery" requires
    // "insights:query".
    foreach (var (policy, scope) in new[]
    {
        ("AdminScope", "admin"), ("EpisodesRead", "episodes:read"), ("EpisodesWrite", "episodes:write"),
        ("InsightsRead", "insights:read"), ("InsightsWrite", "insights:write"), ("InsightsQuery", "insights:query"),
        ("FeedbackWrite", "feedback:write"), ("TagsWrite", "tags:write"),
    })
        o.AddPolicy(policy, p => p.AddRequirements(new ScopeRequirement(scope)));
});

// REST surfaces, switched by Ogham:Host
services.AddControllers()
    .AddJsonOptions(o => o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower)))
    .ConfigureApplicationPartManager(m => m.FeatureProviders.Add(new HostSurfaceFilter(config.Host)));
services.AddHealthChecks();
services.AddOpenApi();

// Web console
if (config.Host.UI)
{
    services.AddRazorComponents().AddInteractiveServerComponents();
    services.AddMudServices();
    services.AddLocalization();
    services.AddCascadingAuthenticationState();
    // Replaces the default authorization result handler for every request; see UiRefusalHandler.
    services.AddSingleton<IAuthorizationMiddlewareResultHandler, UiRefusalHandler>();
    // The package assets (MudBlazor's css and js) are served from the build's manifest in every environment.
    builder.WebHost.UseStaticWebAssets();
}

if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls($"http://127.0.0.1:{config.Mcp.Port}");

var app = builder.Build();

// Runs before the first-start check and before any request is served.
PrepareDatabase(app.Services);

var setup = app.Services.GetRequiredService<SetupService>();
// When SetupService reports that setup is required, a new admin key is generated and written with
// a copy of every current setting. The key is then printed once to the console.
if (setup.IsSetupRequired())
{
    var key = SetupService.GenerateAdminKey();
    var path = await setup.WriteConfigAsync(new SetupConfig
    {
        AdminKey = key,
        DatabaseProvider = config.Database.Provider,
        DatabaseConnectionString = config.Database.ConnectionString,
        HostAgentApi = config.Host.AgentApi,
        HostAdminApi = config.Host.AdminApi,
        HostAgentMcp = config.Host.AgentMcp,
        HostAdminMcp = config.Host.AdminMcp,
        HostUI = config.Host.UI,
        McpTransport = config.Mcp.Transport,
        Port = config.Mcp.Port,
        LlmEnabled = config.Llm.Enabled,
        CompletionProvider = config.Llm.Provider,
        CompletionApiKey = config.Llm.ApiKey,
        CompletionModel = config.Llm.Model,
        CompletionBaseUrl = config.Llm.BaseUrl,
        EmbeddingProvider = config.Llm.EmbeddingProvider,
        EmbeddingApiKey = config.Llm.EmbeddingApiKey,
        EmbeddingModel = config.Llm.EmbeddingModel,
        EmbeddingBaseUrl = config.Llm.EmbeddingBaseUrl,
    });
    Console.WriteLine($"First start: an admin key was generated and stored in {path}");
    Console.WriteLine($"Admin key: {key}");
}

// Authentication runs before authorization so the scope policies see the principal chosen by the
// "Ogham" policy scheme.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
// The MCP endpoint exists only when at least one MCP surface is on. RequireAuthorization with no
// policy applies the default policy, which needs an authenticated user.
if (config.Host.AgentMcp || config.Host.AdminMcp)
    app.MapMcp("/mcp").RequireAuthorization();
app.MapOpenApi();

if (config.Host.UI)
{
    app.UseAntiforgery();
    app.MapStaticAssets();
    app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
    // The login form carries no antiforgery token.
    app.MapPost("/ui/do-login", async (HttpContext ctx, UiAuthService auth) =>
    {
        var form = await ctx.Request.ReadFormAsync();
        // UiAuthService checks the submitted apiKey field and returns null when the key is
        // refused.
        var principal = await auth.ValidateKeyAsync(form["apiKey"].ToString());
        // A refused key sends the browser back to the login page with error=1.
        if (principal is null) return Results.Redirect("/ui/login?error=1");
        // Signs in with the cookie scheme, so later /ui requests authenticate without a key.
        await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
        return Results.Redirect("/ui/episodes");
    }).DisableAntiforgery();
}

app.Run();

// Registers everything both hosts share and returns the MCP builder, so the caller chooses the
// stdio or HTTP transport.
static IMcpServerBuilder AddOgham(IServiceCollection services, OghamConfig config)
{
    services.AddSingleton(config);

    // Database
    if (config.Database.Provider.Equals("postgresql", StringComparison.OrdinalIgnoreCase))
    {
        // PostgreSQL uses pgvector. Resolving OghamDbContext forwards to the same scoped instance,
        // so each scope has one context whichever type is asked for.
        services.AddDbContext<PostgreSqlDbContext>(o => o.UseNpgsql(config.Database.ConnectionString, n => n.UseVector()));
        services.AddScoped<OghamDbContext>(sp => sp.GetRequiredService<PostgreSqlDbContext>());
    }
    else
    {
        // A relative Data Source is opened beside the executable, where the Help page names it
        var sqlite = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(config.Database.ConnectionString);
        // Path.Combine leaves an absolute path unchanged, while a relative one such as "ogham.db"
        // becomes BaseDirectory/ogham.db.
        sqlite.DataSource = Path.Combine(AppContext.BaseDirectory, sqlite.DataSource);
        services.AddDbContext<SqliteDbContext>(o => o.UseSqlite(sqlite.ConnectionString));
        services.AddScoped<OghamDbContext>(sp => sp.GetRequiredService<SqliteDbContext>());
    }
    // IOghamDb also resolves to that same scoped context.
    services.AddScoped<IOghamDb>(sp => sp.GetRequiredService<OghamDbContext>());

    // LLM and embedding clients, chosen per scope so settings changed at run time apply
    services.AddScoped<ILlmClient>(_ =>
    {
        // Runs once per scope and reads config.Llm each time. Disabled gives the no-op client,
        // "anthropic" in any case gives Anthropic, and any other provider gives the OpenAI client.
        // A blank BaseUrl becomes null; otherwise it is trimmed.
        var llm = config.Llm;
        if (!llm.Enabled) return new NoOpLlmClient();
        return llm.Provider.Equals("anthropic", StringComparison.OrdinalIgnoreCase)
            ? new AnthropicLlmClient(llm.ApiKey, llm.Model)
            : new OpenAiLlmClient(llm.ApiKey, llm.Model, string.IsNullOrWhiteSpace(llm.BaseUrl) ? null : llm.BaseUrl.Trim());
    });
    // When enabled, embeddings always use the OpenAI client whatever Provider says, with
    // EmbeddingBaseUrl passed as is.
    services.AddScoped<IEmbeddingClient>(_ => config.Llm.Enabled
        ? new OpenAiEmbeddingClient(config.Llm.EmbeddingApiKey, config.Llm.EmbeddingModel, config.Llm.EmbeddingBaseUrl)
        : new NoOpEmbeddingClient());
    services.AddScoped<ITranslationService, LlmTranslationService>();

    // Application services
    services.AddScoped<IEpisodeService, EpisodeService>();
    services.AddScoped<IInsightService, InsightService>();
    services.AddScoped<IFeedbackService, FeedbackService>();
    services.AddScoped<ITagService, TagService>();
    services.AddScoped<IPatService, PatService>();
    services.AddScoped<IQueryService, QueryService>();
    services.AddScoped<IQueryLogService, QueryLogService>();
    services.AddScoped<IContributorScoreService, ContributorScoreService>();
    services.AddScoped<IDistillationService, DistillationService>();
    services.AddScoped<IReindexService, ReindexService>();
    services.AddScoped<IGraphDataService, GraphDataService>();
    services.AddMemoryCache();
    services.AddHttpContextAccessor();
    services.AddScoped<UiAuthService>();
    services.AddSingleton<ISettingsWriterService, SettingsWriterService>();
    services.AddSingleton<UpdateService>();
    // Both hosted workers run in the stdio host and the HTTP app alike.
    services.AddHostedService<DistillationWorker>();
    services.AddHostedService<UpdateCheckWorker>();

    // MCP tools: the agent surface first, so its get_episode wins when both surfaces are on
    var mcp = services.AddMcpServer();
    // Each surface adds three tool classes; with both on, all six are registered.
    if (config.Host.AgentMcp)
        mcp.WithTools<EpisodeMcpTools>().WithTools<InsightMcpTools>().WithTools<QueryMcpTools>();
    if (config.Host.AdminMcp)
        mcp.WithTools<EpisodeAdminMcpTools>().WithTools<InsightAdminMcpTools>().WithTools<StatsImportExportMcpTools>();
    return mcp;
}

// The context is scoped, so a scope is created and disposed around it. SQLite applies migrations,
// while every other provider uses EnsureCreated, which creates the schema only when the database
// is absent.
static void PrepareDatabase(IServiceProvider provider)
{
    using var scope = provider.CreateScope();
    var db = scope.ServiceProvider.GetRequiredService<OghamDbContext>();
    if (db is SqliteDbContext) db.Database.Migrate();
    else db.Database.EnsureCreated();
}

// For example, an unauthenticated call to /api/insights gets a 401, while /ui/episodes is
// redirected to the login page.
static Task Answer(RedirectContext<CookieAuthenticationOptions> ctx, int status)
{
    var path = ctx.Request.Path;
    // StartsWithSegments matches whole segments, so "/apix" is not an API path.
    if (path.StartsWithSegments("/api") || path.StartsWithSegments("/mcp"))
        ctx.Response.StatusCode = status;
    else
        ctx.Response.Redirect(ctx.RedirectUri);
    return Task.CompletedTask;
}

/// <summary>
/// Keeps the agent and admin controllers only when their surface is switched on.
/// </summary>
sealed class HostSurfaceFilter(HostConfig host) : IApplicationFeatureProvider<ControllerFeature>
{
    public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
    {
        // ToList copies the list first, because controllers are removed while it is walked.
        foreach (var type in feature.Controllers.ToList())
        {
            var ns = type.Namespace ?? string.Empty;
            // Controllers whose namespace ends in ".Agent" or ".Admin" are dropped when their
            // surface is off; controllers in any other namespace are always kept.
            if ((!host.AgentApi && ns.EndsWith(".Agent")) || (!host.AdminApi && ns.EndsWith(".Admin")))
                feature.Controllers.Remove(type);
        }
    }
}

/// <summary>
/// Lets a signed-in console user without the page's policy reach the page, where the router shows
/// the refusal instead of a redirect to an access-denied page that does not exist.
/// </summary>
sealed class UiRefusalHandler : IAuthorizationMiddlewareResultHandler
{
    /// <summary>
    /// Handles every case the /ui rule below does not take.
    /// </summary>
    private readonly AuthorizationMiddlewareResultHandler _default = new();

    /// <summary>
    /// Only a forbidden result under /ui is let through to the page. An unauthenticated request
    /// still goes to the default handler, which raises the cookie challenge and the redirect to
    /// login.
    /// </summary>
    public Task HandleAsync(RequestDelegate next, HttpContext context, AuthorizationPolicy policy, PolicyAuthorizationResult result)
        => result.Forbidden && context.Request.Path.StartsWithSegments("/ui")
            ? next(context)
            : _default.HandleAsync(next, context, policy, result);
}

public partial class Program;
