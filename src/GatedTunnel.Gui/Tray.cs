/*
 * Keeps one notification-area icon alive for the life of the app and turns clicks on it into the
 * three callbacks passed to the constructor. The constructor loads four state bitmaps at the size
 * the shell wants, creates a hidden window to receive shell callbacks, and adds the icon. Update
 * stores the latest text, tone and toggle state in fields, and every Notify call rebuilds the
 * shell data from those fields, so a re-add after an explorer restart shows the current state.
 * IconFactory turns packed PNG or ICO resources into HICONs that TrayIcon owns and destroys in
 * Dispose.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace GatedTunnel.Gui;

// A notify icon on a hidden window: one icon, one popup menu, nothing else.
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The shell identifies the icon by window handle plus this id, so add, modify and delete must
    /// all pass the same value to reach the same icon.
    /// </summary>
    private const uint IconId = 1;
    private const int WmTrayCallback = 0x0400 + 1; // WM_USER + 1
    /// <summary>
    /// Under version 4 these event codes arrive in the low word of lParam of the callback message,
    /// not as window messages of their own.
    /// </summary>
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_RBUTTONUP = 0x0205;
    private const int WM_CONTEXTMENU = 0x007B;
    private const int WM_NULL = 0x0000;
    /// <summary>
    /// Menu ids must be nonzero: TrackPopupMenuEx with TPM_RETURNCMD returns 0 when the menu is
    /// dismissed, and 0 matches no case in ShowMenu.
    /// </summary>
    private const int IdOpen = 1;
    private const int IdToggle = 2;
    private const int IdQuit = 3;

    // The size the shell asks for moves with the DPI. Ship a bitmap per size Windows
    // may ask for and pick the first one at least as large.
    private static readonly int[] TraySizes = [16, 20, 24, 32, 48, 64];

    private readonly Action _open;
    private readonly Action _toggle;
    private readonly Action _quit;
    private readonly HwndSource _window;
    /// <summary>
    /// Borrowed from _icons rather than owned, so it is never destroyed on its own.
    /// </summary>
    private nint _currentIcon;

    // Windows forgets the icon when explorer.exe restarts, and says so only as a
    // broadcast. Without re-adding on that one message, the tray icon is gone for good
    // while the app runs on.
    private readonly int _taskbarCreated;
    /// <summary>
    /// Indexed by casting a Tone, so the order neutral, good, busy, bad must match those integer
    /// values.
    /// </summary>
    private readonly nint[] _icons;

    /// <summary>
    /// These fields are the state every Notify call replays; _added is false until the shell
    /// accepts NIM_ADD, so Update does not modify an icon that does not exist.
    /// </summary>
    private string _tip = "VellaLio";
    private string _toggleText = "Connect";
    private bool _toggleEnabled;
    private bool _added;
    private bool _disposed;

    public TrayIcon(Action open, Action toggle, Action quit)
    {
        _open = open;
        _toggle = toggle;
        _quit = quit;
        // One size for all four bitmaps, fixed at construction from the DPI seen at that moment.
        var size = TraySize();
        _icons =
        [
            IconFactory.FromResource($"tray-neutral-{size}.png"),
            IconFactory.FromResource($"tray-good-{size}.png"),
            IconFactory.FromResource($"tray-busy-{size}.png"),
            IconFactory.FromResource($"tray-bad-{size}.png"),
        ];
        // A zero-sized popup window that is never shown exists only to own a handle the shell can
        // post callbacks to.
        var hidden = new HwndSourceParameters("VellaLio tray")
        {
            WindowStyle = unchecked((int)0x80000000 /* WS_POPUP */),
            Width = 0,
            Height = 0,
            PositionX = 0,
            PositionY = 0,
        };
        _window = new HwndSource(hidden);
        _window.AddHook(WndProc);
        // Registered by name, so every process that asks gets the same message number the shell
        // broadcasts.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        _currentIcon = _icons[(int)Tone.Neutral];
        Add();
    }

    public void Update(View v)
    {
        var tip = "VellaLio: " + v.Headline;
        // szTip holds 128 UTF-16 characters including the terminator, so 127 is the most text that
        // fits.
        _tip = tip.Length > 127 ? tip[..127] : tip;
        _currentIcon = _icons[(int)v.Tone];
        _toggleText = v.PrimaryAction;
        _toggleEnabled = v.PrimaryEnabled;
        if (_added)
        {
            Notify(NIM_MODIFY);
        }
    }

    /// <summary>
    /// Example: a small-icon width of 20 returns 20, 40 returns 48, and anything above 64 falls
    /// through to 64.
    /// </summary>
    private static int TraySize()
    {
        var wanted = GetSystemMetrics(SM_CXSMICON);
        foreach (var s in TraySizes)
        {
            if (s >= wanted)
            {
                return s;
            }
        }
        return TraySizes[^1];
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        AppendMenuW(menu, MF_STRING, IdOpen, "Open GatedTunnel");
        SetMenuDefaultItem(menu, IdOpen, false);
        AppendMenuW(menu, MF_STRING | (_toggleEnabled ? 0 : MF_GRAYED), IdToggle, _toggleText);
        AppendMenuW(menu, MF_SEPARATOR, 0, null);
        AppendMenuW(menu, MF_STRING, IdQuit, "Quit");
        GetCursorPos(out var p);
        // Required or the menu does not dismiss when the user clicks elsewhere
        // (documented Shell behaviour for notification area menus).
        SetForegroundWindow(_window.Handle);
        // With TPM_RETURNCMD the chosen id comes back as the return value instead of a WM_COMMAND,
        // so the hidden window needs no command handling.
        var cmd = TrackPopupMenuEx(menu, TPM_RIGHTBUTTON | TPM_RETURNCMD | TPM_NONOTIFY, p.X, p.Y, _window.Handle, 0);
        // Posting a null message after the menu closes is the documented pairing with
        // SetForegroundWindow so the next popup also behaves.
        PostMessage(_window.Handle, WM_NULL, 0, 0);
        // The menu is freed before any callback runs, so a callback such as quit that disposes
        // this object leaves no menu behind.
        DestroyMenu(menu);
        switch (cmd)
        {
            case IdOpen: _open(); break;
            case IdToggle: _toggle(); break;
            case IdQuit: _quit(); break;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The icon is deleted before the window goes, because deletion is addressed by this
        // window's handle.
        if (_added)
        {
            Notify(NIM_DELETE);
            _added = false;
        }
        _window.RemoveHook(WndProc);
        _window.Dispose();
        // Icons go last, after the shell no longer refers to any of them.
        foreach (var icon in _icons)
        {
            DestroyIcon(icon);
        }
    }

    /// <summary>
    /// NIM_SETVERSION is sent only after a successful add; if the add fails, a later TaskbarCreated
    /// broadcast retries it.
    /// </summary>
    private void Add()
    {
        if (Notify(NIM_ADD))
        {
            _added = true;
            Notify(NIM_SETVERSION);
        }
    }

    private bool Notify(uint message)
    {
        // The whole structure is rebuilt from the current fields each time, so add, modify and
        // re-add all carry the same icon, tip and callback.
        var data = new NOTIFYICONDATAW
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = _window.Handle,
            uID = IconId,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP,
            uCallbackMessage = WmTrayCallback,
            hIcon = _currentIcon,
            szTip = _tip,
            uVersion = 4, // NOTIFYICON_VERSION_4
        };
        return Shell_NotifyIconW(message, ref data);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmTrayCallback)
        {
            // Only the low word is taken; under version 4 the high word carries the icon id, not
            // the event.
            var evt = lParam.ToInt64() & 0xFFFF;
            if (evt == WM_LBUTTONDBLCLK)
            {
                _open();
                handled = true;
            }
            else if (evt == WM_RBUTTONUP || evt == WM_CONTEXTMENU)
            {
                ShowMenu();
                handled = true;
            }
        }
        else if (msg == _taskbarCreated && !_disposed)
        {
            // The shell has already dropped the icon, so _added is cleared to force a fresh
            // NIM_ADD instead of a modify.
            _added = false;
            Add();
        }
        // Every message is returned to the default path unless handled was set above.
        return 0;
    }

    /// <summary>
    /// Win32 constant values for the shell, menu and metrics calls below.
    /// </summary>
    private const uint NIM_ADD = 0;
    private const uint NIM_MODIFY = 1;
    private const uint NIM_DELETE = 2;
    private const uint NIM_SETVERSION = 4;
    private const uint NIF_MESSAGE = 1;
    private const uint NIF_ICON = 2;
    private const uint NIF_TIP = 4;
    private const uint NIF_SHOWTIP = 128;
    private const int SM_CXSMICON = 49;
    private const uint MF_STRING = 0;
    private const uint MF_GRAYED = 1;
    private const uint MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 2;
    private const uint TPM_RETURNCMD = 256;
    private const uint TPM_NONOTIFY = 128;

    /// <summary>
    /// Field order and fixed string lengths follow the shell's layout; cbSize taken from this
    /// struct tells the shell which fields are present, so unused balloon fields still have to
    /// stay.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint menu, uint flags, int id, string? item);

    [DllImport("user32.dll")]
    private static extern bool SetMenuDefaultItem(nint menu, int item, bool byPosition);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint lptpm);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);
}

internal static class IconFactory
{
    // Picks the frame closest to the size Windows wants, so no frame is scaled twice.
    public static nint FromIcoResource(string name, int size)
    {
        // The relative pack URI resolves to the assets folder compiled into the assembly named by
        // Brand.GuiAssembly; a missing resource throws instead of yielding an empty icon.
        var stream = System.Windows.Application.GetResourceStream(
            new Uri("/" + GatedTunnel.Core.Brand.GuiAssembly + ";component/assets/" + name, UriKind.Relative))
            ?? throw new InvalidOperationException("missing icon resource: " + name);
        using var s = stream.Stream;
        var decoder = new IconBitmapDecoder(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Ties keep the earlier frame; with frames 16, 32 and 48 and a wanted size of 20, 16 wins
        // at a distance of 4.
        var best = decoder.Frames[0];
        foreach (var f in decoder.Frames)
        {
            if (Math.Abs(f.PixelWidth - size) < Math.Abs(best.PixelWidth - size))
            {
                best = f;
            }
        }
        return FromBitmap(best);
    }

    public static nint FromResource(string name)
    {
        var stream = System.Windows.Application.GetResourceStream(
            new Uri("/" + GatedTunnel.Core.Brand.GuiAssembly + ";component/assets/" + name, UriKind.Relative))
            ?? throw new InvalidOperationException("missing tray resource: " + name);
        using var s = stream.Stream;
        var decoder = BitmapDecoder.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Only the first frame is used, so each PNG is expected to be drawn at the exact size
        // named in the file.
        return FromBitmap(decoder.Frames[0]);
    }

    private static nint FromBitmap(BitmapSource src)
    {
        // Example: a 24-pixel square gives a stride of 96 bytes and 2304 bytes of pixels, four per
        // pixel in B, G, R, A order.
        var bgra = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var w = bgra.PixelWidth;
        var h = bgra.PixelHeight;
        var stride = w * 4;
        var pixels = new byte[stride * h];
        bgra.CopyPixels(pixels, stride, 0);

        // 40 is the size of the header part of the struct; the negative height makes row 0 of the
        // copied pixels the top row.
        var bmi = new BITMAPINFO
        {
            biSize = 40,
            biWidth = w,
            biHeight = -h, // top-down
            biPlanes = 1,
            biBitCount = 32,
            biCompression = 0, // BI_RGB
        };
        // CreateDIBSection hands back a pointer to the DIB's own pixel memory, which the copy
        // below fills.
        var colorBitmap = CreateDIBSection(nint.Zero, ref bmi, 0, out var bits, 0, 0);
        if (colorBitmap == 0)
        {
            throw new InvalidOperationException("CreateDIBSection failed");
        }
        Marshal.Copy(pixels, 0, bits, pixels.Length);
        // A 32bpp DIB ignores the AND mask, but it must exist and channel order is BGRA;
        // the converted format gives that and the PNG carries its own alpha.
        var mask = CreateBitmap(w, h, 1, 1, nint.Zero);
        try
        {
            // fIcon true makes an icon rather than a cursor, so the hotspot fields stay zero.
            var info = new ICONINFO { fIcon = true, hbmMask = mask, hbmColor = colorBitmap };
            var icon = CreateIconIndirect(ref info);
            if (icon == 0)
            {
                throw new InvalidOperationException("CreateIconIndirect failed");
            }
            return icon;
        }
        finally
        {
            // CreateIconIndirect copies both bitmaps into the icon, so they are released here on
            // success and failure alike; the returned HICON belongs to the caller.
            DeleteObject(mask);
            DeleteObject(colorBitmap);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFO
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
        /// <summary>
        /// The one uint after the header fills the first color table slot, which a 32bpp BI_RGB
        /// bitmap does not use.
        /// </summary>
        public uint bmiColors;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFO bmi, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, nint bits);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint h);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CreateIconIndirect(ref ICONINFO info);
}
