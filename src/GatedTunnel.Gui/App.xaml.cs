using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GatedTunnel.Core.Ipc;

namespace GatedTunnel.Gui;

public partial class App : Application
{
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    const string InstanceMutexName = GatedTunnel.Core.Brand.InstanceMutex;
    const string ShowEventName = GatedTunnel.Core.Brand.ShowEvent;

    Mutex? _instance;
    EventWaitHandle? _show;

    ServiceSession? _session;
    MainWindow? _window;
    TrayIcon? _tray;
    DispatcherTimer? _poll;
    string? _otherVpn;
    bool _restarting;
    SelfRestart.Stamp? _ownStamp;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterApplicationRestart(string commandLine, int flags);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The mutex is requested already owned, so firstInstance is false only when another
        // process holds the name. The event is opened before that check so a second launch has
        // something to signal.
        _instance = new Mutex(true, InstanceMutexName, out var firstInstance);
        // Auto-reset means each Set wakes the waiting thread once. A Set with no one waiting stays
        // signalled until the next WaitOne.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        if (!firstInstance)
        {
            // A second launch should not pile up behind the first: hand the
            // request over and leave.
            _show.Set();
            Shutdown();
            return;
        }
        // Stamp of the binary this process was started from. Each poll compares it with the file
        // now on disk to notice that an upgrade replaced it.
        _ownStamp = SelfRestart.StampOf(Environment.ProcessPath);

        _session  = new ServiceSession();
        _tray     = new TrayIcon(ShowWindow, ToggleTunnel, Quit);
        _window   = new MainWindow(_session);
        _session.Changed += Render;

        // Ask Windows to relaunch the app when an installer closes it.
        RegisterApplicationRestart("", 0);
        // Quit sets AllowClose first, so the window actually closes instead of hiding to the tray.
        SessionEnding += (_, _) => Quit();

        _window.EnsureHandle();   // the end-session hook needs the handle, even while hidden

        if (!Array.Exists(e.Args, a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase)))
            ShowWindow();

        // WaitOne blocks on a background thread until this process is asked
        // to come forward.
        var show = _show;
        new Thread(() =>
        {
            // This loop never ends. IsBackground keeps it from holding the process open at exit.
            while (show.WaitOne())
            {
                // ShowWindow touches WPF objects, so it must run on the dispatcher thread, not
                // here.
                Dispatcher.BeginInvoke(ShowWindow);
            }
        })
        { IsBackground = true, Name = "show-request" }.Start();

        _poll = new DispatcherTimer(PollInterval, DispatcherPriority.Background,
            async (_, _) => await PollAsync(), Dispatcher);
        _poll.Start();
        // First poll runs at once rather than after the first 2 s tick.
        _ = PollAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _poll?.Stop();
        _tray?.Dispose();
        _instance?.Dispose();
        _show?.Dispose();
        base.OnExit(e);
    }

    async Task PollAsync()
    {
        if (_session is null)
        {
            return;
        }
        // Detection runs on the thread pool to keep the UI responsive. Only a change in its result
        // triggers Render here, since session changes reach Render through Changed.
        var other = await Task.Run(OtherVpn.DetectOnThisMachine);
        var changed = other != _otherVpn;
        _otherVpn = other;

        await _session.PollAsync();
        if (changed)
        {
            Render();
        }
        // A poll already awaiting when the timer stopped can still reach this check. _restarting
        // keeps that poll from launching a second copy.
        if (!_restarting
            && SelfRestart.Due(_ownStamp, SelfRestart.StampOf(Environment.ProcessPath),
                               Presenter.AppVersion, _session.Status, _session.Reachable))
        {
            RestartFromDisk();
        }
    }

    /// <summary>Relaunch from the binary the last upgrade left on disk.</summary>
    void RestartFromDisk()
    {
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            return;
        }
        _restarting = true;
        _poll?.Stop();
        // Read before quitting, while the window still reflects what the user chose.
        var oldWasToTray = _window is null || !_window.IsVisible;

        try
        {
            // Release the single-instance mutex first, or the new process sees a
            // running copy and immediately exits.
            _instance?.ReleaseMutex();
            _instance?.Dispose();
            _instance = null;
            var info = new ProcessStartInfo(exe)
            {
                UseShellExecute  = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // Keep the new GUI where the user left it rather than flashing the
            // window open after every upgrade.
            if (oldWasToTray)
            {
                info.ArgumentList.Add("--tray");
            }
            Process.Start(info);
        }
        catch (Exception ex)
            when (ex is Win32Exception or InvalidOperationException or IOException or ApplicationException)
        {
            // The new copy could not be started; keep this one running as it was: the
            // single-instance mutex taken back, and polling on, so a later poll can try again.
            _instance ??= new Mutex(true, InstanceMutexName, out _);
            _restarting = false;
            _poll?.Start();
            return;
        }
        // Reached only when Process.Start did not throw.
        Quit();
    }

    void Render()
    {
        if (_session is null || _tray is null)
        {
            return;
        }
        var view = Presenter.Describe(_session.Status, _session.Reachable, _session.Busy,
                                      DateTimeOffset.UtcNow, _session.Notice,
                                      _session.Updating, _otherVpn);
        _tray.Update(view);
        _window?.Render(view);
    }

    void ShowWindow()
    {
        if (_window is null)
        {
            return;
        }
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }
        _window.Activate();
    }

    /// <summary>
    /// Tray callback, hence async void. Any state other than Disconnected or Connected (for example one in
    /// transition) does nothing.
    /// </summary>
    async void ToggleTunnel()
    {
        var state = _session?.Status?.State;
        var command = state switch
        {
            TunnelState.Disconnected => Command.Connect,
            TunnelState.Connected   => Command.Disconnect,
            _ => (Command?)null,
        };
        if (command is { } cmd)
        {
            await _session!.RunAsync(cmd);
        }
    }

    void Quit()
    {
        _window?.AllowClose();
        Shutdown();
    }
}
