/*
 * Shows the tunnel state from a View and sends commands through the shared ServiceSession when
 * buttons are clicked. Closing only hides the window unless AllowClose or the end-session hook has
 * set _allowClose, so the tray app keeps running. Win32 and DWM calls colour the title bar and set
 * its small icon once the handle exists, and EnsureHandle must run early so the end-session hook
 * is attached while the window is still hidden. A debug checkbox shows the tail of the service
 * log, refreshed every three seconds, and a button zips the log folder into a file the user picks.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GatedTunnel.Core.Ipc;
using Microsoft.Win32;

namespace GatedTunnel.Gui;

public partial class MainWindow : Window
{
    const int LogLines = 200;

    readonly ServiceSession _session;
    /// <summary>
    /// Ticks only while the debug checkbox is checked; Debug_Changed starts and stops it.
    /// </summary>
    readonly DispatcherTimer _logTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// While false, OnClosing cancels the close and hides the window instead.
    /// </summary>
    bool _allowClose;
    /// <summary>
    /// Last icon URI applied, so Render rebuilds the window icon only when the tone moves into or
    /// out of Good.
    /// </summary>
    string? _iconUri;
    /// <summary>
    /// Loaded on first need and reused for every later WM_SETICON.
    /// </summary>
    nint _smallIcon;

    public MainWindow(ServiceSession session)
    {
        _session = session;
        InitializeComponent();
        // Runs after every size change, for example when the log panel opens and the window grows.
        SizeChanged += (_, _) => KeepOnScreen();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        KeepTitleBarIconColoured();

        // Paint the title bar in the theme's colours where Windows supports it;
        // elsewhere the call fails quietly and the system default stays.
        if (TryFindResource("CaptionColor") is Color caption)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            SetCaptionColor(hwnd, DWMWA_CAPTION_COLOR, caption);
            if (TryFindResource("CaptionTextColor") is Color text)
            {
                SetCaptionColor(hwnd, DWMWA_TEXT_COLOR, text);
            }
        }
    }

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    static extern int GetSystemMetrics(int index);

    const int WM_SETICON = 0x80;
    const int ICON_SMALL = 0;
    const int SM_CXSMICON = 49;

    /// <summary>
    /// Gives the title bar its small icon from the app's .ico, unless the on and
    /// off window icons are the same.
    /// </summary>
    void KeepTitleBarIconColoured()
    {
        // When both resources name the same image, no separate small icon is set.
        if ((string)FindResource("WindowIconOn") == (string)FindResource("WindowIconOff"))
        {
            return;
        }
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before the window's handle exists there is nothing to send the icon to.
        if (hwnd == 0)
        {
            return;
        }
        if (_smallIcon == 0)
        {
            // Sized to the system small-icon width so it matches the title bar.
            _smallIcon = IconFactory.FromIcoResource("app.ico", GetSystemMetrics(SM_CXSMICON));
        }
        // Render calls this right after assigning Icon, so this small icon is applied after each
        // new window icon.
        _ = SendMessage(hwnd, WM_SETICON, ICON_SMALL, _smallIcon);
    }

    const int DWMWA_CAPTION_COLOR = 35;

    const int DWMWA_TEXT_COLOR = 36;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    static void SetCaptionColor(nint hwnd, int attribute, Color c)
    {
        // DWM takes a COLORREF with red in the low byte: R=0x20, G=0x40, B=0x80 gives 0x804020;
        // alpha is dropped.
        var bgr = c.R | (c.G << 8) | (c.B << 16);
        _ = DwmSetWindowAttribute(hwnd, attribute, ref bgr, sizeof(int));
    }

    /// <summary>
    /// Moves the window up when it grows past the bottom of the work area, but
    /// never above the work area's top.
    /// </summary>
    void KeepOnScreen()
    {
        // Maximized or minimized windows are left where they are.
        if (WindowState != WindowState.Normal)
        {
            return;
        }
        var area = SystemParameters.WorkArea;
        // Example: Top 600, height 500, work-area bottom 1040 gives overflow 60 and Top 540; Top
        // 100 with height 1200 gives overflow 260, and Max clamps Top to the area top.
        var overflow = (Top + ActualHeight) - area.Bottom;
        if (overflow > 0)
        {
            Top = Math.Max(area.Top, Top - overflow);
        }
    }

    /// <summary>
    /// Close should hide to the tray, not quit. Quitting calls AllowClose first.
    /// </summary>
    public void AllowClose() => _allowClose = true;

    /// <summary>
    /// Creates the handle while the window is still hidden, so the end-session
    /// hook is in place from the start.
    /// </summary>
    public void EnsureHandle()
    {
        var helper = new WindowInteropHelper(this);
        helper.EnsureHandle();
        // If no HwndSource is found for the handle, no hook is added.
        HwndSource.FromHwnd(helper.Handle)?.AddHook(EndSessionHook);
    }

    // Logging off or shutting down: agree to end the session and shut down even
    // while the window is hidden.
    const int WM_QUERYENDSESSION = 0x0011;

    const int WM_QUERYENDSESSION_ALLOW = 1;

    const int WM_ENDSESSION = 0x0016;

    nint EndSessionHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_QUERYENDSESSION)
        {
            // Set here so any close during the session end goes through instead of hiding.
            _allowClose = true;
            handled = true;
            // A nonzero result tells Windows this window does not block the logoff or shutdown.
            return WM_QUERYENDSESSION_ALLOW;
        }
        // A nonzero wParam means the session really is ending.
        if (msg == WM_ENDSESSION && wParam != 0)
        {
            _allowClose = true;
            Application.Current.Shutdown();
            handled = true;
        }
        return 0;
    }

    public void Render(View v)
    {
        StateDot.Fill = ToneBrush(v.Tone);
        StateText.Text = v.Headline;
        DetailText.Text = v.Detail;

        PrimaryButton.Content = v.PrimaryAction;
        PrimaryButton.IsEnabled = v.PrimaryEnabled;
        // The style depends on the exact text "Disconnect"; any other action label gets the filled
        // style.
        PrimaryButton.Style = FindResource(
            v.PrimaryAction == "Disconnect" ? "PrimaryOutlined" : "PrimaryFilled") as Style;

        // Only the Good tone counts as connected for the logo and icons.
        var connected = v.Tone == Tone.Good;
        Logo.Source = FindResource(connected ? "LogoOn" : "LogoOff") as ImageSource;

        var iconUri = FindResource(connected ? "WindowIconOn" : "WindowIconOff") as string;
        if (_iconUri != iconUri)
        {
            _iconUri = iconUri;
            // The resource string must parse as an absolute URI.
            Icon = BitmapFrame.Create(new Uri(iconUri!, UriKind.Absolute));
            KeepTitleBarIconColoured();
        }

        ErrorText.Text = v.Error ?? string.Empty;
        // Only null hides the error; an empty string leaves an empty visible line.
        ErrorText.Visibility = v.Error is null ? Visibility.Collapsed : Visibility.Visible;

        WarningText.Text = v.Warning ?? string.Empty;
        WarningPanel.Visibility = v.Warning is null ? Visibility.Collapsed : Visibility.Visible;
        ConnectAnywayButton.Visibility = v.ConnectAnyway ? Visibility.Visible : Visibility.Collapsed;

        EnrolPanel.Visibility = v.EnrolAction is null ? Visibility.Collapsed : Visibility.Visible;
        // The fallback label applies only while the panel is hidden.
        EnrolButton.Content = v.EnrolAction ?? "Enrol";

        ApplyUpdateButton.Visibility = v.UpdateReady ? Visibility.Visible : Visibility.Collapsed;
        ApplyUpdateButton.IsEnabled = v.CanApplyUpdate;

        FooterText.Text = v.Footer;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    Brush ToneBrush(Tone t) => (Brush)FindResource(t switch
    {
        Tone.Good    => "ToneGood",
        Tone.Busy    => "ToneBusy",
        Tone.Neutral => "ToneNeutral",
        _            => "ToneBad",
    });

    async void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Same mapping as the tray toggle: states other than Disconnected and Connected do
        // nothing.
        var state = _session.Status?.State;
        var command = state switch
        {
            TunnelState.Disconnected => Command.Connect,
            TunnelState.Connected   => Command.Disconnect,
            _ => (Command?)null,
        };
        if (command is { } cmd)
        {
            await _session.RunAsync(cmd);
        }
    }

    async void ConnectAnyway_Click(object sender, RoutedEventArgs e)
    {
        // Acts only from Disconnected. Any other state ignores the click.
        if (_session.Status?.State == TunnelState.Disconnected)
        {
            await _session.RunAsync(Command.Connect);
        }
    }

    async void Enrol_Click(object sender, RoutedEventArgs e)
        => await _session.RunAsync(Command.Enrol);

    async void ApplyUpdate_Click(object sender, RoutedEventArgs e)
        => await _session.RunAsync(Command.ApplyUpdate);

    void LogTimer_Tick(object? sender, EventArgs e) => LoadLog();

    void Debug_Changed(object? sender, RoutedEventArgs e)
    {
        if (DebugCheck.IsChecked == true)
        {
            LogPanel.Visibility = Visibility.Visible;
            LoadLog();
            // Removing before adding keeps one subscription however often the box is checked.
            _logTimer.Tick -= LogTimer_Tick;
            _logTimer.Tick += LogTimer_Tick;
            _logTimer.Start();
        }
        else
        {
            _logTimer.Stop();
            LogPanel.Visibility = Visibility.Collapsed;
            // Cleared text means the next LoadLog always refills the box, since it compares
            // against LogBox.Text.
            LogBox.Text = string.Empty;
            ExportResult.Text = string.Empty;
        }
    }

    void LoadLog()
    {
        var text = ServiceLog.Tail(ServiceLog.DefaultPath(), LogLines);
        // Unchanged text is skipped so the view isn't rescrolled on every tick.
        if (text == LogBox.Text)
        {
            return;
        }
        LogBox.Text = text;
        // Placed after layout, or it scrolls to the previous end.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, LogBox.ScrollToEnd);
    }

    void ExportLog_Click(object? sender, RoutedEventArgs e)
    {
        var logs = ServiceLog.LogsDir();
        if (!Directory.Exists(logs))
        {
            // With no logs folder there is nothing to export, so no dialog is shown.
            ExportResult.Text = "(no logs yet)";
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Export debug logs",
            FileName = ServiceLog.ExportZipName(DateTime.Now),
            DefaultExt = ".zip",
            Filter = "Zip archive (*.zip)|*.zip|All files (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Cancelling or closing the dialog leaves the previous result text as it was.
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            var n = ServiceLog.ExportZip(logs, dlg.FileName);
            // For example n=1 reads "Exported 1 log file." and n=3 reads "Exported 3 log files."
            ExportResult.Text = n == 0 ? "No log files to export." : $"Exported {n} log file{(n == 1 ? "" : "s")}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file and access errors are shown here; any other exception propagates from the
            // click handler.
            ExportResult.Text = "Export failed: " + ex.Message;
        }
    }
}
