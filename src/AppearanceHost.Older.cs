/*
 * Runs a loopback-only HTTP server that serves the appearance editor page and a JSON and PNG API
 * for reading and saving the theme, rendering previews, exporting images and serving imported
 * assets. OpenEditor calls Start, then either refocuses a known editor window or launches a
 * browser and hands the editor windows that already exist to TrackEditorWindow, which records the
 * first new one. The accept thread queues each connection to Handle, which parses one request,
 * checks the token and Origin, and dispatches by method and path. Saves copy the current theme
 * under Gate, change the copy and store it, while each fixed output file has its own lock.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using ChioMisa.FCPack;
using ChioMisa.FCSync;
using Game.Common;
using Game.Data;
using LeaderBoardSystem;
using System.IO.Compression;
using System.Diagnostics;

namespace DorraVik
{
    public static class AppearanceHost
    {
        /// <summary>
        /// Serializes every copy-change-save cycle on AppearanceStore.Current, so two editor
        /// requests can't each copy the same theme and then overwrite each other's save.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Guards _listener, _port and _running in Start and Stop; the accept thread reads
        /// _listener without it and compares it against the listener it captured.
        /// </summary>
        static readonly object StartGate = new object();
        /// <summary>
        /// Each fixed-path image gets its own lock because the file is rewritten and then streamed
        /// back; holding the lock across render and RespondFile keeps a second request from
        /// overwriting it mid-stream or changing its length after the header is sent.
        /// </summary>
        static readonly object B30FileGate = new object();
        static readonly object OverlayFileGate = new object();
        static readonly object PreviewFileGate = new object();
        /// <summary>
        /// Held while choosing an export path and rendering into it, so only one completion-table
        /// export runs at a time.
        /// </summary>
        static readonly object RecordsExportGate = new object();
        /// <summary>
        /// Compact copy of the store's options, used for API responses and for the
        /// serialize-then-deserialize round trip that deep-copies the current theme.
        /// </summary>
        static readonly JsonSerializerOptions NetworkJsonOptions = new JsonSerializerOptions(AppearanceStore.JsonOptions) { WriteIndented = false };
        /// <summary>
        /// Random 24-byte key as 48 hex characters, fresh on each run; Handle refuses any request
        /// that doesn't present it, and it reaches the browser only through EditorUrl and the
        /// served page.
        /// </summary>
        static readonly string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        /// <summary>
        /// Window handle found by TrackEditorWindow, written on a pool thread and read by
        /// OpenEditor; zero until a window has been found.
        /// </summary>
        static nint _editorWindow;
        /// <summary>
        /// 0/1 flag switched with CompareExchange so only one launch-and-track cycle runs at a
        /// time; it is cleared when tracking ends or when the launch throws.
        /// </summary>
        static int _editorOpening;
        static TcpListener _listener;
        /// <summary>
        /// Volatile so the accept thread sees Stop's write without taking StartGate.
        /// </summary>
        static volatile bool _running;
        /// <summary>
        /// The port actually bound, one of the ten tried in Start; it stays zero until Start
        /// succeeds.
        /// </summary>
        static int _port;
        [DllImport("user32.dll")] static extern bool IsWindow(nint window);
        [DllImport("user32.dll")] static extern bool IsIconic(nint window);
        [DllImport("user32.dll")] static extern bool EnumWindows(WindowVisitor visitor, nint parameter);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(
            nint window, StringBuilder text, int length);
        [DllImport("user32.dll")] static extern bool ShowWindow(nint window, int command);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint window);
        /// <summary>
        /// Callback shape for EnumWindows; returning true tells it to keep enumerating.
        /// </summary>
        delegate bool WindowVisitor(nint window, nint parameter);

        public static int Port => _port;
        /// <summary>
        /// Address opened by the browser; the key query pair is one of the two ways Handle accepts
        /// the token.
        /// </summary>
        public static string EditorUrl => "http://127.0.0.1:" + _port + "/?key=" + Token;

        // 编辑器关掉后旧引用会白等 5 秒；Edge 把已有窗口交给 New Tab 跳转，
        // 也不会通过本次进程退出，都让重开时卡住。IsWindow 已拒绝复用已关闭句柄。
        public static void OpenEditor()
        {
            try
            {
                // Start returns at once if the listener already exists, and throws IOException
                // when no port can be bound, which the catch below logs.
                Start();
                // A live handle is restored if minimized or simply shown, then brought to the
                // front, and nothing new is launched.
                if (_editorWindow != nint.Zero && IsWindow(_editorWindow))
                {
                    ShowWindow(_editorWindow,
                        IsIconic(_editorWindow) ? 9 : 5); // SW_RESTORE / SW_SHOW
                    SetForegroundWindow(_editorWindow);
                    return;
                }
                // Only the call that flips the flag from 0 to 1 goes on; another hotkey press
                // during the roughly five seconds of tracking returns quietly.
                if (Interlocked.CompareExchange(ref _editorOpening, 1, 0) != 0) return;
                // Editor windows open before this launch, so TrackEditorWindow can tell which
                // window the launch creates.
                var existing = EditorWindows();
                var edge = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFilesX86), "Microsoft",
                    "Edge", "Application", "msedge.exe");
                // When the browser exists at this fixed path it opens the URL in app mode, passed
                // as a single argument; otherwise the shell opens the URL with the default
                // handler.
                if (File.Exists(edge))
                {
                    var startInfo = new ProcessStartInfo(edge) { UseShellExecute = false };
                    startInfo.ArgumentList.Add("--app=" + EditorUrl);
                    Process.Start(startInfo);
                }
                else
                {
                    Process.Start(new ProcessStartInfo(EditorUrl) { UseShellExecute = true });
                }
                // Tracking runs on the thread pool so the caller doesn't wait; it clears
                // _editorOpening when it finishes.
                ThreadPool.QueueUserWorkItem(TrackEditorWindow, existing);
                Plugin.Logger.LogInfo("[Appearance] 外观编辑器已打开，保存后立即刷新游戏显示");
            }
            catch (Exception e)
            {
                // Reset the flag so a failed launch doesn't block every later attempt.
                Interlocked.Exchange(ref _editorOpening, 0);
                Plugin.Logger.LogError("[Appearance] 编辑器启动失败: " + e.Message);
            }
        }

        /// <summary>
        /// Enumerates all top-level windows and collects those whose title starts with the editor
        /// page's title; titles are read into a 160-character buffer, which is enough for the
        /// prefix test.
        /// </summary>
        static HashSet<nint> EditorWindows()
        {
            var windows = new HashSet<nint>();
            EnumWindows((window, parameter) =>
            {
                var title = new StringBuilder(160);
                GetWindowTextW(window, title, title.Capacity);
                if (title.ToString().StartsWith("DorraVik 外观编辑器", StringComparison.Ordinal))
                    windows.Add(window);
                return true;
            }, nint.Zero);
            return windows;
        }

        // 再次按 hotkey 时先切到已有窗口。
        static void TrackEditorWindow(object state)
        {
            try
            {
                var before = (HashSet<nint>)state;
                // Up to 100 polls 50 ms apart, about five seconds; if no new window appears,
                // _editorWindow keeps its old value, so the next OpenEditor launches again.
                for (var attempt = 0; attempt < 100; attempt++)
                {
                    foreach (var window in EditorWindows())
                        if (!before.Contains(window))
                        {
                            _editorWindow = window;
                            return;
                        }
                    Thread.Sleep(50);
                }
            }
            finally { Interlocked.Exchange(ref _editorOpening, 0); }
        }

        /// <summary>
        /// Idempotent under StartGate: tries loopback ports 53187 through 53196 in order, keeping
        /// the first one whose listener starts and moving on after a SocketException. If all ten
        /// fail it throws before _running is set. Afterwards one background thread accepts
        /// connections for as long as this listener stays current.
        /// </summary>
        public static void Start()
        {
            lock (StartGate)
            {
                if (_listener != null) return;
                for (var port = 53187; port < 53197; port++)
                {
                    try
                    {
                        var listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        _listener = listener;
                        _port = port;
                        break;
                    }
                    catch (SocketException) { }
                }
                if (_listener == null) throw new IOException("本地编辑器端口暂时不可用");
                _running = true;
                // The thread captures this listener and leaves once Stop clears _listener or a
                // later Start replaces it, so an old thread never accepts for a new listener.
                var activeListener = _listener;
                new Thread(() =>
                {
                    while (_running && _listener == activeListener)
                    {
                        try
                        {
                            var client = activeListener.AcceptTcpClient();
                            // Each connection is handled on the thread pool, so a slow request
                            // doesn't hold up accepting the next one.
                            ThreadPool.QueueUserWorkItem(HandleClient, client);
                        }
                        catch (Exception e)
                        {
                            // Stopping the listener makes AcceptTcpClient throw; this check ends
                            // the loop quietly in that case, while other errors are logged and
                            // retried after 500 ms.
                            if (!_running || _listener != activeListener) break;
                            Plugin.Logger.LogWarning("[Appearance] 编辑器连接: " + e.Message);
                            Thread.Sleep(500);
                        }
                    }
                }) { IsBackground = true, Name = "DorraVik Appearance Editor" }.Start();
                Plugin.Logger.LogInfo("[Appearance] F5 打开外观编辑器 · F6 显示/隐藏 · F7 导出 B30 到所选文件夹");
            }
        }

        static void HandleClient(object state) => Handle((TcpClient)state);

        /// <summary>
        /// Clears _running before stopping the listener, so the accept thread treats the resulting
        /// exception as shutdown; a later Start binds a new port.
        /// </summary>
        public static void Stop()
        {
            lock (StartGate)
            {
                _running = false;
                _listener?.Stop();
                _listener = null;
            }
        }

        /// <summary>
        /// One parsed request; header names match case-insensitively, and a header sent twice keeps
        /// its last value.
        /// </summary>
        class Request
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body;
        }

        /// <summary>
        /// Reads the head until the blank line that ends it, failing once it passes 16384 bytes,
        /// then splits it into lines. The request line needs at least a method and a target. Header
        /// lines with no colon, or with a colon first, are skipped. The body is read fully to
        /// Content-Length, or 0 when the header is absent. A non-numeric length makes int.Parse
        /// throw, a negative value or one above 64 MiB is rejected, and a stream that ends inside
        /// the body throws EndOfStreamException.
        /// </summary>
        static Request ReadRequest(Stream stream)
        {
            var head = new List<byte>();
            int value;
            // Reading one byte at a time is cheap here because Handle passes a BufferedStream, so
            // most calls are served from its buffer.
            while ((value = stream.ReadByte()) >= 0)
            {
                head.Add((byte)value);
                if (head.Count > 16384) throw new InvalidDataException("请求头过长");
                var size = head.Count;
                if (size >= 4 && head[size - 4] == 13 && head[size - 3] == 10 &&
                    head[size - 2] == 13 && head[size - 1] == 10) break;
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            var first = lines[0].Split(' ');
            if (first.Length < 2) throw new InvalidDataException("请求格式错误");
            var request = new Request { Method = first[0], Path = first[1] };
            foreach (var line in lines.Skip(1))
            {
                var separator = line.IndexOf(':');
                if (separator > 0) request.Headers[line.Substring(0, separator).Trim()] = line[(separator + 1)..].Trim();
            }
            var length = request.Headers.TryGetValue("Content-Length", out var raw) ? int.Parse(raw) : 0;
            if (length < 0 || length > 64 * 1024 * 1024) throw new InvalidDataException("图片数据过大");
            request.Body = new byte[length];
            for (var offset = 0; offset < length;)
            {
                var read = stream.Read(request.Body, offset, length - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return request;
        }

        /// <summary>
        /// Writes a whole response with the body length, no caching and a closing connection. The
        /// status text covers 404, 403 and 200, and every other code is labelled Bad Request.
        /// Handle passes the raw NetworkStream, so nothing waits in the read buffer.
        /// </summary>
        static void Respond(NetworkStream stream, int code, string type, byte[] bytes)
        {
            var status = code == 404 ? "Not Found" : code == 403 ? "Forbidden" : code == 200 ? "OK" : "Bad Request";
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {status}\r\n" +
                                               $"Content-Type: {type}\r\nContent-Length: {bytes.Length}\r\n" +
                                               "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
            stream.Write(head);
            stream.Write(bytes);
        }

        /// <summary>
        /// Streams a file in 64 KiB chunks with Content-Length taken from the open file; callers of
        /// the fixed preview paths hold that file's lock so the length matches what is copied. Only
        /// the /assets/ route passes cache = true.
        /// </summary>
        static void RespondFile(NetworkStream stream, string type, string file, bool cache = false)
        {
            using (var input = File.OpenRead(file))
            {
                // 同一路径的资源被覆盖后浏览器不会重新请求。
                var cacheControl = cache ? "private, max-age=3600" : "no-store";
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: {type}\r\n" +
                                                   $"Content-Length: {input.Length}\r\nCache-Control: {cacheControl}\r\n" +
                                                   "X-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
                stream.Write(head);
                input.CopyTo(stream, 65536);
            }
        }

        /// <summary>
        /// Serializes with the compact network options and sends the result as a 200 JSON response.
        /// </summary>
        static void Json(NetworkStream stream, object value) => Respond(
                stream, 200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value, NetworkJsonOptions));

        /// <summary>
        /// Yields the property only when it exists and is a JSON string; a missing key, a JSON null
        /// or a number all yield fallback.
        /// </summary>
        static string String(JsonElement root, string key, string fallback = null)
        {
            return root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : fallback;
        }

        /// <summary>
        /// Returns the unescaped value of the first pair that starts with key=; for example
        /// level=11.2&amp;pack=x gives 11.2 for level. A missing key, or a pair with no equals
        /// sign, returns fallback, and a plus sign is not turned into a space.
        /// </summary>
        static string Query(string query, string key, string fallback)
        {
            foreach (var pair in query.Split('&'))
                if (pair.StartsWith(key + "=", StringComparison.Ordinal))
                    return Uri.UnescapeDataString(pair[(key.Length + 1)..]);
            return fallback;
        }

        /// <summary>
        /// Deep-copies the current theme by serializing and deserializing it under Gate, so the
        /// renderers' later work on the copy is unaffected by saves and can't change the stored
        /// theme.
        /// </summary>
        static AppearanceTheme ThemeSnapshot()
        {
            lock (Gate)
                return JsonSerializer.Deserialize<AppearanceTheme>(
                    JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current, NetworkJsonOptions),
                    AppearanceStore.JsonOptions);
        }

        /// <summary>
        /// Prefers the gzip page embedded in the assembly and decodes it as UTF-8; if that resource
        /// is absent, it reads the HTML file beside the assembly, which throws if that file is
        /// missing too.
        /// </summary>
        public static string EditorDocument()
        {
            using (var resource = typeof(AppearanceHost).Assembly.GetManifestResourceStream("DorraVik.Editor.html.gz"))
            {
                if (resource != null)
                {
                    using (var gzip = new GZipStream(resource, CompressionMode.Decompress))
                    using (var reader = new StreamReader(gzip, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
                return File.ReadAllText(Path.Combine(
                    Path.GetDirectoryName(typeof(AppearanceHost).Assembly.Location), "DorraVikEditor.html"));
            }
        }

        /// <summary>
        /// Serves exactly one request per connection: reads it through a buffered stream, checks
        /// the token and Origin, then tests method and path pairs in order and returns on the first
        /// match. Every response goes to the raw network stream. Any exception, from bad input, a
        /// foreign Origin or a failed render, is logged and answered as a 400 JSON error with its
        /// message. The 20-second timeouts limit how long a stalled client holds a pool thread.
        /// </summary>
        static void Handle(TcpClient client)
        {
            using (client)
            {
                client.ReceiveTimeout = 20000;
                client.SendTimeout = 20000;
                var network = client.GetStream();
                using (var stream = new BufferedStream(network, 8192))
                {
                try
                {
                    var request = ReadRequest(stream);
                    // The target is joined to the local base so Uri can split it; for example
                    // /api/records?level=11 gives the path /api/records and the query level=11.
                    var uri = new Uri("http://127.0.0.1:" + _port + request.Path);
                    var path = Uri.UnescapeDataString(uri.AbsolutePath);
                    var query = uri.Query.TrimStart('?');
                    // 任意浏览器页面都能向 127.0.0.1 发请求，但无法读取带私密令牌的编辑器页面。
                    var presented = request.Headers.TryGetValue("X-InFalsus-Key", out var header)
                        && header == Token || query.Split('&').Any(part => part == "key=" + Token);
                    // Without the token in the key header or as an exact key= pair in the query,
                    // the client gets only a 403 text that names the configured editor hotkey.
                    if (!presented)
                    {
                        Respond(network, 403, "text/plain", Encoding.UTF8.GetBytes("请从游戏内按 " + AppearanceStore.Current.Hotkeys.Editor + " 打开编辑器 / Open the editor from the game"));
                        return;
                    }
                    // A request without Origin passes, but any Origin other than this server's own
                    // address is rejected before any route runs.
                    if (request.Headers.TryGetValue("Origin", out var origin)
                        && origin != "http://127.0.0.1:" + _port)
                        throw new InvalidDataException("请求来源不匹配");
                    // Routes that render or export images wait until PresentationState reports
                    // idle before doing anything else.
                    if (path == "/api/records-preview.png" || path == "/api/records-export"
                        || path == "/api/export" || path == "/api/b30-preview.png"
                        || path == "/api/overlay.png" || path == "/api/b30.png")
                        PresentationState.WaitForIdle();
                    // The token and port are injected at the placeholder, so the page's scripts
                    // can call the API with the key header.
                    if (request.Method == "GET" && path == "/")
                    {
                        var page = EditorDocument().Replace(
                            "<!--IF_HOST-->", "<script>window.IF_HOST=" +
                            JsonSerializer.Serialize(new { token = Token, port = _port }) + ";</script>");
                        Respond(network, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page));
                        return;
                    }
                    if (request.Method == "GET" && path == "/api/state")
                    {
                        // RatingSnapshot reads name, rating, delta and charts together under the
                        // plugin's rating lock, so the values belong together.
                        var snapshot = new RatingSnapshot();
                        // Only the first 39 charts are sent, ranked from 1 in list order; a
                        // shorter list sends fewer rows.
                        var charts = snapshot.Charts.Take(39);
                        Json(network, new
                        {
                            gameplay = PresentationState.Gameplay, theme = AppearanceStore.Current,
                            effectiveExportDirectory = B30ExportFiles.ResolveDirectory(AppearanceStore.Current.ExportDirectory),
                            defaultExportDirectory = B30ExportFiles.DefaultDirectory,
                            rating = snapshot.Rating, ratingDelta = RatingDeltaEffect.FormatRating(snapshot.Rating),
                            effectiveDelta = snapshot.Delta, playerName = snapshot.Name,
                            charts = charts.Select((c, i) => new
                            {
                                rank = i + 1, id = c.SongId, title = SongInfoCache.GetName(c.SongId),
                                artist = SongInfoCache.GetArtist(c.SongId),
                                jacketArtId = SongInfoCache.GetBaseName(c.SongId),
                                rating = c.Rating, score = c.Score, difficulty = c.Difficulty,
                                difficultyColor = ChartBadge.DifficultyColor(c.Difficulty),
                                constant = c.Constant, paceValue = c.PaceValue, grade = ChartBadge.Grade(c.Score),
                                clear = ChartBadge.Clear(c), fc = c.IsFC, pm = c.IsPM
                            })
                        });
                        return;
                    }
                    // Builds the completion view from query parameters, with level defaulting to
                    // 10.8, pack to an empty string and difficulty to all; Generation is returned
                    // as stamp with the view.
                    if (request.Method == "GET" && path == "/api/records")
                    {
                        var snapshot = new RatingSnapshot();
                        var theme = ThemeSnapshot();
                        var view = CompletionRecords.Create(Query(query, "level", "10.8"),
                            snapshot.Charts, theme, theme.State.Name, snapshot.Rating,
                            Query(query, "pack", ""), Query(query, "difficulty", "all"));
                        Json(network, new
                        {
                            preview = view,
                            stamp = AppearanceStore.Generation,
                            effectiveExportDirectory = B30ExportFiles.ResolveDirectory(theme.ExportDirectory)
                        });
                        return;
                    }
                    // The POST form takes the same filters from a JSON body, normalizing the level
                    // first, and renders from a theme copy so a concurrent save doesn't change the
                    // theme mid-render.
                    if (request.Method == "POST" && (path == "/api/records-preview.png" || path == "/api/records-export"))
                    {
                        using (var requestDocument = JsonDocument.Parse(request.Body))
                        {
                        var level = CompletionRecords.NormalizeLevel(
                            String(requestDocument.RootElement, "level", "10.8"));
                        var snapshot = new RatingSnapshot();
                        var theme = ThemeSnapshot();
                        var view = CompletionRecords.Create(level, snapshot.Charts, theme,
                            theme.State.Name, snapshot.Rating, String(requestDocument.RootElement, "pack", ""),
                            String(requestDocument.RootElement, "difficulty", "all"));
                        // Previews overwrite one fixed file, so rendering and streaming both stay
                        // inside PreviewFileGate, the same lock the B30 preview uses.
                        if (path == "/api/records-preview.png")
                        {
                            var file = Path.Combine(AppearanceStore.Root, "appearance", "preview-records.png");
                            lock (PreviewFileGate)
                            {
                                if (!AppearanceRenderer.CompletionTable(file, view, theme, true))
                                    throw new IOException("完成表预览生成失败");
                                RespondFile(network, "image/png", file);
                            }
                            return;
                        }
                        // Exports go to the resolved directory, created if needed; the reply
                        // reports the written path together with the view's level, pack,
                        // difficulty and counts.
                        var directory = B30ExportFiles.ResolveDirectory(theme.ExportDirectory);
                        Directory.CreateDirectory(directory);
                        string exported;
                        lock (RecordsExportGate)
                        {
                            exported = CompletionRecords.NewExportPath(view, directory);
                            if (!AppearanceRenderer.CompletionTable(exported, view, theme, false))
                                throw new IOException("完成表导出失败");
                        }
                        Plugin.Logger.LogInfo("[Records] 已导出 " + exported);
                        Json(network, new
                        {
                            ok = true, path = exported, level = view.Level,
                            pack = view.PackId, difficulty = view.Difficulty, counts = view.Counts
                        });
                        return;
                        }
                    }
                    // Opens a folder picker at the requested directory, or the saved one when none
                    // is sent, and reports cancelled when the picker returns null; the request
                    // waits until the picker closes.
                    if (request.Method == "POST" && path == "/api/export-directory/browse")
                    {
                        using (var document = JsonDocument.Parse(request.Body))
                        {
                            var directory = ExportFolderPicker.Browse(B30ExportFiles.ResolveDirectory(
                                String(document.RootElement, "directory", AppearanceStore.Current.ExportDirectory)));
                            Json(network, new { cancelled = directory == null, directory });
                            return;
                        }
                    }
                    // Changes only the export directory on a fresh copy of the theme; a missing
                    // directory property is stored as the normalized empty string.
                    if (request.Method == "POST" && path == "/api/export-directory")
                    {
                        using (var document = JsonDocument.Parse(request.Body))
                        lock (Gate)
                        {
                            var theme = JsonSerializer.Deserialize<AppearanceTheme>(
                                JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current, NetworkJsonOptions),
                                AppearanceStore.JsonOptions);
                            theme.ExportDirectory = B30ExportFiles.NormalizeDirectory(
                                String(document.RootElement, "directory", ""));
                            AppearanceStore.Save(theme);
                            Json(network, new { ok = true, effectiveDirectory = B30ExportFiles.ResolveDirectory(theme.ExportDirectory),
                                defaultDirectory = B30ExportFiles.DefaultDirectory });
                        }
                        return;
                    }
                    // Interface language must be zh or ja and keeps the saved value when absent;
                    // hotkeys are replaced only when sent, a JSON null for them throws, and they
                    // are validated either way before the save.
                    if (request.Method == "POST" && path == "/api/preferences")
                    {
                        using (var document = JsonDocument.Parse(request.Body))
                        {
                        var root = document.RootElement;
                        lock (Gate)
                        {
                            var theme = JsonSerializer.Deserialize<AppearanceTheme>(
                                JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current, NetworkJsonOptions),
                                AppearanceStore.JsonOptions);
                            var language = String(root, "interfaceLanguage", theme.InterfaceLanguage);
                            if (language != "zh" && language != "ja")
                                throw new InvalidDataException("请选择中文或日本語");
                            theme.InterfaceLanguage = language;
                            if (root.TryGetProperty("hotkeys", out var hotkeys))
                                theme.Hotkeys = JsonSerializer.Deserialize<HotkeySettings>(
                                    hotkeys.GetRawText(), AppearanceStore.JsonOptions)
                                    ?? throw new InvalidDataException("缺少快捷键设置");
                            HotkeyBinding.Validate(theme.Hotkeys);
                            AppearanceStore.Save(theme);
                            Json(network, new { ok = true, interfaceLanguage = theme.InterfaceLanguage,
                                hotkeys = theme.Hotkeys });
                        }
                        return;
                        }
                    }
                    // Applies the body's state and preset, with preset defaulting to poster, to a
                    // copy of the theme. It imports changed art and bg images and new fonts,
                    // checks that custom images match the state's ids, then saves. After that it
                    // updates the plugin's player name and name.txt, all under Gate.
                    if (request.Method == "POST" && path == "/api/theme")
                    {
                        using (var document = JsonDocument.Parse(request.Body))
                        {
                        var root = document.RootElement;
                        lock (Gate)
                        {
                            var theme = JsonSerializer.Deserialize<AppearanceTheme>(
                                JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current, NetworkJsonOptions),
                                AppearanceStore.JsonOptions);
                            // GetProperty throws when state is missing, and the catch in Handle
                            // turns that into a 400.
                            theme.State = JsonSerializer.Deserialize<AppearanceState>(
                                root.GetProperty("state").GetRawText(), AppearanceStore.JsonOptions);
                            theme.Preset = String(root, "preset", "poster");
                            // A display replacement gets a new file name, so a kept crop can never
                            // inherit an older or corrupt asset through its stable resource id.
                            if (root.TryGetProperty("resources", out var resources))
                                foreach (var kind in new[] { "art", "bg" })
                                    if (resources.TryGetProperty(kind, out var item)
                                        && item.ValueKind == JsonValueKind.Object)
                                    {
                                        // An image is imported only when its id is non-empty and
                                        // differs from the stored one; a known id leaves the
                                        // stored file, original and crop untouched, so the client
                                        // need not resend the data.
                                        var id = String(item, "id");
                                        if (!string.IsNullOrWhiteSpace(id)
                                            && (!theme.Images.TryGetValue(kind, out var current) || current.Id != id))
                                        {
                                            var src = String(item, "src");
                                            if (src == null || !src.StartsWith("data:"))
                                                throw new InvalidDataException("图片尚未导入，请重新选择文件");
                                            var file = SaveData(src, "image", kind);
                                            // originalSrc falls back to src; when it isn't a data
                                            // URL, the previous original is kept, or the new file
                                            // serves as its own original if there was none.
                                            var originalSource = String(item, "originalSrc", src);
                                            var originalFile = originalSource.StartsWith("data:")
                                                ? SaveData(originalSource, "image", kind + "-original")
                                                : current?.OriginalFile ?? file;
                                            theme.Images[kind] = new AppearanceResource
                                            {
                                                Id = id, File = file, OriginalFile = originalFile,
                                                Name = String(item, "name", "已导入图片"),
                                                Crop = item.TryGetProperty("crop", out var crop) ? crop.Clone() : null
                                            };
                                        }
                                    }
                            // Fonts are keyed by name and added once; a name already present is
                            // ignored even when new data arrives, and a missing src makes SaveData
                            // throw.
                            if (root.TryGetProperty("fonts", out var fonts))
                                foreach (var pair in fonts.EnumerateObject())
                                    if (!theme.Fonts.ContainsKey(pair.Name))
                                        theme.Fonts[pair.Name] = new AppearanceResource
                                        {
                                            Id = pair.Name,
                                            File = SaveData(
                                                String(pair.Value, "src"), "font", "font"),
                                            Name = String(
                                                pair.Value, "name", "自定义字体")
                                        };
                            // A kind set to custom must have a stored image whose id equals the id
                            // in the state; otherwise nothing is saved, and the client is asked to
                            // import the picture again.
                            foreach (var kind in new[] { "art", "bg" })
                                if ((kind == "art" ? theme.State.Art : theme.State.Bg) == "custom"
                                    && (!theme.Images.TryGetValue(kind, out var imported)
                                        || !theme.State.ImageIds.TryGetValue(kind, out var currentId)
                                        || imported.Id != currentId))
                                    throw new InvalidDataException("请重新导入" + (kind == "art" ? "人物图片" : "背景图片"));
                            AppearanceStore.Save(theme);
                            // The name reaches the plugin and name.txt only after the theme saved
                            // without throwing.
                            Plugin.PlayerName = theme.State.Name;
                            File.WriteAllText(Path.Combine(AppearanceStore.Root, "name.txt"), Plugin.PlayerName);
                        }
                        Plugin.Logger.LogInfo("[Appearance] 外观已保存并应用");
                        Json(network, new { ok = true, theme = AppearanceStore.Current });
                        return;
                        }
                    }
                    // Runs the B30 export on this request thread and reports success; a failure
                    // shows up here only if ExportB30Image throws.
                    if (request.Method == "POST" && path == "/api/export")
                    {
                        Plugin.ExportB30Image();
                        Json(network, new { ok = true });
                        return;
                    }
                    // Renders a draft: the body's state and preset go onto a theme copy that is
                    // validated but never saved, so previewing leaves the stored theme unchanged.
                    if (request.Method == "POST" && path == "/api/b30-preview.png")
                    {
                        using (var document = JsonDocument.Parse(request.Body))
                        {
                        AppearanceTheme theme;
                        lock (Gate)
                            theme = JsonSerializer.Deserialize<AppearanceTheme>(
                                JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current,
                                    NetworkJsonOptions), AppearanceStore.JsonOptions);
                        theme.State = JsonSerializer.Deserialize<AppearanceState>(
                            document.RootElement.GetProperty("state").GetRawText(), AppearanceStore.JsonOptions);
                        theme.Preset = String(document.RootElement, "preset", theme.Preset);
                        AppearanceStore.Validate(theme);
                        var snapshot = new RatingSnapshot();
                        var file = Path.Combine(AppearanceStore.Root, "appearance", "preview-b30-fast.png");
                        lock (PreviewFileGate)
                        {
                            if (!AppearanceRenderer.PreviewB30(file, theme.State.Name, snapshot.Rating,
                                                               snapshot.Charts, theme, 1000))
                                throw new IOException("B30 预览生成失败");
                            RespondFile(network, "image/png", file);
                        }
                        return;
                        }
                    }
                    // Overlay and B30 images render from the live current theme into separate
                    // fixed files, each under its own lock; deltaPreview=1 in the query swaps the
                    // real delta for a fixed +0.020 sample.
                    if (request.Method == "GET" && (path == "/api/overlay.png" || path == "/api/b30.png"))
                    {
                        var preview = Path.Combine(AppearanceStore.Root, "appearance",
                            path.EndsWith("overlay.png") ? "preview-overlay.png" : "preview-b30.png");
                        lock (path.EndsWith("overlay.png") ? OverlayFileGate : B30FileGate)
                        {
                        var snapshot = new RatingSnapshot();
                        if (path.EndsWith("overlay.png"))
                            AppearanceRenderer.SaveOverlay(preview, AppearanceStore.Current.State.Name,
                                RatingDeltaEffect.FormatRating(snapshot.Rating),
                                query.Split('&').Contains("deltaPreview=1") ? "+0.020" : snapshot.Delta);
                        else
                            AppearanceRenderer.ExportB30(preview, AppearanceStore.Current.State.Name,
                                snapshot.Rating, snapshot.Charts, AppearanceStore.Current.State.B30Jackets);
                        RespondFile(network, "image/png", preview);
                        }
                        return;
                    }
                    if (request.Method == "GET" && path.StartsWith("/assets/"))
                    {
                        // 预览资源必须来自活动文件，禁止 ../ 逃逸。
                        var name = path[8..];
                        // Only png, jpg, jpeg, webp, ttf and otf files are served, and both font
                        // types as font/ttf; any other extension or a missing file gets a 404.
                        // Imported files have content-hash names, which lets these responses be
                        // cached for an hour.
                        var file = AppearanceStore.SafePath(name);
                        var extension = Path.GetExtension(file).ToLowerInvariant();
                        var type = extension == ".png" ? "image/png" : extension == ".jpg" || extension == ".jpeg"
                            ? "image/jpeg" : extension == ".webp" ? "image/webp" : extension == ".ttf" || extension == ".otf" ? "font/ttf" : null;
                        if (type == null || !File.Exists(file)) { Respond(network, 404, "text/plain", Array.Empty<byte>()); return; }
                        RespondFile(network, type, file, true);
                        return;
                    }
                    // Any other method and path pair gets an empty 404.
                    Respond(network, 404, "text/plain", Array.Empty<byte>());
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning("[Appearance] 编辑器请求失败: " + e.Message);
                    try
                    {
                        // The error body carries the exception message as JSON; if this write
                        // fails as well, for example after a timeout, it is dropped.
                        Respond(network, 400, "application/json; charset=utf-8",
                                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = e.Message })));
                    }
                    catch { }
                }
                }
            }
        }

        /// <summary>
        /// Decodes a base64 data URL, checks its size and format, and stores it under
        /// appearance/assets with a name made from the label, the first 20 hex digits of its
        /// SHA-256, and the extension; it returns that relative path. Identical bytes map to the
        /// same name and are written once. Empty or non-data input, non-base64 text, a size of 0 or
        /// above 40 MiB, and content that fails the format check all throw.
        /// </summary>
        static string SaveData(string data, string kind, string label)
        {
            if (string.IsNullOrEmpty(data) || !data.StartsWith("data:")) throw new InvalidDataException("文件数据缺失");
            var comma = data.IndexOf(',');
            if (comma < 0 || !data[..comma].Contains(";base64")) throw new InvalidDataException("文件编码无效");
            var encoded = data.AsSpan(comma + 1);
            // Every 4 base64 characters decode to at most 3 bytes, so this size always fits; for
            // example 8 characters give a 6-byte buffer, and padding makes the real length
            // smaller.
            var buffer = new byte[checked((encoded.Length + 3) / 4 * 3)];
            if (!Convert.TryFromBase64Chars(encoded, buffer, out var length))
                throw new FormatException("Invalid Base64 data");
            if (length == 0 || length > 40 * 1024 * 1024) throw new InvalidDataException("文件大小无效");
            string extension;
            // Fonts are judged by their first four bytes alone, whatever MIME type was declared;
            // only the OTTO tag is stored as .otf, and the other accepted signatures as .ttf.
            if (kind == "font")
            {
                var magic = length >= 4;
                magic = magic && (((buffer[0] == 0 && buffer[1] == 1 && buffer[2] == 0 && buffer[3] == 0)
                                   || Encoding.ASCII.GetString(buffer, 0, 4) == "OTTO"
                                   || Encoding.ASCII.GetString(buffer, 0, 4) == "ttcf"));
                if (!magic) throw new InvalidDataException("请选择有效的 TTF / OTF 字体");
                extension = Encoding.ASCII.GetString(buffer, 0, 4) == "OTTO" ? ".otf" : ".ttf";
            }
            else
            {
                // The extension comes from the declared MIME type, and the content must then start
                // with that format's signature bytes, so an image declared with the wrong type is
                // rejected rather than renamed.
                var mime = data[..comma];
                extension = mime.Contains("image/png") ? ".png" : mime.Contains("image/jpeg") ? ".jpg"
                    : mime.Contains("image/webp") ? ".webp" : null;
                if (extension == null) throw new InvalidDataException("请选择 PNG / JPG / WebP 图片");
                var matches = extension == ".png" ? length > 8 && buffer[0] == 137 && buffer[1] == 80 && buffer[2] == 78 && buffer[3] == 71
                    : extension == ".jpg" ? length > 3 && buffer[0] == 255 && buffer[1] == 216
                    : length > 12 && Encoding.ASCII.GetString(buffer, 0, 4) == "RIFF" && Encoding.ASCII.GetString(buffer, 8, 4) == "WEBP";
                if (!matches) throw new InvalidDataException("图片内容与格式不匹配");
            }
            var bytes = buffer.AsSpan(0, length);
            // Hashing the decoded bytes gives stable names: importing the same picture again
            // reuses the existing file.
            var hash = Convert.ToHexString(SHA256.HashData(bytes))[..20].ToLowerInvariant();
            var relative = "appearance/assets/" + label + "-" + hash + extension;
            var file = AppearanceStore.SafePath(relative);
            if (!File.Exists(file))
            {
                using (var target = File.Create(file)) target.Write(bytes);
            }
            return relative;
        }
        /// <summary>
        /// Reads the player name, rating, delta text and chart list together under
        /// Plugin.RatingDataGate so they match one another; the delta is an empty string when
        /// HasRatingDelta is false, and a null chart list becomes an empty one.
        /// </summary>
        class RatingSnapshot
        {
            public readonly string Name;
            public readonly string Delta;
            public readonly double Rating;
            public readonly List<ChartRating> Charts;
            public RatingSnapshot()
            {
                lock (Plugin.RatingDataGate)
                {
                    Name = Plugin.PlayerName; Rating = Plugin.PlayerRating;
                    Delta = Plugin.HasRatingDelta ? Plugin.RatingDeltaText : "";
                    Charts = Plugin.ChartRatings ?? new List<ChartRating>();
                }
            }
        }
    }
}
