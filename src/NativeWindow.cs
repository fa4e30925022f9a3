/*
 * Declares the user32, gdi32, kernel32 and GDI+ entry points and structures that drive a layered,
 * click-through overlay window. Create registers a window class with the caller's procedure and
 * makes a hidden 1x1 topmost popup. Surface owns a memory DC holding a 32-bit top-down DIB. Its
 * bytes are written with CopyFrom and pushed to the window with Present, which also sets the
 * window's position, size and constant alpha. The internal constants are Win32 and GDI+ values for
 * callers handling messages, hit testing, window ownership, show commands and bitmap locking.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DorraVik;

/// <summary>
/// The Win32 and GDI+ calls behind DesktopOverlay's layered window: a tool window that never takes
/// focus, and a premultiplied 32-bit DIB that UpdateLayeredWindow presents.
/// </summary>
internal static class NativeWindow
{
    internal const uint WmDestroy = 0x0002;
    internal const uint WmMouseActivate = 0x0021;
    internal const uint WmNcHitTest = 0x0084;
    /// <summary>
    /// Returned from WM_NCHITTEST, this value makes Windows pass the hit to the window underneath.
    /// </summary>
    internal const int HtTransparent = -1;
    internal const uint PmRemove = 0x0001;
    /// <summary>
    /// With SetWindowLongPtrW, this index sets the window's owner, not a child-style parent.
    /// </summary>
    internal const int GwlpHwndParent = -8;
    internal const int ShowHidden = 0;
    /// <summary>
    /// Shows the window without activating it, so the window that has focus keeps it.
    /// </summary>
    internal const int ShowNoActivate = 4;
    internal const int ImageLockRead = 1;
    /// <summary>
    /// The GDI+ 32bpp ARGB format, so locked pixels are four bytes each.
    /// </summary>
    internal const int PixelFormat32bppArgb = 0x0026200A;
    private const uint WsPopup = 0x80000000;
    /// <summary>
    /// WS_EX_LAYERED is required for UpdateLayeredWindow. TRANSPARENT lets mouse input fall
    /// through, TOOLWINDOW keeps the window off the taskbar, NOACTIVATE stops clicks from focusing
    /// it, and TOPMOST keeps it above normal windows.
    /// </summary>
    private const uint WsExLayered = 0x00080000, WsExTransparent = 0x00000020, WsExToolWindow = 0x00000080,
        WsExNoActivate = 0x08000000, WsExTopmost = 0x00000008;
    /// <summary>
    /// Makes UpdateLayeredWindow use the blend function's alpha rather than a color key.
    /// </summary>
    private const uint UlwAlpha = 0x00000002;

    /// <summary>
    /// Matches WNDPROC. The delegate must stay referenced for as long as the window exists, because
    /// the marshaled function pointer does not keep it alive.
    /// </summary>
    internal delegate nint WindowCallback(nint window, uint message, nint w, nint l);
    /// <summary>
    /// Matches the EnumWindows callback; returning false stops the enumeration.
    /// </summary>
    internal delegate bool WindowVisitor(nint window, nint parameter);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Point { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Size { public int Width, Height; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Message
    {
        public nint Window;
        public uint Id;
        public nint W, L;
        public uint Time;
        public Point Cursor;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BitmapData
    {
        public uint Width, Height;
        public int Stride, PixelFormat;
        public nint Scan0, Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Size, Style;
        public WindowCallback Procedure;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? Menu;
        public string ClassName;
        public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, ImageSize;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ColorsUsed, ColorsImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Blend { public byte Operation, Flags, SourceAlpha, AlphaFormat; }

    [DllImport("user32.dll")] internal static extern bool EnumWindows(WindowVisitor visitor, nint parameter);
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetClassNameW(nint window, StringBuilder name, int length);
    [DllImport("user32.dll")] internal static extern nint DefWindowProcW(nint window, uint message, nint w, nint l);
    [DllImport("user32.dll")] internal static extern bool PeekMessageW(out Message message, nint window, uint first, uint last, uint remove);
    [DllImport("user32.dll")] internal static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll")] internal static extern nint DispatchMessageW(ref Message message);
    [DllImport("user32.dll")] internal static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool UnregisterClassW(string className, nint instance);
    [DllImport("user32.dll")] internal static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] internal static extern nint SetWindowLongPtrW(nint window, int index, nint value);
    [DllImport("user32.dll")] internal static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")] internal static extern bool ClientToScreen(nint window, ref Point point);
    [DllImport("user32.dll")] internal static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WindowClass windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style, int x, int y,
        int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll")]
    private static extern bool UpdateLayeredWindow(nint window, nint screen, ref Point position, ref Size size, nint source,
        ref Point sourcePosition, uint key, ref Blend blend, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern nint GetModuleHandleW(string? module);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BitmapHeader header, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint value);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdiplus.dll", ExactSpelling = true)]
    internal static extern int GdipBitmapLockBits(nint bitmap, ref Rect rect, int flags, int format, out BitmapData data);
    [DllImport("gdiplus.dll", ExactSpelling = true)]
    internal static extern int GdipBitmapUnlockBits(nint bitmap, ref BitmapData data);

    /// <summary>
    /// Registers the class and creates the hidden layered window. Returns zero on failure.
    /// </summary>
    internal static nint Create(string className, WindowCallback callback)
    {
        // A null module name yields the handle of the process's executable, which is used for both
        // the class and the window.
        var instance = GetModuleHandleW(null);
        var windowClass = new WindowClass
        {
            Size = (uint)Marshal.SizeOf<WindowClass>(), Procedure = callback, Instance = instance, ClassName = className
        };
        // RegisterClassExW returns a zero atom on failure, for example when the class name is
        // already registered in this process.
        if (RegisterClassExW(ref windowClass) == 0) return IntPtr.Zero;
        // Without WS_VISIBLE, the 1x1 popup stays hidden until ShowWindow is called;
        // UpdateLayeredWindow later moves and resizes it.
        return CreateWindowExW(WsExLayered | WsExTransparent | WsExToolWindow | WsExNoActivate | WsExTopmost,
            className, "DorraVik PTT", WsPopup, 0, 0, 1, 1, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
    }

    /// <summary>
    /// A top-down 32-bit DIB selected into its own memory DC. Pixels are premultiplied BGRA, as
    /// UpdateLayeredWindow expects.
    /// </summary>
    internal sealed class Surface : IDisposable
    {
        private nint _dc, _bitmap, _previous, _bits;
        internal int Width { get; }
        internal int Height { get; }

        /// <summary>
        /// On any allocation failure the partial handles are released before the exception is
        /// thrown, so a caller never holds a half-built surface.
        /// </summary>
        internal Surface(int width, int height)
        {
            Width = width;
            Height = height;
            // With Height negated, byte offset (y * Width + x) * 4 addresses pixel (x, y). 32-bit
            // rows need no padding, so the stride is exactly Width * 4.
            var header = new BitmapHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32
            };
            _dc = CreateCompatibleDC(IntPtr.Zero);
            // Usage 0 means RGB colors. _bits receives the pixel memory, which belongs to the
            // bitmap and is freed with it.
            _bitmap = CreateDIBSection(_dc, ref header, 0, out _bits, IntPtr.Zero, 0);
            if (_dc == IntPtr.Zero || _bitmap == IntPtr.Zero || _bits == IntPtr.Zero)
            {
                Dispose();
                throw new InvalidOperationException("PTT 位图创建失败");
            }
            // The previously selected object is kept so Dispose can select it again, because a
            // bitmap still selected into a DC must not be deleted.
            _previous = SelectObject(_dc, _bitmap);
        }

        /// <summary>
        /// pixels must hold at least Width * Height * 4 bytes, for example 240000 for 300 x 200.
        /// The checked product throws OverflowException instead of producing a wrong length.
        /// </summary>
        internal void CopyFrom(byte[] pixels) => Marshal.Copy(pixels, 0, _bits, checked(Width * Height * 4));

        internal byte[] CopyPixels()
        {
            // Returns a managed copy, so later writes to the DIB do not change it.
            var pixels = new byte[checked(Width * Height * 4)];
            Marshal.Copy(_bits, pixels, 0, pixels.Length);
            return pixels;
        }

        internal bool Present(nint window, int x, int y, byte alpha)
        {
            // The screen DC is released in finally even when UpdateLayeredWindow fails.
            var screen = GetDC(IntPtr.Zero);
            try
            {
                // The position is in screen coordinates, and the size also resizes the window to
                // match the surface.
                var position = new Point { X = x, Y = y };
                var size = new Size { Width = Width, Height = Height };
                // A zero source origin presents the whole bitmap from its top-left corner.
                var origin = new Point();
                // AC_SRC_OVER with AC_SRC_ALPHA: per-pixel alpha, scaled by the constant alpha.
                var blend = new Blend { SourceAlpha = alpha, AlphaFormat = 1 };
                // Returns false on failure. With alpha 255 each pixel's alpha is used as is; with
                // 128 every pixel becomes half as opaque.
                return UpdateLayeredWindow(window, screen, ref position, ref size, _dc, ref origin, 0, ref blend, UlwAlpha);
            }
            finally { ReleaseDC(IntPtr.Zero, screen); }
        }

        public void Dispose()
        {
            // Selects the original object back first, so the bitmap is free to be deleted.
            if (_dc != IntPtr.Zero && _previous != IntPtr.Zero) SelectObject(_dc, _previous);
            if (_bitmap != IntPtr.Zero) DeleteObject(_bitmap);
            if (_dc != IntPtr.Zero) DeleteDC(_dc);
            // Zeroing the handles makes a second Dispose call do nothing.
            _dc = _bitmap = _previous = _bits = IntPtr.Zero;
        }
    }
}
