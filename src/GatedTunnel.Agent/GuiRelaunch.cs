using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using GatedTunnel.Core;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>
/// After an update, starts the GUI again with <c>--tray</c> in each session the relaunch marker
/// lists, as that session's user on its interactive desktop. Windows only.
/// </summary>
public sealed class GuiRelaunch : IPostUpdateRelaunch
{
    public void RelaunchIfMarked(string dataDir, ILogger log)
    {
        if (!OperatingSystem.IsWindows()) return;
        var sessions = RelaunchMarker.TakeMarker(dataDir);
        if (sessions.Length == 0) return;
        var exe = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, Brand.GuiExe);
        foreach (var session in sessions)
        {
            try
            {
                var pid = StartAsUser((uint)session, exe);
                log.LogInformation("relaunched the GUI in session {Session} (pid {Pid})", session, pid);
            }
            catch (Win32Exception ex)
            {
                log.LogWarning("could not relaunch the GUI in session {Session}: {Error}", session, ex.Message);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    static uint StartAsUser(uint session, string exe)
    {
        if (!WTSQueryUserToken(session, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        var environment = nint.Zero;
        try
        {
            if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var startup = new STARTUPINFOW { cb = Marshal.SizeOf<STARTUPINFOW>(), lpDesktop = @"winsta0\default" };
            var commandLine = new StringBuilder($"\"{exe}\" --tray");
            if (!CreateProcessAsUserW(token, exe, commandLine, 0, 0, false, CREATE_UNICODE_ENVIRONMENT, environment,
                    Path.GetDirectoryName(exe), ref startup, out var info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
            return info.dwProcessId;
        }
        finally
        {
            if (environment != 0) DestroyEnvironmentBlock(environment);
            CloseHandle(token);
        }
    }

    const uint CREATE_UNICODE_ENVIRONMENT = 0x400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFOW
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public uint dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUserW(nint token, string? application, StringBuilder commandLine, nint processAttributes,
        nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory,
        ref STARTUPINFOW startup, out PROCESS_INFORMATION info);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);
}
