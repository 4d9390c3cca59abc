using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Ralvotor.Core;

namespace Ralvotor.App.Services;

/// <summary>
/// Ralvotor in the notification area: its face, with how many tasks wait on it; a tooltip; a menu
/// to open Ralvotor, its settings or to quit; and the notices, whose click brings a task forward.
/// </summary>
internal sealed unsafe class TrayIcon : IDisposable
{
    private const uint Callback = 0x8001;                 // WM_APP + 1
    private const uint LeftUp = 0x0202, ContextMenu = 0x007B, Select = 0x0400, KeySelect = 0x0401, NoticeClick = 0x0405;
    private const uint ShowItem = 1, SettingsItem = 2, QuitItem = 3;
    private static readonly Dictionary<nint, TrayIcon> Icons = [];
    private static readonly uint TaskbarCreated = ShellNative.RegisterWindowMessage("TaskbarCreated");

    private readonly DispatcherQueue dispatcher;
    private readonly nint window;
    private nint icon;
    private string tip = "Ralvotor";
    private string badge = "";

    public TrayIcon(DispatcherQueue dispatcher)
    {
        this.dispatcher = dispatcher;
        window = CreateWindow();
        Icons[window] = this;
        icon = ShellIcons.Face(32, ShellIcons.TaskbarIsLight(), badge);
        Add();
    }

    public event Action? ShowRequested;
    public event Action? SettingsRequested;
    public event Action? QuitRequested;
    public event Action? NoticeClicked;

    public string Tip
    {
        get => tip;
        set { tip = value; Change(ShellNative.NifTip | ShellNative.NifShowTip); }
    }

    /// <summary>The text on the face's badge; empty for none.</summary>
    public string Badge
    {
        get => badge;
        set
        {
            if (value == badge) return;
            badge = value;
            nint old = icon;
            icon = ShellIcons.Face(32, ShellIcons.TaskbarIsLight(), badge);
            Change(ShellNative.NifIcon);
            if (old != 0) ShellNative.DestroyIcon(old);
        }
    }

    /// <summary>A notice from the notification area.</summary>
    public void Notify(string title, string body)
    {
        var data = Data(ShellNative.NifInfo);
        ShellNative.Put(data.szInfoTitle, 64, title);
        ShellNative.Put(data.szInfo, 256, body);
        ShellNative.ShellNotifyIcon(ShellNative.NimModify, ref data);
    }

    public void Dispose()
    {
        var data = Data(0);
        ShellNative.ShellNotifyIcon(ShellNative.NimDelete, ref data);
        if (icon != 0) ShellNative.DestroyIcon(icon);
        icon = 0;
        Icons.Remove(window);
        ShellNative.DestroyWindow(window);
    }

    private void Add()
    {
        var data = Data(ShellNative.NifMessage | ShellNative.NifIcon | ShellNative.NifTip | ShellNative.NifShowTip);
        if (!ShellNative.ShellNotifyIcon(ShellNative.NimAdd, ref data))
        {
            Log.Write("tray: the icon was not added");
            return;
        }
        data.uVersion = 4;
        ShellNative.ShellNotifyIcon(ShellNative.NimSetVersion, ref data);
    }

    private void Change(uint flags)
    {
        var data = Data(flags);
        ShellNative.ShellNotifyIcon(ShellNative.NimModify, ref data);
    }

    private ShellNative.NotifyIconData Data(uint flags)
    {
        var data = new ShellNative.NotifyIconData
        {
            cbSize = (uint)sizeof(ShellNative.NotifyIconData),
            hWnd = window,
            uID = 1,
            uFlags = flags,
            uCallbackMessage = Callback,
            hIcon = icon,
        };
        ShellNative.Put(data.szTip, 128, tip);
        return data;
    }

    private void Raise(Action? action) => dispatcher.TryEnqueue(() => UiErrors.Guarded(() => action?.Invoke()));

    private void Menu()
    {
        nint menu = ShellNative.CreatePopupMenu();
        ShellNative.AppendMenu(menu, 0, ShowItem, Loc.L("打开 Ralvotor", "Open Ralvotor"));
        ShellNative.AppendMenu(menu, 0, SettingsItem, Loc.L("设置…", "Settings…"));
        ShellNative.AppendMenu(menu, 0x800, 0, null);   // a separator
        ShellNative.AppendMenu(menu, 0, QuitItem, Loc.L("退出 Ralvotor", "Quit Ralvotor"));
        ShellNative.GetCursorPos(out var at);
        // The menu closes when clicked elsewhere only if its window is in front.
        ShellNative.SetForegroundWindow(window);
        int chosen = ShellNative.TrackPopupMenuEx(menu, 0x100 | 0x2, at.X, at.Y, window, 0);   // return the command, right button
        ShellNative.DestroyMenu(menu);
        Raise(chosen switch
        {
            (int)ShowItem => ShowRequested,
            (int)SettingsItem => SettingsRequested,
            (int)QuitItem => QuitRequested,
            _ => null,
        });
    }

    private static nint CreateWindow()
    {
        const string name = "RalvotorTray";
        fixed (char* className = name)
        {
            var windowClass = new ShellNative.WindowClass
            {
                cbSize = (uint)sizeof(ShellNative.WindowClass),
                lpfnWndProc = &Receive,
                hInstance = ShellNative.GetModuleHandle(0),
                lpszClassName = className,
            };
            ShellNative.RegisterClass(ref windowClass);   // a second registration fails harmlessly
        }
        return ShellNative.CreateWindow(0, name, name, 0, 0, 0, 0, 0, 0, 0, ShellNative.GetModuleHandle(0), 0);
    }

    [UnmanagedCallersOnly]
    private static nint Receive(nint window, uint message, nint wParam, nint lParam)
    {
        if (Icons.TryGetValue(window, out var tray))
        {
            if (message == Callback)
            {
                switch ((uint)(lParam & 0xFFFF))
                {
                    case LeftUp or Select or KeySelect: tray.Raise(tray.ShowRequested); break;
                    case ContextMenu: UiErrors.Guarded(tray.Menu); break;
                    case NoticeClick: tray.Raise(tray.NoticeClicked); break;
                }
                return 0;
            }
            // Explorer restarted: the icon has to be added again.
            if (message == TaskbarCreated && TaskbarCreated != 0) tray.Add();
        }
        return ShellNative.DefWindowProc(window, message, wParam, lParam);
    }
}
