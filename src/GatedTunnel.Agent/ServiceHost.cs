using System.Diagnostics;
using GatedTunnel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>How Program.cs joins the service's parts on a data directory.</summary>
public static class ServiceHost
{
    public static HostApplicationBuilder Create(string[] args, string dataDir)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = Brand.ServiceName);
        if (OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
            builder.Services.AddSingleton<IHostLifetime, SessionLifetime>();
        builder.Logging.AddProvider(new FileLoggerProvider(Path.Combine(DataDir.Logs(dataDir), "service.log")));

        // No host is built in: the machine API's base URLs come from the setting alone.
        var hosts = builder.Configuration.GetSection("MachineApi:Hosts").Get<string[]>() ?? [];
        var singBox = DataDir.SingBoxExe(dataDir);
        var installer = new MsiInstaller();

        var services = builder.Services;
        services.AddSingleton<IMachineApi>(new MachineApi(hosts));
        services.AddSingleton<ISingBoxRunner>(sp => new SingBoxRunner(singBox, sp.GetRequiredService<ILogger<SingBoxRunner>>()));
        services.AddSingleton(sp => new TunnelManager(
            sp.GetRequiredService<IMachineApi>(), new CredentialStore(dataDir), new ProfileStore(dataDir, new SingBoxChecker(singBox)),
            sp.GetRequiredService<ISingBoxRunner>(), dataDir, sp.GetRequiredService<ILogger<TunnelManager>>(),
            selectorApi: (port, secret) => new ClashApi(port, secret),
            platform: OperatingSystem.IsMacOS() ? new MacTunnelPlatform() : null));
        services.AddSingleton(sp =>
        {
            var updater = new Updater(sp.GetRequiredService<IMachineApi>(), dataDir, installer, installer,
                Authenticode.TrustedIdentity(Environment.ProcessPath), ServiceInfo.Version,
                sp.GetRequiredService<ILogger<Updater>>(), guiSessions: GuiSessions);
            sp.GetRequiredService<TunnelManager>().Updates = updater;
            return updater;
        });
        services.AddSingleton(new UpdaterOptions());
        services.AddHostedService(sp => new TunnelWorker(new TunnelWorker.Settings(dataDir), sp.GetRequiredService<TunnelManager>(),
            sp.GetRequiredService<ILogger<TunnelWorker>>(), OperatingSystem.IsWindows() ? new GuiRelaunch() : null));
        services.AddHostedService<UpdateWorker>();
        services.AddHostedService(sp => new LogSweeper(DataDir.Logs(dataDir), sp.GetRequiredService<ILogger<LogSweeper>>()));
        services.AddHostedService<PipeServer>();
        return builder;
    }

    /// <summary>The sessions the GUI runs in: the session ids of processes named Brand.GuiAssembly.</summary>
    private static int[] GuiSessions()
    {
        var processes = Process.GetProcessesByName(Brand.GuiAssembly);
        try { return processes.Select(p => p.SessionId).Distinct().ToArray(); }
        finally { foreach (var p in processes) p.Dispose(); }
    }
}
