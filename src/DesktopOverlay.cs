/*
 * Keeps a separate native window floating over this process's game window and shows a rendered
 * overlay image on it. Start creates one Session, which runs two background threads. The window
 * thread pumps messages and, on each pass, tracks the owner window and animates position, opacity
 * and hover fade. It also decides whether the content changed and, if so, posts a request. The
 * raster thread waits for requests, renders the newest one into a pixel buffer and hands it back
 * through a single slot, where the window thread copies it to the surface unless a newer
 * generation was already painted. While gameplay is active, the window thread goes dormant, hides
 * the overlay and drops pending work.
 */
using System.Text;
using Il2CppInterop.Runtime;

namespace DorraVik;

internal static class DesktopOverlay
{
    /// <summary>
    /// Serializes Start, Stop and Active so that at most one Session is current at a time.
    /// </summary>
    private static readonly object Gate = new();
    private static Session? _session;

    /// <summary>
    /// A second Start while a session exists does nothing. Without an owner delegate, the session
    /// looks up its owner window with FindOwner.
    /// </summary>
    internal static void Start(Func<nint>? owner = null)
    {
        lock (Gate)
        {
            if (_session is not null)
                return;
            _session = new Session(owner ?? FindOwner);
            _session.Start();
        }
    }

    /// <summary>
    /// The field is cleared under the lock, but the session is stopped outside it, because
    /// Session.Stop can block for up to three seconds joining the window thread.
    /// </summary>
    internal static void Stop()
    {
        Session? session;
        lock (Gate)
        {
            session = _session;
            _session = null;
        }
        session?.Stop();
    }

    internal static Session? Active
    {
        get
        {
            lock (Gate)
                return _session;
        }
    }

    /// <summary>
    /// Keeps the first top-level window that belongs to this process and has the class name
    /// UnityWndClass. Returning false from the callback ends the enumeration. Zero is returned when
    /// no window matches.
    /// </summary>
    private static nint FindOwner()
    {
        nint found = IntPtr.Zero;
        NativeWindow.EnumWindows((window, _) =>
        {
            NativeWindow.GetWindowThreadProcessId(window, out uint process);
            if ((int)process != Environment.ProcessId)
                return true;
            var className = new StringBuilder(64);
            NativeWindow.GetClassNameW(window, className, className.Capacity);
            if (className.ToString() != "UnityWndClass")
                return true;
            found = window;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// One frame's inputs. Tick compares a new request with the last one to decide whether to
    /// render, and Render compares it with the cached base request to decide whether the static
    /// layers must be rebuilt.
    /// </summary>
    private sealed record Request(AppearanceTheme Theme, int Generation, string Name, string Rating,
        string Delta, double Age, int Width, int Height, int Phase, bool GameFrame, SongTitleBadge Title,
        int TitlePhase, PackBackgroundBadge Background, int BackgroundPhase)
    {
    }

    /// <summary>
    /// Holds a frame of premultiplied pixels, four bytes each with alpha last, rows packed with no
    /// padding. The exchange in Dispose makes a second Dispose pass null instead of returning the
    /// buffer twice.
    /// </summary>
    internal sealed class Pixels : IDisposable
    {
        internal int Width;
        internal int Height;
        internal int Generation;
        internal byte[]? Data;

        public void Dispose()
        {
            FrameBuffers.Return(Interlocked.Exchange(ref Data, null));
        }
    }

    internal sealed class Session
    {
        private readonly Func<nint> _ownerSource;
        /// <summary>
        /// _signal wakes the raster thread. _windowWake cuts short the window loop's wait when the
        /// presentation state changes.
        /// </summary>
        private readonly AutoResetEvent _signal = new(false);
        private readonly AutoResetEvent _windowWake = new(false);
        private readonly Thread _windowThread;
        private readonly Thread _rasterThread;
        private readonly object _requestGate = new();
        private readonly NativeWindow.WindowCallback _callback;
        private readonly OverlayMotion _x = new();
        private readonly OverlayMotion _y = new();
        private readonly OverlayMotion _alpha = new();
        private readonly OverlayMotion _hover = new();
        /// <summary>
        /// Read by both threads and the window procedure to leave their loops, so writes must be
        /// visible across threads.
        /// </summary>
        private volatile bool _alive = true;
        /// <summary>
        /// Starts at -1 so that the first frame, with any generation of zero or more, is accepted.
        /// </summary>
        private int _paintedGeneration = -1;
        internal readonly object SurfaceGate = new();
        private bool _shown;
        private bool _dormant;
        /// <summary>
        /// _requested is the hand-off slot that the raster thread empties. _lastRequested is the
        /// window thread's own copy for change detection, so emptying the slot doesn't trigger
        /// another render.
        /// </summary>
        private Request? _requested;
        private Request? _lastRequested;
        /// <summary>
        /// Only the raster thread touches these cached base layers, in Render and in RasterLoop's
        /// cleanup, so they need no lock.
        /// </summary>
        private Request? _baseRequest;
        private nint _baseImage;
        private nint _foregroundImage;
        private AppearanceRenderer.SongTitlePlacement _baseTitle;
        /// <summary>
        /// A single-slot mailbox, swapped atomically. A finished frame that was never presented is
        /// disposed when a newer one replaces it.
        /// </summary>
        private Pixels? _ready;
        private NativeWindow.Surface? _surface;
        private nint _window;
        private nint _owner;
        /// <summary>
        /// The tick count before which a missing owner is not looked up again.
        /// </summary>
        private long _nextOwnerLookup;
        internal long RenderedFrames;
        internal long PresentedFrames;
        internal long DiscardedFrames;
        internal long ActiveWorkTicks;
        internal string? LastError { get; private set; }
        internal nint Window => _window;
        internal int PaintedGeneration => Volatile.Read(ref _paintedGeneration);
        /// <summary>
        /// Copies under SurfaceGate so that Tick cannot swap or dispose the surface mid-copy.
        /// Returns an empty array before the first frame.
        /// </summary>
        internal byte[] CopySurface()
        {
            lock (SurfaceGate)
                return _surface?.CopyPixels() ?? Array.Empty<byte>();
        }
        internal (int Width, int Height) SurfaceSize
        {
            get
            {
                lock (SurfaceGate)
                    return (_surface?.Width ?? 0, _surface?.Height ?? 0);
            }
        }

        internal Session(Func<nint> owner)
        {
            _ownerSource = owner;
            // Keeping the window procedure delegate in a field stops it from being collected while
            // the native window can still call it.
            _callback = WindowMessage;
            _windowThread = new Thread(WindowLoop) { IsBackground = true, Name = "DorraVik window" };
            _rasterThread = new Thread(RasterLoop) { IsBackground = true, Name = "DorraVik raster" };
        }

        internal void Start()
        {
            // Presentation changes signal _windowWake, so the window loop reacts at once instead
            // of waiting out its timeout.
            PresentationState.Changed += Wake;
            _rasterThread.Start();
            _windowThread.Start();
        }

        /// <summary>
        /// WindowLoop disposes the event during cleanup while Changed may still be raised, so an
        /// ObjectDisposedException is ignored.
        /// </summary>
        private void Wake()
        {
            try
            {
                _windowWake.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Both threads are woken so they see _alive false. The join is skipped on the window
        /// thread itself, where it would wait on itself, and is limited to three seconds; the rest
        /// of the cleanup happens in WindowLoop's finally.
        /// </summary>
        internal void Stop()
        {
            _alive = false;
            Wake();
            try
            {
                _signal.Set();
            }
            catch (ObjectDisposedException)
            {
            }
            if (!ReferenceEquals(Thread.CurrentThread, _windowThread))
                _windowThread.Join(3000);
        }

        /// <summary>
        /// Returning HTTRANSPARENT from the hit test lets mouse input pass to the window beneath.
        /// Returning 3 (MA_NOACTIVATE) keeps a click from activating the overlay. WM_DESTROY ends
        /// the loops.
        /// </summary>
        private nint WindowMessage(nint window, uint message, nint w, nint l)
        {
            if (message == NativeWindow.WmDestroy)
            {
                _alive = false;
                return IntPtr.Zero;
            }
            if (message == NativeWindow.WmNcHitTest)
                return new IntPtr(NativeWindow.HtTransparent);
            if (message == NativeWindow.WmMouseActivate)
                return new IntPtr(3);
            return NativeWindow.DefWindowProcW(window, message, w, l);
        }

        private void WindowLoop()
        {
            // Adding the process ID keeps the class name distinct for each process.
            string className = "DorraVik.Surface." + Environment.ProcessId;
            try
            {
                _window = NativeWindow.Create(className, _callback);
                if (_window == IntPtr.Zero)
                    throw new InvalidOperationException("PTT 窗口创建失败");
                while (_alive)
                {
                    // Drains every queued message without blocking, so that Tick still runs on
                    // each pass.
                    while (NativeWindow.PeekMessageW(out NativeWindow.Message message, IntPtr.Zero, 0, 0, NativeWindow.PmRemove))
                    {
                        NativeWindow.TranslateMessage(ref message);
                        NativeWindow.DispatchMessageW(ref message);
                    }
                    try
                    {
                        // A failure here is recorded and logged, followed by a 250 ms pause. The
                        // loop keeps running.
                        Tick();
                    }
                    catch (Exception caught)
                    {
                        LastError = caught.Message;
                        Plugin.Logger.LogWarning("[Overlay] " + caught.Message);
                        Thread.Sleep(250);
                    }
                    // Waits up to 250 ms per pass during gameplay, when Tick does nothing, and 8
                    // ms otherwise, which is about 125 passes a second. Wake ends the wait early.
                    _windowWake.WaitOne(PresentationState.Gameplay ? 250 : 8);
                }
            }
            catch (Exception caught)
            {
                LastError = caught.ToString();
                Plugin.Logger.LogError("[Overlay] " + caught.Message);
            }
            finally
            {
                // The raster thread is stopped and joined first so it no longer writes _ready or
                // waits on _signal. Wake is unsubscribed before _windowWake is disposed. _signal
                // is disposed only if the join succeeded, since a still-running raster thread may
                // be waiting on it.
                _alive = false;
                _signal.Set();
                var joined = _rasterThread.Join(2000);
                PresentationState.Changed -= Wake;
                _windowWake.Dispose();
                Interlocked.Exchange(ref _ready, null)?.Dispose();
                lock (SurfaceGate)
                {
                    _surface?.Dispose();
                    _surface = null;
                }
                GameOverlayBridge.Reset();
                GameOverlayBridge.SetPose(default);
                if (_window != IntPtr.Zero)
                    NativeWindow.DestroyWindow(_window);
                _window = IntPtr.Zero;
                // Unregistering comes after DestroyWindow, because a window class cannot be
                // unregistered while a window of that class exists.
                NativeWindow.UnregisterClassW(className, NativeWindow.GetModuleHandleW(null));
                if (joined)
                    _signal.Dispose();
            }
        }

        /// <summary>
        /// On the first tick of gameplay, the overlay is hidden and pending and finished frames are
        /// dropped. _lastRequested is forgotten so a fresh request follows gameplay, and alpha
        /// snaps to 0 so the overlay fades in again. Later gameplay ticks return at once.
        /// </summary>
        private void Tick()
        {
            if (PresentationState.Gameplay)
            {
                if (!_dormant)
                {
                    _dormant = true;
                    SetVisible(false);
                    GameOverlayBridge.Reset();
                    GameOverlayBridge.SetPose(default);
                    lock (_requestGate)
                        _requested = null;
                    Interlocked.Exchange(ref _ready, null)?.Dispose();
                    _lastRequested = null;
                    _alpha.Snap(0, Environment.TickCount64 / 1000.0);
                }
                return;
            }
            _dormant = false;
            ActiveWorkTicks++;

            long now = Environment.TickCount64;
            // The owner is looked up only when missing or invalid, and at most once every 500 ms.
            // Setting GWLP_HWNDPARENT makes the overlay an owned window of the game window.
            if ((_owner == IntPtr.Zero || !NativeWindow.IsWindow(_owner)) && now >= _nextOwnerLookup)
            {
                _nextOwnerLookup = now + 500;
                _owner = _ownerSource();
                if (_owner != IntPtr.Zero)
                    NativeWindow.SetWindowLongPtrW(_window, NativeWindow.GwlpHwndParent, _owner);
            }
            // Without an owner or its client rectangle, there is nothing to position against, so
            // the overlay hides and the pose is cleared.
            if (_owner == IntPtr.Zero || !NativeWindow.GetClientRect(_owner, out NativeWindow.Rect client))
            {
                SetVisible(false);
                GameOverlayBridge.SetPose(default);
                return;
            }
            // Converts the owner's client origin to screen coordinates. x and y below stay
            // relative to the client area.
            var origin = new NativeWindow.Point();
            NativeWindow.ClientToScreen(_owner, ref origin);

            var snapshot = AppearanceStore.Snapshot();
            var theme = snapshot.Theme;
            var overlayCanvas = theme.State.Canvas["overlay"];
            var (width, height) = AppearanceRenderer.OverlayDimensions(theme);
            double stamp = now / 1000.0;
            bool shouldShow = PresentationState.ShowOverlay && !Plugin.OverlayManuallyHidden && !NativeWindow.IsIconic(_owner);
            var (targetX, targetY) = OverlayGeometry.Locate(overlayCanvas.Anchor, width, height,
                client.Right, client.Bottom, overlayCanvas.ScreenX, overlayCanvas.ScreenY);
            // When hidden, the y target becomes -height - 40, so the overlay slides up out of the
            // client area while it fades. For a height of 120, that is -160. x always follows its
            // target.
            int x = (int)Math.Round(_x.MoveTo(targetX, stamp, 0.14));
            int y = (int)Math.Round(_y.MoveTo(shouldShow ? targetY : -height - 40, stamp, 0.18));
            float alpha = (float)_alpha.MoveTo(shouldShow ? 1 : 0, stamp, 0.16);
            // Fades toward the opacity that CursorOpacity gives for the cursor over the overlay's
            // screen rectangle. It goes down at rate 0.12 and back up at 0.25. When the cursor
            // position is unavailable, the target is 1.
            double hoverTarget = NativeWindow.GetCursorPos(out var cursor)
                ? OverlayGeometry.CursorOpacity(cursor.X, cursor.Y, origin.X + x, origin.Y + y, width, height)
                : 1;
            alpha *= (float)_hover.MoveTo(hoverTarget, stamp, hoverTarget < 0.5 ? 0.12 : 0.25);

            // The pose is published on every tick, even when no new frame is rendered.
            GameOverlayBridge.SetPose(new GameOverlayBridge.Pose
            {
                X = x,
                Y = y,
                Width = width,
                Height = height,
                ClientWidth = client.Right,
                ClientHeight = client.Bottom,
                Alpha = alpha
            });

            double deltaAge = 0;
            string rating, name, deltaText;
            lock (Plugin.RatingDataGate)
            {
                rating = RatingDeltaEffect.FormatRating(Plugin.PlayerRating);
                name = theme.State.Name;
                deltaText = Plugin.HasRatingDelta ? Plugin.RatingDeltaText : "";
                // The first tick that shows a delta stamps RatingDeltaVisibleAt, so the age counts
                // from when the delta became visible. While the overlay is hidden, the age stays
                // 0.
                if (deltaText.Length > 0 && shouldShow)
                {
                    if (Plugin.RatingDeltaVisibleAt == DateTime.MinValue)
                        Plugin.RatingDeltaVisibleAt = DateTime.Now;
                    deltaAge = (DateTime.Now - Plugin.RatingDeltaVisibleAt).TotalSeconds;
                }
            }
            var title = SongTitles.Equipped(theme);
            var background = PackBackgrounds.Equipped(theme);
            var backgroundLayer = theme.State.Overlay["bg"];
            // Counts 30 ticks a second. At 10,000 ms that is 300, giving background phase 300 %
            // 120 = 60 and gold title phase 300 % 75 = 0. Phases stay 0 when hidden or when their
            // layer is invisible, so no animation frames are requested.
            long animationTicks = now * 30 / 1000;
            int backgroundPhase = shouldShow && background.Animated && backgroundLayer.Visible
                && backgroundLayer.Opacity > 0
                ? (int)(animationTicks % 120)
                : 0;
            var nameLayer = theme.State.Overlay["name"];
            int titlePhase = shouldShow && title.Tier.Length > 0 && nameLayer.Visible && nameLayer.Opacity > 0
                ? (int)(animationTicks % (title.Tier == "gold" ? 75 : 90))
                : 0;
            // Only the delta phase key is compared below, not the age, so a running delta asks for
            // a new frame only when its phase changes.
            int deltaPhase = deltaText.Length == 0 ? 0 : RatingDeltaEffect.Phase(deltaAge).Key;
            bool gameFrame = GameOverlayBridge.WantsFrame;
            var previous = _lastRequested;
            if (previous is null || previous.Generation != snapshot.Generation || previous.Rating != rating
                || previous.Name != name || previous.Delta != deltaText || previous.Phase != deltaPhase
                || previous.GameFrame != gameFrame || previous.Title != title || previous.TitlePhase != titlePhase
                || previous.Background != background || previous.BackgroundPhase != backgroundPhase)
            {
                var request = new Request(theme, snapshot.Generation, name, rating, deltaText, deltaAge,
                    width, height, deltaPhase, gameFrame, title, titlePhase, background, backgroundPhase);
                // Overwrites any request the raster thread hasn't taken yet, so only the newest
                // one is ever rendered.
                lock (_requestGate)
                    _requested = request;
                _lastRequested = request;
                _signal.Set();
            }

            var ready = Interlocked.Exchange(ref _ready, null);
            if (ready is not null)
            {
                try
                {
                    // A frame older than the painted generation is dropped. An equal generation is
                    // accepted, since animation frames share one. The surface is recreated only
                    // when the size changes.
                    if (ready.Generation >= Volatile.Read(ref _paintedGeneration))
                    {
                        lock (SurfaceGate)
                        {
                            if (_surface is null || _surface.Width != ready.Width || _surface.Height != ready.Height)
                            {
                                _surface?.Dispose();
                                _surface = new NativeWindow.Surface(ready.Width, ready.Height);
                            }
                            _surface.CopyFrom(ready.Data!);
                            Volatile.Write(ref _paintedGeneration, ready.Generation);
                            PresentedFrames++;
                        }
                    }
                    else
                    {
                        Interlocked.Increment(ref DiscardedFrames);
                    }
                }
                finally
                {
                    ready.Dispose();
                }
            }
            // Presents on every tick, even without a new frame, because position and alpha move on
            // their own. The window is shown only while the presented alpha byte is non-zero.
            lock (SurfaceGate)
            {
                if (_surface is not null)
                {
                    byte presentedAlpha = GameOverlayBridge.WindowAlpha(alpha);
                    _surface.Present(_window, origin.X + x, origin.Y + y, presentedAlpha);
                    SetVisible(presentedAlpha != 0);
                }
            }
        }

        /// <summary>
        /// Caching the shown state avoids repeated ShowWindow calls. ShowNoActivate shows the
        /// window without taking focus.
        /// </summary>
        private void SetVisible(bool value)
        {
            if (_shown == value)
                return;
            NativeWindow.ShowWindow(_window, value ? NativeWindow.ShowNoActivate : NativeWindow.ShowHidden);
            _shown = value;
        }

        private void RasterLoop()
        {
            try
            {
                while (_alive)
            {
                // Several Set calls before the wait count as one wake, and the slot holds only the
                // newest request. A wake with an empty slot just loops.
                _signal.WaitOne();
                if (!_alive)
                    return;
                Request? request;
                lock (_requestGate)
                {
                    request = _requested;
                    _requested = null;
                }
                if (request is null)
                    continue;
                if (PresentationState.Gameplay)
                {
                    Interlocked.Increment(ref DiscardedFrames);
                    continue;
                }
                try
                {
                    var pixels = Render(request);
                    // Checked again because the state can change during a slow render. The new
                    // frame replaces, and disposes, any that Tick hasn't presented yet.
                    if (_alive && !PresentationState.Gameplay)
                        Interlocked.Exchange(ref _ready, pixels)?.Dispose();
                    else
                    {
                        pixels.Dispose();
                        Interlocked.Increment(ref DiscardedFrames);
                    }
                    RenderedFrames++;
                }
                catch (Exception caught)
                {
                    LastError = caught.Message;
                    Plugin.Logger.LogWarning("[Overlay] 绘图失败：" + caught.Message);
                    // Clearing this makes the next Tick see no previous request and ask again, so
                    // a failed frame is retried.
                    _lastRequested = null;
                }
            }
            }
            finally
            {
                // Frees the cached base layers when the thread exits.
                if (_baseImage != IntPtr.Zero)
                    AppearanceRenderer.DisposeBitmap(_baseImage);
                _baseImage = IntPtr.Zero;
                if (_foregroundImage != IntPtr.Zero)
                    AppearanceRenderer.DisposeBitmap(_foregroundImage);
                _foregroundImage = IntPtr.Zero;
                _baseRequest = null;
            }
        }

        private unsafe Pixels Render(Request request)
        {
            var cachedBase = _baseRequest;
            // The base image holds only the content that changes rarely. Delta text, age and the
            // animation phases are drawn over it on every call. When _baseImage is zero, the check
            // short-circuits before cachedBase is read, so a null _baseRequest is never dereferenced.
            if (_baseImage == IntPtr.Zero || cachedBase.Generation != request.Generation || cachedBase.Name != request.Name
                || cachedBase.Rating != request.Rating || cachedBase.Width != request.Width || cachedBase.Height != request.Height
                || cachedBase.Title != request.Title || cachedBase.Background != request.Background)
            {
                // Animated backgrounds build a second, foreground layer (last argument 2)
                // alongside the base (argument 1); static ones build only the base (argument 0).
                // Both are drawn with empty delta text.
                bool animated = request.Background.Animated;
                nint next = IntPtr.Zero;
                nint nextForeground = IntPtr.Zero;
                try
                {
                    next = AppearanceRenderer.OverlayBaseFrame(request.Theme, request.Name, request.Rating, "",
                        request.Width, request.Height, 1, request.Title, out _baseTitle,
                        request.Background, animated ? 1 : 0);
                    if (animated)
                    {
                        nextForeground = AppearanceRenderer.OverlayBaseFrame(request.Theme, request.Name,
                            request.Rating, "", request.Width, request.Height, 1, request.Title, out _baseTitle,
                            request.Background, 2);
                    }
                }
                catch
                {
                    // On failure, the new bitmaps are freed and the old cache stays in place. The
                    // old layers are released only after both new ones succeed.
                    if (next != IntPtr.Zero)
                        AppearanceRenderer.DisposeBitmap(next);
                    if (nextForeground != IntPtr.Zero)
                        AppearanceRenderer.DisposeBitmap(nextForeground);
                    throw;
                }
                if (_baseImage != IntPtr.Zero)
                    AppearanceRenderer.DisposeBitmap(_baseImage);
                if (_foregroundImage != IntPtr.Zero)
                    AppearanceRenderer.DisposeBitmap(_foregroundImage);
                _baseImage = next;
                _foregroundImage = nextForeground;
                _baseRequest = request;
            }
            // Draws the delta text and the animated parts over the cached layers. Phases in ticks
            // are divided by 30 to give seconds, so background phase 60 becomes 2.0.
            nint image = AppearanceRenderer.OverlayDeltaFrame(_baseImage, request.Theme, request.Width,
                request.Height, request.Delta, request.Age, _baseTitle, request.TitlePhase / 30.0,
                request.Background, _foregroundImage, request.BackgroundPhase / 30.0);
            var area = new NativeWindow.Rect { Right = request.Width, Bottom = request.Height };
            var result = new Pixels { Width = request.Width, Height = request.Height, Generation = request.Generation };
            try
            {
                // Locks the whole bitmap for reading as 32bppArgb. Any non-zero GDI+ status
                // throws.
                int status = NativeWindow.GdipBitmapLockBits(image, ref area, NativeWindow.ImageLockRead,
                    NativeWindow.PixelFormat32bppArgb, out var data);
                if (status != 0)
                    throw new InvalidOperationException("Bitmap lock: " + status);
                try
                {
                    // The bridge receives the unconverted bitmap, before premultiplication.
                    GameOverlayBridge.PublishBitmap(data.Scan0, data.Stride, request.Width, request.Height,
                        request.Generation, true);
                    // The checked product throws on overflow instead of renting a buffer that is
                    // too small. For 400×120, it is 192,000 bytes.
                    result.Data = FrameBuffers.Rent(checked(request.Width * request.Height * 4));
                    fixed (byte* destinationBase = result.Data)
                    {
                        // Source rows are Stride bytes apart and may be padded, while destination
                        // rows are packed at Width × 4. Each color byte is multiplied by alpha/255
                        // with integer division, so 200 at alpha 128 becomes 100.
                        for (int row = 0; row < request.Height; row++)
                        {
                            byte* source = (byte*)data.Scan0 + row * data.Stride;
                            byte* destination = destinationBase + row * request.Width * 4;
                            for (int column = 0; column < request.Width; column++, source += 4, destination += 4)
                            {
                                int alpha = source[3];
                                destination[0] = (byte)(source[0] * alpha / 255);
                                destination[1] = (byte)(source[1] * alpha / 255);
                                destination[2] = (byte)(source[2] * alpha / 255);
                                destination[3] = (byte)alpha;
                            }
                        }
                    }
                    // On return, the bits are unlocked and the bitmap disposed. On failure, the
                    // rented buffer is also returned.
                    return result;
                }
                finally
                {
                    NativeWindow.GdipBitmapUnlockBits(image, ref data);
                }
            }
            catch
            {
                result.Dispose();
                throw;
            }
            finally
            {
                AppearanceRenderer.DisposeBitmap(image);
            }
        }
    }
}
