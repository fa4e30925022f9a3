/*
 * Runs one desktop overlay session in which a window thread owns a layered Win32 window attached
 * to this process's Unity window, and a raster thread renders card bitmaps on request. Each tick
 * of the window thread reads the theme, rating and delta, eases position and opacity, and posts a
 * Request only when a rendered input changed. The raster thread takes the latest request, renders
 * it into pooled Pixels and swaps them into a single ready slot. The window thread then copies
 * ready pixels into its Surface under SurfaceGate and presents it. During gameplay the session
 * goes dormant, hiding the window and dropping pending work.
 */
using System.Text;
using System.Buffers;
using UnityEngine;

namespace DorraVik;

internal static class DesktopOverlay
{
    /// <summary>
    /// Gate guards only the _session slot; Start and Stop swap it under the lock, so at most one
    /// session is registered at a time.
    /// </summary>
    private static readonly object Gate = new();
    private static Session? _session;
    internal static Session? Active { get { lock (Gate) return _session; } }

    internal static void Start(Func<nint>? owner = null)
    {
        lock (Gate)
        {
            // A second Start while a session is active is ignored, including any new owner source
            // passed with it.
            if (_session != null) return;
            // Without an owner source, FindOwner scans this process's top-level windows for the
            // Unity class name.
            _session = new Session(owner ?? FindOwner);
            _session.Start();
        }
    }
    internal static void Stop()
    {
        Session? session;
        // The session is detached under the lock but stopped outside it, so Stop's wait on the
        // window thread does not hold Gate.
        lock (Gate) { session = _session; _session = null; }
        session?.Stop();
    }
    /// <summary>
    /// Returns the first enumerated window that belongs to this process and has the Unity class
    /// name, or zero when none matches.
    /// </summary>
    private static nint FindOwner()
    {
        var found = nint.Zero;
        NativeWindow.EnumWindows((window, _) =>
        {
            NativeWindow.GetWindowThreadProcessId(window, out var pid);
            if (pid != (uint)Environment.ProcessId) return true;
            // The buffer holds 64 characters, so a longer class name would be truncated and not
            // match.
            var buf = new StringBuilder(64);
            NativeWindow.GetClassNameW(window, buf, buf.Capacity);
            if (buf.ToString() != "UnityWndClass") return true;
            found = window;
            // Returning false stops EnumWindows after the first match; the true returns above keep
            // enumerating.
            return false;
        }, nint.Zero);
        return found;
    }

    /// <summary>
    /// Frame handed from the raster thread to the window thread; Data is a rented pool buffer of
    /// Width*Height*4 premultiplied BGRA bytes.
    /// </summary>
    internal sealed class Pixels : IDisposable
    {
        internal int Width, Height;
        internal int Generation;
        internal byte[]? Data;
        /// <summary>
        /// Exchanging Data with null means a second Dispose passes null instead of returning the
        /// same buffer twice.
        /// </summary>
        public void Dispose() => FrameBuffers.Return(Interlocked.Exchange(ref Data, null));
    }

    /// <summary>
    /// Age feeds the delta animation but is not compared when deciding to post a new request; Phase
    /// is.
    /// </summary>
    private sealed record Request(AppearanceTheme Theme, int Generation, string Name, string Rating, string Delta, double Age, int Width, int Height, int Phase, bool GameFrame);

    internal sealed class Session
    {
        private readonly Func<nint> _ownerSource;
        private readonly Thread _windowThread;
        private readonly Thread _rasterThread;
        /// <summary>
        /// Held in a field so the delegate stays reachable while the native window uses it as its
        /// procedure.
        /// </summary>
        private readonly NativeWindow.WindowCallback _callback;
        /// <summary>
        /// _signal wakes the raster thread for a new request or shutdown; _windowWake cuts short
        /// the window thread's wait between ticks.
        /// </summary>
        private readonly AutoResetEvent _signal = new(false);
        private readonly AutoResetEvent _windowWake = new(false);
        private readonly object _requestGate = new();
        /// <summary>
        /// Each motion eases one value toward a target over time: horizontal position, vertical
        /// position, overall opacity and hover fade.
        /// </summary>
        private readonly OverlayMotion _x = new(), _y = new(), _alpha = new(), _hover = new();
        /// <summary>
        /// _shown mirrors the last ShowWindow state; _dormant is true while gameplay suppresses the
        /// overlay.
        /// </summary>
        private bool _shown, _dormant;
        private volatile bool _alive = true;
        /// <summary>
        /// _requested is the one pending slot shared with the raster thread under _requestGate;
        /// _lastRequested is the window thread's copy used to detect changes.
        /// </summary>
        private Request? _requested, _lastRequested;
        /// <summary>
        /// Starts at -1, so a first frame with generation zero or higher is accepted.
        /// </summary>
        private int _paintedGeneration = -1;
        /// <summary>
        /// Used only by the raster thread: the cached base bitmap without delta text, plus the
        /// request it was built from.
        /// </summary>
        private Request? _baseRequest;
        private nint _baseImage;
        /// <summary>
        /// Single handoff slot swapped atomically, so a newer frame replaces and disposes an
        /// unconsumed older one.
        /// </summary>
        private Pixels? _ready;
        private NativeWindow.Surface? _surface;
        private nint _window, _owner;
        internal readonly object SurfaceGate = new();
        /// <summary>
        /// Tick-count milliseconds before which the owner lookup is not retried.
        /// </summary>
        private long _nextOwnerLookup;
        internal long RenderedFrames, PresentedFrames, DiscardedFrames, ActiveWorkTicks;
        internal string? LastError { get; private set; }

        internal Session(Func<nint> owner)
        {
            _ownerSource = owner;
            _callback = WindowMessage;
            _windowThread = new Thread(WindowLoop) { IsBackground = true, Name = "DorraVik window" };
            _rasterThread = new Thread(RasterLoop) { IsBackground = true, Name = "DorraVik raster" };
        }
        internal void Start()
        {
            // Subscribes before the threads start, so a state change during startup already wakes
            // the window loop.
            PresentationState.Changed += Wake;
            _rasterThread.Start();
            _windowThread.Start();
        }
        private void Wake()
        {
            // Set can race with the window thread disposing the event during cleanup; the
            // ObjectDisposedException from that race is ignored.
            try { _windowWake.Set(); } catch (ObjectDisposedException) { }
        }
        internal void Stop()
        {
            _alive = false;
            Wake();
            try { _signal.Set(); } catch (ObjectDisposedException) { }
            // A thread joining itself would never return, so that case skips the wait; other
            // callers wait up to three seconds.
            if (!ReferenceEquals(Thread.CurrentThread, _windowThread)) _windowThread.Join(3000);
        }
        internal nint Window => _window;
        internal int PaintedGeneration => Volatile.Read(ref _paintedGeneration);
        /// <summary>
        /// Returns an empty array when no surface exists yet.
        /// </summary>
        internal byte[] CopySurface() { lock (SurfaceGate) return _surface?.CopyPixels() ?? Array.Empty<byte>(); }
        internal (int Width, int Height) SurfaceSize { get { lock (SurfaceGate) return (_surface?.Width ?? 0, _surface?.Height ?? 0); } }

        private nint WindowMessage(nint window, uint message, nint w, nint l)
        {
            // Close only ends the loop; the window itself is destroyed in WindowLoop's cleanup.
            if (message == NativeWindow.WmClose) { _alive = false; return nint.Zero; }
            // A transparent hit-test result keeps the mouse from targeting the overlay window.
            if (message == NativeWindow.WmNcHitTest) return new nint(NativeWindow.HtTransparent);
            if (message == NativeWindow.WmMouseActivate) return new nint(3); // MA_NOACTIVATE
            return NativeWindow.DefWindowProcW(window, message, w, l);
        }

        private void WindowLoop()
        {
            // Including the process id keeps the class registration separate for each process.
            var className = "DorraVik.Surface." + Environment.ProcessId.ToString();
            try
            {
                _window = NativeWindow.Create(className, _callback);
                if (_window == nint.Zero) throw new InvalidOperationException("PTT 窗口创建失败");
                while (_alive)
                {
                    // Drains every queued message without blocking before each tick.
                    while (NativeWindow.PeekMessageW(out var msg, nint.Zero, 0, 0, NativeWindow.PmRemove))
                    {
                        NativeWindow.TranslateMessage(ref msg);
                        NativeWindow.DispatchMessageW(ref msg);
                    }
                    // 单帧异常只影响本帧，不能杀死窗口线程。
                    try { Tick(); }
                    catch (Exception ex) { LastError = ex.Message; Plugin.Logger.LogWarning("[Overlay] " + ex.Message); Thread.Sleep(250); }
                    // Waits up to 8 ms between active ticks or 250 ms during gameplay; Wake ends
                    // the wait early.
                    _windowWake.WaitOne(PresentationState.Gameplay ? 250 : 8);
                }
            }
            catch (Exception ex) { LastError = ex.ToString(); Plugin.Logger.LogError("[Overlay] " + ex.Message); }
            finally
            {
                // The raster thread is stopped and joined first so it no longer renders or fills
                // _ready while frames, surface and window are released.
                _alive = false;
                _signal.Set();
                var rasterStopped = _rasterThread.Join(2000);
                PresentationState.Changed -= Wake;
                _windowWake.Dispose();
                Interlocked.Exchange(ref _ready, null)?.Dispose();
                lock (SurfaceGate) { _surface?.Dispose(); _surface = null; }
                GameOverlayBridge.Reset();
                GameOverlayBridge.SetPose(default);
                if (_window != nint.Zero) NativeWindow.DestroyWindow(_window);
                _window = nint.Zero;
                NativeWindow.UnregisterClassW(className, NativeWindow.GetModuleHandleW(null));
                // The raster signal is disposed only if the join succeeded; after a timeout the
                // raster thread may still be waiting on it.
                if (rasterStopped) _signal.Dispose();
            }
        }

        /// <summary>
        /// One window-thread step: resolve the owner, animate the pose, post a render request on
        /// change, adopt any finished frame, and present the surface.
        /// </summary>
        private void Tick()
        {
            if (PresentationState.Gameplay)
            {
                if (!_dormant)
                {
                    // Runs once on entering gameplay: hides the window, drops pending and ready
                    // frames, and forgets the last request so the next active tick posts a fresh
                    // one; alpha snaps to zero so reappearing fades in.
                    _dormant = true;
                    SetVisible(false);
                    GameOverlayBridge.Reset();
                    GameOverlayBridge.SetPose(default);
                    lock (_requestGate) _requested = null;
                    Interlocked.Exchange(ref _ready, null)?.Dispose();
                    _lastRequested = null;
                    _alpha.Snap(0, Environment.TickCount64 / 1000.0);
                }
                return;
            }
            _dormant = false;
            ActiveWorkTicks++;
            var now = Environment.TickCount64;
            if (_owner == nint.Zero || !NativeWindow.IsWindow(_owner))
            {
                // 按固定短节奏查找 owner，已设置 owner 后即不再重复查找。
                if (now >= _nextOwnerLookup)
                {
                    // Lookups are spaced 500 ms apart; a failed lookup at tick 10000 allows the
                    // next at 10500.
                    _nextOwnerLookup = now + 500;
                    _owner = _ownerSource();
                    // owner 必须发生在显示前，否则 Windows 会把浮层提升到普通顶级窗口层。
                    if (_owner != nint.Zero) NativeWindow.SetWindowLongPtrW(_window, NativeWindow.GwlpHwndParent, _owner);
                }
            }
            // Without a valid owner client rectangle the overlay is hidden and the published pose
            // cleared.
            if (_owner == nint.Zero || !NativeWindow.GetClientRect(_owner, out var client))
            {
                SetVisible(false);
                GameOverlayBridge.SetPose(default);
                return;
            }
            // Screen position of the client area's top-left corner; card coordinates are
            // client-relative and offset by this for presenting and cursor tests.
            var clientOrigin = new NativeWindow.Point();
            NativeWindow.ClientToScreen(_owner, ref clientOrigin);
            var (theme, generation) = AppearanceStore.Snapshot();
            var overlay = theme.State.Canvas["overlay"];
            var (cardWidth, cardHeight) = AppearanceRenderer.OverlayDimensions(theme);
            var seconds = now / 1000.0;
            var shouldShow = PresentationState.ShowOverlay && !Plugin.OverlayManuallyHidden && !NativeWindow.IsIconic(_owner);
            var target = OverlayGeometry.Locate(overlay.Anchor, cardWidth, cardHeight, client.Right, client.Bottom, overlay.ScreenX, overlay.ScreenY);
            var localX = (int)Math.Round(_x.MoveTo(target.Item1, seconds, .14));
            // When hidden, the vertical target sits the card height plus 40 px above the client
            // area, so the card slides up while fading; a 120 px card heads to y = -160.
            var localY = (int)Math.Round(_y.MoveTo(shouldShow ? target.Item2 : -cardHeight - 40, seconds, .18));
            var alpha = (float)_alpha.MoveTo(shouldShow ? 1 : 0, seconds, .16);
            // Without a cursor position the hover target is 1, leaving opacity unchanged.
            var pointerTargeted = NativeWindow.GetCursorPos(out var pointer)
                ? OverlayGeometry.CursorOpacity(pointer.X, pointer.Y, clientOrigin.X + localX, clientOrigin.Y + localY, cardWidth, cardHeight)
                : 1;
            // Easing uses .12 when the hover target is below one half and .25 otherwise.
            alpha *= (float)_hover.MoveTo(pointerTargeted, seconds, pointerTargeted < .5 ? .12 : .25);
            // The pose is published on every active tick, whether or not a new frame is rendered.
            GameOverlayBridge.SetPose(new GameOverlayBridge.Pose
            {
                X = localX,
                Y = localY,
                Width = cardWidth,
                Height = cardHeight,
                ClientWidth = client.Right,
                ClientHeight = client.Bottom,
                Alpha = alpha
            });

            double deltaAge;
            string rating, name, delta;
            // Rating, delta text and its visible-at time are read together under the shared gate.
            lock (Plugin.RatingDataGate)
            {
                rating = RatingDeltaEffect.FormatRating(Plugin.PlayerRating);
                name = theme.State.Name;
                delta = Plugin.HasRatingDelta ? Plugin.RatingDeltaText : "";
                deltaAge = 0;
                if (delta.Length > 0 && shouldShow)
                {
                    // Age counts from the first tick where the delta was both present and shown,
                    // so hidden time before that doesn't use up the animation.
                    if (Plugin.RatingDeltaVisibleAt == DateTime.MinValue)
                        Plugin.RatingDeltaVisibleAt = DateTime.Now;
                    deltaAge = (DateTime.Now - Plugin.RatingDeltaVisibleAt).TotalSeconds;
                }
            }
            // Only the phase key, not the continuous age, triggers re-rendering, so the delta
            // redraws once per phase change.
            var phase = delta.Length == 0 ? 0 : RatingDeltaEffect.Phase(deltaAge).Key;
            var wantsGameFrame = GameOverlayBridge.WantsFrame;
            var last = _lastRequested;
            // Posting only on change keeps the raster thread idle while nothing visible differs; a
            // newer request overwrites one not yet taken.
            if (last == null || last.Generation != generation || last.Rating != rating ||
                last.Name != name || last.Delta != delta || last.Phase != phase || last.GameFrame != wantsGameFrame)
            {
                var request = new Request(theme, generation, name,
                    rating, delta, deltaAge, cardWidth, cardHeight, phase, wantsGameFrame);
                lock (_requestGate) _requested = request;
                _lastRequested = request;
                _signal.Set();
            }

            // Taking the slot transfers ownership; the finally block returns the buffer whether
            // the frame is copied or dropped.
            var completed = Interlocked.Exchange(ref _ready, null);
            if (completed != null)
            {
                try
                {
                    // Frames older than the painted generation are dropped; equal generations pass
                    // because rating and delta changes keep the same generation.
                    if (completed.Generation >= Volatile.Read(ref _paintedGeneration))
                    {
                        lock (SurfaceGate)
                        {
                            // The surface is recreated only when the frame size changes.
                            if (_surface == null || _surface.Width != completed.Width || _surface.Height != completed.Height)
                            { _surface?.Dispose(); _surface = new NativeWindow.Surface(completed.Width, completed.Height); }
                            _surface.CopyFrom(completed.Data!);
                            Volatile.Write(ref _paintedGeneration, completed.Generation);
                            PresentedFrames++;
                        }
                    }
                    else Interlocked.Increment(ref DiscardedFrames);
                }
                finally { completed.Dispose(); }
            }
            // Presents on every tick, even without a new frame, because position and alpha keep
            // easing.
            lock (SurfaceGate)
            {
                if (_surface != null)
                {
                    var present = GameOverlayBridge.WindowAlpha(alpha);
                    _surface.Present(_window, clientOrigin.X + localX, clientOrigin.Y + localY, present);
                    // The window is shown only while the presented alpha is nonzero.
                    SetVisible(present != 0);
                }
            }
        }
        private void SetVisible(bool value)
        {
            // Tracks the last state to skip redundant ShowWindow calls.
            if (_shown == value) return;
            NativeWindow.ShowWindow(_window, value ? NativeWindow.SwShowNoActivate : NativeWindow.SwHide);
            _shown = value;
        }

        /// <summary>
        /// Waits for a signal, then takes and clears the pending request; requests arriving during
        /// a render coalesce, so only the newest is drawn.
        /// </summary>
        private void RasterLoop()
        {
            try
            {
                while (_alive)
                {
                    _signal.WaitOne();
                    if (!_alive) return;
                    Request? request;
                    lock (_requestGate) { request = _requested; _requested = null; }
                    // A signal with no pending request, such as one already consumed, loops back
                    // to wait.
                    if (request is null) continue;
                    if (PresentationState.Gameplay) { Interlocked.Increment(ref DiscardedFrames); continue; }
                    // On a render failure, clearing _lastRequested makes the next window tick post
                    // the request again.
                    try
                    {
                        var pixels = Render(request);
                        // Frames finished after shutdown or after gameplay began are disposed
                        // instead of published.
                        if (_alive && !PresentationState.Gameplay) Interlocked.Exchange(ref _ready, pixels)?.Dispose();
                        else { pixels.Dispose(); Interlocked.Increment(ref DiscardedFrames); }
                        RenderedFrames++;
                    }
                    catch (Exception ex) { LastError = ex.Message; Plugin.Logger.LogWarning("[Overlay] 绘图失败：" + ex.Message); _lastRequested = null; }
                }
            }
            finally
            {
                // The base bitmap is used only by this thread, so it is released here when the
                // loop exits.
                if (_baseImage != nint.Zero) AppearanceRenderer.DisposeBitmap(_baseImage);
                _baseImage = nint.Zero;
                _baseRequest = null;
            }
        }
        /// <summary>
        /// Draws in two layers: a cached base card without delta text, rebuilt only when
        /// generation, name, rating or size change, then a per-request frame drawing the delta over
        /// it, copied out of GDI+ into a pooled premultiplied buffer.
        /// </summary>
        private unsafe Pixels Render(Request request)
        {
            var last = _baseRequest;
            // last is non-null whenever _baseImage is set, since both are assigned together.
            var baseChanged = _baseImage == nint.Zero
                || last!.Generation != request.Generation || last.Name != request.Name
                || last.Rating != request.Rating || last.Width != request.Width || last.Height != request.Height;
            if (baseChanged)
            {
                var newBase = AppearanceRenderer.OverlayFrame(request.Theme, request.Name, request.Rating, "", request.Width, request.Height, 1);
                // The new base is built before the old one is released.
                if (_baseImage != nint.Zero) AppearanceRenderer.DisposeBitmap(_baseImage);
                _baseImage = newBase; _baseRequest = request;
            }
            var bitmap = AppearanceRenderer.OverlayDeltaFrame(_baseImage, request.Theme, request.Width, request.Height, request.Delta, request.Age);
            var rect = new NativeWindow.Rect { Right = request.Width, Bottom = request.Height };
            var completed = new Pixels { Width = request.Width, Height = request.Height, Generation = request.Generation };
            try
            {
                var status = NativeWindow.GdipBitmapLockBits(bitmap, ref rect, NativeWindow.ImageLockRead, NativeWindow.PixelFormat32bppArgb, out var data);
                if (status != 0) throw new InvalidOperationException("Bitmap lock: " + status);
                try
                {
                    // The straight-alpha bitmap is published to the game bridge before the
                    // premultiplying copy.
                    GameOverlayBridge.PublishBitmap(data.Scan0, data.Stride, request.Width, request.Height, request.Generation, true);
                    // checked makes an overflowing size throw instead of renting a short buffer;
                    // 320 x 120 needs 153600 bytes.
                    completed.Data = FrameBuffers.Rent(checked(request.Width * request.Height * 4));
                    fixed (byte* target = completed.Data)
                    {
                        for (var y = 0; y < request.Height; y++)
                        {
                            // Source rows advance by Stride, which may include padding;
                            // destination rows are packed at Width*4 bytes.
                            var source = (byte*)data.Scan0 + y * data.Stride;
                            var row = target + y * request.Width * 4;
                            for (var x = 0; x < request.Width; x++, source += 4, row += 4)
                            {
                                var a = source[3];
                                // GDI+ 位图保存的是直通 BGRA，但 UpdateLayeredWindow 使用预乘像素。
                                // 未预乘时 Windows 会把本应半透明的边缘直接按不透明颜色合成，
                                // 从而把圆角边变成锯齿状白线。
                                row[0] = (byte)(source[0] * a / 255); row[1] = (byte)(source[1] * a / 255);
                                // With integer division, a channel of 200 at alpha 128 becomes
                                // 200*128/255 = 100.
                                row[2] = (byte)(source[2] * a / 255); row[3] = a;
                            }
                        }
                    }
                    // On success the caller owns the buffer; on any exception the catch returns it
                    // to the pool before rethrowing.
                    return completed;
                }
                finally { NativeWindow.GdipBitmapUnlockBits(bitmap, ref data); }
            }
            catch { completed.Dispose(); throw; }
            finally { AppearanceRenderer.DisposeBitmap(bitmap); }
        }
    }
}
