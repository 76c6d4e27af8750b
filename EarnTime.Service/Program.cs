using EarnTime.Core;
using EarnTime.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Settings come from appsettings.json beside the program, then from the command line; the content
// root is the program's folder because a service is started with System32 as its working folder.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
// Under the Service Control Manager this reports start and stop to it; in a console it does nothing.
builder.Services.AddWindowsService(options => options.ServiceName = "EarnTime Agent");
using var host = builder.Build();

var log = new ConsoleAgentLogger();
var screen = new ConsoleScreen();
var agent = new AgentRunner(
    builder.Configuration["ApiUrl"] ?? throw new InvalidOperationException("ApiUrl is not set"),
    Ed25519.FromJwkX(builder.Configuration["GrantPublicKey"] ?? throw new InvalidOperationException("GrantPublicKey is not set")),
    new AgentStateStore(new DefaultAgentPaths().StateFile, StateProtector.ForCurrentPlatform()),
    SessionMonitor.ForCurrentPlatform(),
    log,
    screen,
    OperatingSystem.IsWindows() ? new OverlayPairingScreen(Environment.MachineName, log) : screen);

await host.StartAsync();
// Ctrl+C, SIGTERM and a service stop all arrive as ApplicationStopping; a revoked device returns by itself.
await agent.RunAsync(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
await host.StopAsync();
