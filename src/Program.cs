/*
 * Runs the agent as a Windows service: binds the Agent configuration section to AgentOptions,
 * registers the HTTP client factory plus the signed client and PowerShell executor as singletons,
 * and starts Worker.
 */
using WinUserSync.Agent;

IHost host = Host.CreateDefaultBuilder(args)
    .UseWindowsService(options =>
    {
        options.ServiceName = "WinUserSync.Agent";
    })
    .ConfigureServices((context, services) =>
    {
        services.AddOptions<AgentOptions>()
            .Bind(context.Configuration.GetSection("Agent"));

        services.AddHttpClient();
        services.AddSingleton<SignedAgentClient>();
        services.AddSingleton<PowerShellUserExecutor>();
        services.AddHostedService<Worker>();
    })
    .Build();

await host.RunAsync();
