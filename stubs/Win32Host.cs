// The stand-in's control surface for the host program and tests: drives the user32 stand-in
// (native/user32.c, loaded as user32.dll.so) through its StandIn* exports. Not Windows.
using System.Runtime.InteropServices;

namespace StandIn;

/// <summary>The last frame a layered window presented; Pixels are premultiplied BGRA rows, top-down.</summary>
public readonly record struct PresentedFrame(
    int X, int Y, int Width, int Height, int Alpha, bool Visible, int Count, byte[] Pixels);

public static class Win32Host
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint StandInCreateWindow(string className, string title, int processId, int x, int y,
        int width, int height);
    [DllImport("user32.dll")] private static extern void StandInSetForeground(nint window);
    [DllImport("user32.dll")] private static extern void StandInSetKey(int virtualKey, int down);
    [DllImport("user32.dll")]
    private static extern int StandInFrame(nint window, out int x, out int y, out int width, out int height,
        out int alpha, out int visible, [Out] byte[] pixels, int capacity);

    /// <summary>A visible window of any process; the foreground is left alone.</summary>
    public static nint CreateWindow(string className, string title, int processId, int x, int y, int width, int height) =>
        StandInCreateWindow(className, title, processId, x, y, width, height);

    public static void SetForeground(nint window) => StandInSetForeground(window);
    public static void SetKey(int virtualKey, bool down) => StandInSetKey(virtualKey, down ? 1 : 0);

    /// <summary>The window's last presented frame (Count 0 and no pixels if it never presented).</summary>
    public static PresentedFrame Frame(nint window)
    {
        var pixels = Array.Empty<byte>();
        while (true)
        {
            // The first call learns the size; repeat if another thread presented a new size meanwhile.
            var count = StandInFrame(window, out var x, out var y, out var width, out var height, out var alpha,
                out var visible, pixels, pixels.Length);
            if (width * height * 4 == pixels.Length)
                return new PresentedFrame(x, y, width, height, alpha, visible != 0, count, pixels);
            pixels = new byte[width * height * 4];
        }
    }
}
