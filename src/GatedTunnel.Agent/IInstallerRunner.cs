namespace GatedTunnel.Agent;

/// <summary>Hands a verified installer to Windows Installer and reports its exit code.</summary>
public interface IInstallerRunner
{
    /// <summary>
    /// Updater passes CancellationToken.None and does not await this. A non-zero code or a failure
    /// to start returns the update to Staged.
    /// </summary>
    Task<int> RunAsync(string msiPath, string logPath, CancellationToken ct);
}
