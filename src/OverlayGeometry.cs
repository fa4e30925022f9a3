namespace DorraVik;

/// <summary>
/// Places the overlay panel in the game window's client area and dims it under the cursor.
/// </summary>
internal static class OverlayGeometry
{
    /// <summary>
    /// The anchor names a vertical edge (top, middle, bottom) and a horizontal one (left, center,
    /// right), as "top-center". The offsets push the panel inward from left and top edges, outward
    /// from right and bottom ones, and the panel is then kept inside the client area.
    /// </summary>
    internal static (int X, int Y) Locate(string? anchor, int width, int height, int clientWidth, int clientHeight,
        int screenX, int screenY)
    {
        var parts = (anchor ?? "").Split('-');
        var vertical = parts[0];
        var horizontal = parts.Length > 1 ? parts[1] : "center";
        int x = horizontal switch
        {
            "left" => screenX,
            "right" => clientWidth - width - screenX,
            _ => (clientWidth - width) / 2 + screenX
        };
        int y = vertical switch
        {
            "middle" or "center" => (clientHeight - height) / 2 + screenY,
            "bottom" => clientHeight - height - screenY,
            _ => screenY
        };
        return (Math.Clamp(x, 0, Math.Max(0, clientWidth - width)), Math.Clamp(y, 0, Math.Max(0, clientHeight - height)));
    }

    /// <summary>
    /// The panel fades to 0.2 while the cursor is over it, so the game beneath stays readable.
    /// </summary>
    internal static double CursorOpacity(int cursorX, int cursorY, int x, int y, int width, int height) =>
        cursorX >= x && cursorX < x + width && cursorY >= y && cursorY < y + height ? 0.2 : 1;
}

/// <summary>
/// One animated value that eases exponentially toward its target; seconds is the time constant.
/// </summary>
internal sealed class OverlayMotion
{
    private double _value, _time;
    private bool _started;

    internal double MoveTo(double target, double now, double seconds)
    {
        // The first call starts at the target, so the panel does not slide in from zero at start.
        if (!_started) return Snap(target, now);
        double elapsed = Math.Max(0, now - _time);
        _time = now;
        _value += (target - _value) * (1 - Math.Exp(-elapsed / seconds));
        if (Math.Abs(target - _value) < 0.001) _value = target;
        return _value;
    }

    internal double Snap(double value, double now)
    {
        _started = true;
        _value = value;
        _time = now;
        return value;
    }
}
