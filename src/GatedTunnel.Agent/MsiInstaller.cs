using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace GatedTunnel.Agent;

/// <summary>
/// The Windows Installer side of an update: what a package says about itself, and handing it to
/// msiexec.
/// </summary>
public sealed class MsiInstaller : IInstallerVerifier, IInstallerRunner
{
    public Authenticode.Result Signature(string path) => Authenticode.Check(path);

    /// <summary>The package's ProductVersion property, read without regard to what is installed.</summary>
    public string ProductVersion(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("only Windows reads a Windows Installer package");
        var rc = MsiOpenPackageEx(path, MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE, out var package);
        if (rc != 0) throw new IOException($"MsiOpenPackageEx failed with {rc} for {path}");
        try
        {
            var size = 64u;
            var value = new StringBuilder((int)size);
            rc = MsiGetProductProperty(package, "ProductVersion", value, ref size);
            if (rc == ERROR_MORE_DATA)
            {
                value = new StringBuilder((int)++size);
                rc = MsiGetProductProperty(package, "ProductVersion", value, ref size);
            }
            if (rc != 0) throw new IOException($"MsiGetProductProperty failed with {rc} for {path}");
            return value.ToString();
        }
        finally { MsiCloseHandle(package); }
    }

    /// <summary><c>msiexec /i msi /qn /norestart /l*v log</c>, and its exit code.</summary>
    public async Task<int> RunAsync(string msiPath, string logPath, CancellationToken ct)
    {
        var start = new ProcessStartInfo("msiexec") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "/i", msiPath, "/qn", "/norestart", "/l*v", logPath }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("msiexec did not start");
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return process.ExitCode;
    }

    const uint MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE = 1;
    const uint ERROR_MORE_DATA = 234;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    static extern uint MsiOpenPackageEx(string packagePath, uint options, out nint product);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    static extern uint MsiGetProductProperty(nint product, string property, StringBuilder value, ref uint size);

    [DllImport("msi.dll")]
    [SupportedOSPlatform("windows")]
    static extern uint MsiCloseHandle(nint handle);
}
