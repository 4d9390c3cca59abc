/*
 * Source-generated LibraryImport declarations for user32, gdi32, shell32, kernel32 and ole32, with
 * sequential structs laid out as Windows defines them, for icons, the notification area, a
 * message-only window, popup menus, the foreground, power and COM. A few helpers wrap calls whose
 * setup is easy to get wrong: flashing a taskbar button, copying text into fixed buffers, idle
 * time and a window's process. The class is unsafe because several structs hold pointers and fixed
 * char buffers.
 */
using System.Runtime.InteropServices;

namespace Ralvotor.App.Services;

/// <summary>
/// The Win32 calls the shell pieces make: icons for the taskbar and the notification area, the
/// notification area itself, a window's DPI, and flashing a taskbar button.
/// </summary>
internal static unsafe partial class ShellNative
{
    /// <summary>BITMAPINFOHEADER; the field order is fixed by Windows.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        /// <summary>
        /// Windows reads biSize to tell which header version it was given, so it must be the size
        /// of this struct.
        /// </summary>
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
    }

    /// <summary>ICONINFO; fIcon is a BOOL.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IconInfo
    {
        /// <summary>
        /// Nonzero makes an icon, zero a cursor whose hotspot fields are then used.
        /// </summary>
        public int fIcon;
        public uint xHotspot;
        public uint yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [LibraryImport("gdi32.dll")]
    public static partial nint CreateBitmap(int width, int height, uint planes, uint bitCount, void* bits);

    /// <summary>
    /// Returns the bitmap handle and, through bits, the pixel memory Windows owns; DeleteObject
    /// frees both.
    /// </summary>
    [LibraryImport("gdi32.dll")]
    public static partial nint CreateDIBSection(nint hdc, BitmapInfoHeader* info, uint usage, out void* bits, nint section, uint offset);

    [LibraryImport("user32.dll")]
    public static partial nint CreateIconIndirect(IconInfo* info);

    /// <summary>
    /// Frees bitmaps made by CreateBitmap or CreateDIBSection; icons from CreateIconIndirect go to
    /// DestroyIcon instead.
    /// </summary>
    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DeleteObject(nint handle);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyIcon(nint icon);

    /// <summary>0 when the DPI cannot be read.</summary>
    [LibraryImport("user32.dll")]
    public static partial uint GetDpiForWindow(nint window);

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        /// <summary>
        /// Set to the struct's size before the call, as FlashTaskbarButton does.
        /// </summary>
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FlashWindowEx(ref FlashInfo info);

    /// <summary>Flashes the window's taskbar button until the window comes to the front.</summary>
    public static void FlashTaskbarButton(nint window)
    {
        // Tray flashes only the taskbar button, UntilForeground keeps it flashing until the window
        // comes to the front.
        const uint Tray = 0x2, UntilForeground = 0xC;
        var info = new FlashInfo { cbSize = (uint)sizeof(FlashInfo), hwnd = window, dwFlags = Tray | UntilForeground };
        // The result tells whether the window was active before, not whether flashing worked, so
        // it is not checked.
        FlashWindowEx(ref info);
    }

    // ----- the notification area -----------------------------------------

    /// <summary>NOTIFYICONDATAW, as far as version 4 reads it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        /// <summary>
        /// The size given here decides which version of the structure Windows reads.
        /// </summary>
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// The fixed buffers are inline in the struct; Put fills them with a terminated string.
        /// </summary>
        public fixed char szTip[128];
        public uint dwState;
        public uint dwStateMask;
        public fixed char szInfo[256];
        /// <summary>
        /// In the C structure this shares its place with the balloon timeout.
        /// </summary>
        public uint uVersion;
        public fixed char szInfoTitle[64];
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    public const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetVersion = 4;
    public const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifInfo = 0x10, NifShowTip = 0x80;

    [LibraryImport("shell32.dll", EntryPoint = "Shell_NotifyIconW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ShellNotifyIcon(uint message, ref NotifyIconData data);

    /// <summary>Copies text into one of the structure's fixed buffers, cut to fit.</summary>
    public static void Put(char* buffer, int size, string text)
    {
        // One place is kept for the terminator: with size 128 a 200-character text keeps 127
        // characters and puts '\0' at index 127; an empty text gives just the terminator.
        var length = Math.Min(text.Length, size - 1);
        // The span covers size characters, so a copy longer than the buffer would throw rather
        // than write past it.
        text.AsSpan(0, length).CopyTo(new Span<char>(buffer, size));
        buffer[length] = '\0';
    }

    // ----- a message-only window ---------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public struct WindowClass
    {
        public uint cbSize;
        public uint style;
        /// <summary>
        /// An unmanaged function pointer, so the window procedure must be a method callable from
        /// native code.
        /// </summary>
        public delegate* unmanaged<nint, uint, nint, nint, nint> lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public char* lpszMenuName;
        public char* lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// Returns the class atom, or 0 when registration fails.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "RegisterClassExW")]
    public static partial ushort RegisterClass(ref WindowClass windowClass);

    [LibraryImport("user32.dll", EntryPoint = "CreateWindowExW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint CreateWindow(uint extendedStyle, string className, string name, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyWindow(nint window);

    [LibraryImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static partial nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    [LibraryImport("user32.dll", EntryPoint = "RegisterWindowMessageW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial uint RegisterWindowMessage(string name);

    /// <summary>
    /// Passing 0 gives the handle of the running executable.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleHandleW")]
    public static partial nint GetModuleHandle(nint name);

    // ----- a popup menu -------------------------------------------------------

    [LibraryImport("user32.dll")]
    public static partial nint CreatePopupMenu();

    [LibraryImport("user32.dll", EntryPoint = "AppendMenuW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    /// <summary>
    /// With the flag that returns the command, the result is the chosen item's id, or 0 when the
    /// menu was dismissed.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint window, nint parameters);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyMenu(nint menu);

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetCursorPos(out Point point);

    // ----- the foreground and the user's last input --------------------------

    [LibraryImport("user32.dll")]
    public static partial nint GetForegroundWindow();

    /// <summary>
    /// Windows may refuse the foreground to a process that does not currently own it; the result
    /// says whether it was granted.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetForegroundWindow(nint window);

    /// <summary>Lets another process take the foreground; -1 (ASFW_ANY) lets any.</summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Returns the thread id; the process id comes back through the out parameter.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInput
    {
        public uint cbSize;
        public uint dwTime;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetLastInputInfo(ref LastInput info);

    /// <summary>Milliseconds since the user last typed or moved the mouse, or null when unknown.</summary>
    public static uint? SinceLastInput()
    {
        // GetLastInputInfo requires cbSize to be set first.
        var info = new LastInput { cbSize = (uint)sizeof(LastInput) };
        // The subtraction is unsigned, so it stays right when the 32-bit tick count wraps: dwTime
        // 4294967000 and a tick count of 200 give 496.
        return GetLastInputInfo(ref info) ? (uint)Environment.TickCount - info.dwTime : null;
    }

    /// <summary>The process that owns a window, or 0 when there is none.</summary>
    public static uint ProcessOf(nint window)
    {
        // A null window answers 0 without calling Windows.
        if (window == 0) return 0;
        GetWindowThreadProcessId(window, out uint process);
        return process;
    }

    // ----- power --------------------------------------------------------------

    [LibraryImport("kernel32.dll")]
    public static partial uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// Passed together they keep the system from sleeping until a later call passes EsContinuous
    /// alone.
    /// </summary>
    public const uint EsContinuous = 0x80000000, EsSystemRequired = 0x1;

    // ----- COM -------------------------------------------------------------------

    [LibraryImport("ole32.dll")]
    public static partial int CoCreateInstance(in Guid classId, nint outer, uint context, in Guid interfaceId, out nint instance);

    // ----- Open with -------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public struct OpenAsInfo
    {
        /// <summary>
        /// Points into a string's characters, which must stay fixed while SHOpenWithDialog runs.
        /// </summary>
        public char* pcszFile;
        public char* pcszClass;
        public uint oaifInFlags;
    }

    /// <summary>
    /// Returns an HRESULT; negative values are failures.
    /// </summary>
    [LibraryImport("shell32.dll")]
    public static partial int SHOpenWithDialog(nint owner, ref OpenAsInfo info);
}
