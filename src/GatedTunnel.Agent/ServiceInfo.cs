namespace GatedTunnel.Agent;

/// <summary>This service build, as the status reports it and the updater compares it.</summary>
public static class ServiceInfo
{
    /// <summary>Major.Minor.Build of this assembly, the same form as the GUI's AppVersion.</summary>
    public static string Version { get; } =
        typeof(ServiceInfo).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
