/*
 * Runs a loopback-only HTTP server that serves the appearance editor page plus a JSON and PNG API,
 * and opens that page in a browser window from the game. OpenEditor calls Start, which binds the
 * first free port in a fixed range and starts an accept thread. Each connection goes to Handle on
 * the thread pool, which parses one request with ReadRequest, checks the per-process Token and the
 * Origin header, then dispatches by method and path. Settings changes copy AppearanceStore.Current
 * under Gate, edit the copy and save it, so a request that throws midway leaves the stored theme
 * as it was. Rendered PNGs are written to fixed files and streamed back while a per-file lock is
 * held, and uploaded data URLs go through SaveData into content-named asset files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DorraVik;

public static class AppearanceHost {
  /// <summary>
  /// Win32 window calls used only to find, restore and focus the editor window that OpenEditor
  /// launched.
  /// </summary>
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool IsWindow(IntPtr window);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool IsIconic(IntPtr window);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetWindowTextW(IntPtr window, StringBuilder text, int length);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool ShowWindow(IntPtr window, int command);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool SetForegroundWindow(IntPtr window);

  /// <summary>
  /// Holds the handle found by TrackEditorWindow; it stays stale after the window closes, which is
  /// why OpenEditor rechecks it with IsWindow.
  /// </summary>
  static IntPtr _editorWindow;
  /// <summary>
  /// 1 while a launch is in flight and 0 otherwise, changed only through Interlocked so a second
  /// call during the window search does not start another browser.
  /// </summary>
  static int _editorOpening;

  public static int Port => _port;
  /// <summary>
  /// Carries the Token in the query string, which Handle accepts as authorization; _port is 0 until
  /// Start has bound a port.
  /// </summary>
  public static string EditorUrl => "http://127.0.0.1:" + _port + "/?key=" + Token;

  /// <summary>
  /// Reuses the tracked window if it still exists; otherwise launches Edge in app mode when it is
  /// present in the Program Files (x86) folder, or else the default browser, then hands the set of
  /// already open editor windows to TrackEditorWindow so only the new one is adopted.
  /// </summary>
  public static void OpenEditor(){
    try{
      Start();
      if(_editorWindow != IntPtr.Zero && IsWindow(_editorWindow)){
        // Uses a different show command when the window is minimized (IsIconic), then brings it to
        // the front.
        ShowWindow(_editorWindow, IsIconic(_editorWindow) ? 9 : 5);
        SetForegroundWindow(_editorWindow);
        return;
      }
      // Returns without launching when another call already holds the flag; that call's
      // TrackEditorWindow clears it.
      if(Interlocked.CompareExchange(ref _editorOpening, 1, 0) != 0) return;
      var before = EditorWindows();
      string edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                 "Microsoft","Edge","Application","msedge.exe");
      if(File.Exists(edge)) Process.Start(new ProcessStartInfo(edge){
        UseShellExecute=false,
        ArgumentList={"--app=" + EditorUrl}
      });
      else Process.Start(new ProcessStartInfo(EditorUrl){UseShellExecute=true});
      ThreadPool.QueueUserWorkItem(TrackEditorWindow, before);
      Plugin.Logger.LogInfo("[Appearance] 外观编辑器已打开，保存后立即刷新游戏显示");
    } catch(Exception e){
      // Without this reset, a failure before the tracker is queued would leave the flag set and
      // block every later launch.
      Interlocked.Exchange(ref _editorOpening, 0);
      Plugin.Logger.LogError("[Appearance] 编辑器启动失败: " + e.Message);
    }
  }

  /// <summary>
  /// Prefix match on the three localized titles, ignoring case, so extra text after the title, or
  /// truncation by the 160-character buffer in EditorWindows, still matches.
  /// </summary>
  internal static bool IsEditorWindowTitle(string title) =>
    title.StartsWith("DorraVik 外观编辑器", StringComparison.OrdinalIgnoreCase) ||
    title.StartsWith("DorraVik 外観エディター", StringComparison.OrdinalIgnoreCase) ||
    title.StartsWith("DorraVik Appearance Editor", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Enumerates all top-level windows and collects those whose title passes IsEditorWindowTitle;
  /// the callback returns true so enumeration never stops early.
  /// </summary>
  static HashSet<IntPtr> EditorWindows(){
    var windows = new HashSet<IntPtr>();
    EnumWindows((window, _) => {
      var title = new StringBuilder(160);
      GetWindowTextW(window, title, title.Capacity);
      if(IsEditorWindowTitle(title.ToString())) windows.Add(window);
      return true;
    }, IntPtr.Zero);
    return windows;
  }

  /// <summary>
  /// Polls up to 100 times with 50 ms pauses, about 5 seconds in all, for an editor-titled window
  /// not in the before set, and adopts the first one found. If none appears, _editorWindow keeps
  /// its old value; either way the finally clears _editorOpening so OpenEditor can launch again.
  /// </summary>
  static void TrackEditorWindow(object? state){
    try {
      var before = (HashSet<IntPtr>)state!;
      for(int attempt = 0; attempt < 100; attempt++){
        foreach(var window in EditorWindows()) if(!before.Contains(window)){
          _editorWindow = window;
          return;
        }
        Thread.Sleep(50);
      }
    } finally {
      Interlocked.Exchange(ref _editorOpening, 0);
    }
  }
  /// <summary>
  /// Gate serializes every read-copy-save of AppearanceStore.Current; StartGate guards the listener
  /// fields; each file gate keeps one shared preview PNG from being rewritten while it is streamed.
  /// </summary>
  static readonly object Gate = new();
  static readonly object StartGate = new();
  static readonly object B30FileGate = new();
  static readonly object OverlayFileGate = new();
  static readonly object PreviewFileGate = new();
  static readonly object RecordsExportGate = new();
  /// <summary>
  /// Same settings as AppearanceStore.JsonOptions but compact, used for API responses and for the
  /// deep-copy round trips.
  /// </summary>
  static readonly JsonSerializerOptions NetworkJsonOptions = new(AppearanceStore.JsonOptions) {WriteIndented=false};
  /// <summary>
  /// 24 random bytes give a 48-character hex key, new on each process start; a request must carry
  /// it in the X-InFalsus-Key header or as key= in the query.
  /// </summary>
  static readonly string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

  /// <summary>
  /// Parsed form of one HTTP request; header names compare case-insensitively, and a repeated
  /// header keeps its last value.
  /// </summary>
  sealed class Request { public string Method=""; public string Path=""; public byte[]? Body; public Dictionary<string,string> Headers = new(StringComparer.OrdinalIgnoreCase); }

  /// <summary>
  /// Reads name, rating, delta and chart list together under Plugin.RatingDataGate so they belong
  /// to the same update; Delta is empty when there is no delta, and Charts is an empty list when
  /// Plugin.ChartRatings is null.
  /// </summary>
  sealed class RatingSnapshot {
    public readonly string Name; public readonly double Rating; public readonly string Delta;
    public readonly List<ChartRating> Charts;
    public RatingSnapshot(){
      lock(Plugin.RatingDataGate){
        Name = Plugin.PlayerName; Rating = Plugin.PlayerRating;
        Delta = Plugin.HasRatingDelta ? Plugin.RatingDeltaText : "";
        Charts = Plugin.ChartRatings ?? new List<ChartRating>();
      }
    }
  }
  static TcpListener? _listener;
  static volatile bool _running; static int _port;

  /// <summary>
  /// Does nothing under StartGate once a listener exists, so OpenEditor can call it on every press.
  /// </summary>
  public static void Start(){
    lock(StartGate){
      if(_listener != null) return;
      // Tries the ten loopback ports 53187 to 53196 in order and keeps the first that binds, e.g.
      // 53188 when 53187 is taken; if all ten fail, the IOException reaches OpenEditor's catch.
      for(int p=53187;p<53197;p++) try { var listener=new TcpListener(IPAddress.Loopback,p); listener.Start(); _listener=listener; _port=p; break; } catch(SocketException) {}
      if(_listener==null) throw new IOException("本地编辑器端口暂时不可用");
      _running=true;
      // The accept thread captures its own listener and stops once _running is cleared or the
      // listener is replaced, so Stop then Start does not leave two threads serving. An accept
      // error while still running is logged and retried after 500 ms, while the error caused by
      // Stop ends the loop.
      var activeListener=_listener;
      new Thread(()=>{ while(_running && _listener==activeListener) try { var c=activeListener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(HandleClient,c); } catch(Exception e){ if(!_running || _listener!=activeListener) break; Plugin.Logger.LogWarning("[Appearance] 编辑器连接: "+e.Message); Thread.Sleep(500); } }){IsBackground=true,Name="DorraVik Appearance Editor"}.Start();
      Plugin.Logger.LogInfo("[Appearance] F5 打开外观编辑器 · F6 显示/隐藏 · F7 导出 B30 到所选文件夹");
    }
  }
  static void HandleClient(object? state) => Handle((TcpClient)state!);

  /// <summary>
  /// Clearing _listener together with _running lets the accept thread treat the exception from Stop
  /// as shutdown and lets a later Start bind again.
  /// </summary>
  public static void Stop(){
    lock(StartGate){ _running=false; _listener?.Stop(); _listener=null; }
  }

  /// <summary>
  /// Reads one byte at a time until the blank line ending the headers, failing past 16384 bytes, so
  /// no body byte is consumed before Content-Length is known. The request line needs at least a
  /// method and a target; no Content-Length means an empty body, a non-numeric one throws from
  /// int.Parse, and over 64 MiB is refused. The body loop reads until complete and throws if the
  /// peer closes early.
  /// </summary>
  static Request ReadRequest(Stream stream){
    var raw = new List<byte>();
    int b;
    while((b=stream.ReadByte())>=0){ raw.Add((byte)b); if(raw.Count>16384) throw new InvalidDataException("请求头过长"); int n=raw.Count; if(n>=4&&raw[n-4]==13&&raw[n-3]==10&&raw[n-2]==13&&raw[n-1]==10) break; }
    string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split("\r\n");
    string[] first=lines[0].Split(' ');
    if(first.Length<2) throw new InvalidDataException("请求格式错误");
    var req=new Request{Method=first[0],Path=first[1]};
    foreach(var l in lines.Skip(1)){ int i=l.IndexOf(':'); if(i>0) req.Headers[l[..i].Trim()]=l[(i+1)..].Trim(); }
    int len=req.Headers.TryGetValue("Content-Length",out var s)?int.Parse(s):0;
    if(len<0||len>67108864) throw new InvalidDataException("图片数据过大");
    req.Body=new byte[len]; int off=0;
    while(off<len){ int r=stream.Read(req.Body,off,len-off); if(r==0) throw new EndOfStreamException(); off+=r; }
    return req;
  }
  /// <summary>
  /// Writes a complete response with Connection: close; any code other than 200, 403 and 404 gets
  /// the reason phrase Bad Request.
  /// </summary>
  static void Respond(NetworkStream stream,int code,string type,byte[] bytes){
    string reason = code switch { 200=>"OK",403=>"Forbidden",404=>"Not Found",_=>"Bad Request" };
    byte[] head=Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {reason}\r\nContent-Type: {type}\r\nContent-Length: {bytes.Length}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
    stream.Write(head); stream.Write(bytes);
  }

  /// <summary>
  /// Streams a file after a header whose Content-Length comes from the open file; cache=true lets
  /// the browser keep it for an hour, otherwise no-store.
  /// </summary>
  static void RespondFile(NetworkStream stream,string type,string file,bool cache=false){
    using var input=File.OpenRead(file);
    string policy = cache ? "private, max-age=3600" : "no-store";
    byte[] head=Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: {type}\r\nContent-Length: {input.Length}\r\nCache-Control: {policy}\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
    stream.Write(head); input.CopyTo(stream, 65536);
  }
  static void Json(NetworkStream s,object o)=>Respond(s,200,"application/json; charset=utf-8",JsonSerializer.SerializeToUtf8Bytes(o,NetworkJsonOptions));

  /// <summary>
  /// Returns fallback when the property is missing or is not a JSON string, so a number or null
  /// also yields fallback.
  /// </summary>
  static string? String(JsonElement root,string key,string? fallback=null)=>
    root.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():fallback;

  /// <summary>
  /// Returns the unescaped value of the first pair whose name matches exactly; for
  /// "offset=20&amp;songId=a%20b", key songId gives "a b", and a missing key gives fallback.
  /// </summary>
  static string Query(string query,string key,string fallback){
    foreach(string part in query.Split('&')){
      if(!part.StartsWith(key+"=",StringComparison.Ordinal)) continue;
      return Uri.UnescapeDataString(part[(key.Length+1)..]);
    }
    return fallback;
  }

  /// <summary>
  /// Deep-copies the current theme by serializing and deserializing it under Gate, so callers can
  /// change the copy without touching AppearanceStore.Current. Callers already inside lock(Gate)
  /// re-enter the same monitor on their own thread, which C# locks allow.
  /// </summary>
  static AppearanceTheme ThemeSnapshot(){
    lock(Gate) return JsonSerializer.Deserialize<AppearanceTheme>(
      JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current,NetworkJsonOptions),
      AppearanceStore.JsonOptions)!;
  }
  /// <summary>
  /// Prefers the gzip-compressed page embedded in the assembly. Otherwise it reads
  /// DorraVikEditor.html next to the DLL.
  /// </summary>
  public static string EditorDocument(){
    using Stream? compressed=typeof(AppearanceHost).Assembly.GetManifestResourceStream("DorraVik.Editor.html.gz");
    if(compressed!=null){
      using var gzip=new GZipStream(compressed,CompressionMode.Decompress);
      using var reader=new StreamReader(gzip,Encoding.UTF8);
      return reader.ReadToEnd();
    }
    return File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(AppearanceHost).Assembly.Location)!,
      "DorraVikEditor.html"));
  }

  /// <summary>
  /// Serves one request per connection, with 20-second send and receive timeouts; reading goes
  /// through the BufferedStream while responses go to the raw NetworkStream. Any exception is
  /// logged and answered with a 400 whose JSON body carries the message; if that write also fails
  /// it is ignored.
  /// </summary>
  static void Handle(TcpClient client){
    using(client){ client.ReceiveTimeout=20000; client.SendTimeout=20000; using var raw=client.GetStream(); using var stream=new BufferedStream(raw, 8192); try {
      var req=ReadRequest(stream);
      // Prefixing the loopback base turns the request target into an absolute Uri, so AbsolutePath
      // and Query separate path and query string.
      var uri = new Uri("http://127.0.0.1:" + _port + req.Path);
      string path = Uri.UnescapeDataString(uri.AbsolutePath);
      string query = uri.Query.TrimStart('?');
      // Authorization is checked before every route, the page itself included; the Origin header,
      // when sent, must then equal this server's own origin.
      bool authorized = (req.Headers.TryGetValue("X-InFalsus-Key", out var headerKey) && headerKey == Token)
        || query.Split('&').Any(part => part=="key="+Token);
      if(!authorized){ Respond(raw,403,"text/plain",Encoding.UTF8.GetBytes("请从游戏内按 "+AppearanceStore.Current.Hotkeys.Editor+" 打开编辑器 / Open the editor from the game")); return; }
      if(req.Headers.TryGetValue("Origin",out var origin) && origin != "http://127.0.0.1:" + _port)
        throw new InvalidDataException("请求来源不匹配");
      // These routes call PresentationState.WaitForIdle before doing their work; all other routes
      // proceed at once.
      bool competesForGpu = path is "/api/play-history" or "/api/records-preview.png"
        or "/api/records-export" or "/api/export" or "/api/b30-preview.png"
        or "/api/overlay.png" or "/api/b30.png";
      if(competesForGpu) PresentationState.WaitForIdle();

      // Replaces the <!--IF_HOST--> marker with a script setting window.IF_HOST, exposing the key
      // and port to the page's scripts.
      if(req.Method=="GET" && path=="/"){
        var html=EditorDocument().Replace("<!--IF_HOST-->",
          "<script>window.IF_HOST="+JsonSerializer.Serialize(new{key=Token,port=_port})+";</script>");
        var body=Encoding.UTF8.GetBytes(html);
        Respond(raw,200,"text/html; charset=utf-8",body);
      } else if(req.Method=="GET" && path=="/api/state"){
        var snapshot=new RatingSnapshot();
        // Only the first 39 charts are sent, ranked from 1 in list order, so index 0 becomes rank
        // 1.
        var charts=snapshot.Charts.Take(39);
        Json(raw,new{
          gameplayOpen=PresentationState.Gameplay,
          songTitle=SongTitles.Equipped(AppearanceStore.Current),
          packBackground=PackBackgrounds.Equipped(AppearanceStore.Current),
          state=AppearanceStore.Current,
          exportDirectory=B30ExportFiles.ResolveDirectory(
            AppearanceStore.Current.ExportDirectory),
          defaultExportDirectory=B30ExportFiles.DefaultDirectory,
          rating=snapshot.Rating, ratingText=RatingDeltaEffect.FormatRating(snapshot.Rating),
          delta=snapshot.Delta, name=snapshot.Name,
          b30=charts.Select((c,i)=>new{
            rank=i+1,songId=c.SongId,name=SongInfoCache.GetName(c.SongId),
            artist=SongInfoCache.GetArtist(c.SongId),
            @base=SongInfoCache.GetBaseName(c.SongId),rating=c.Rating,score=c.Score,
            difficulty=c.Difficulty,color=ChartBadge.DifficultyColor(c.Difficulty),
            constant=c.Constant, pace=c.PaceValue, grade=ChartBadge.Grade(c.Score),
            clear=ChartBadge.Clear(c), fc=c.IsFC, pm=c.IsPM})
        });
      } else if(req.Method=="GET" && path=="/api/collections"){
        var theme=ThemeSnapshot();
        Json(raw,new{
          songTitles=SongTitles.Collection(theme),
          songTitle=SongTitles.Equipped(theme),
          songTitleId=theme.SongTitleId,songTitleTier=theme.SongTitleTier,
          databaseError=CollectibleArchive.LastSaveError!=null
        });
      } else if(req.Method=="GET" && path=="/api/pack-backgrounds"){
        var theme=ThemeSnapshot();
        Json(raw,new{
          packBackgrounds=PackBackgrounds.Collection(theme),
          packBackground=PackBackgrounds.Equipped(theme),
          packBackgroundId=theme.PackBackgroundId,
          packBackgroundTier=theme.PackBackgroundTier,
          packBackgroundVariant=theme.PackBackgroundVariant,
          databaseError=CollectibleArchive.LastSaveError!=null
        });
      } else if(req.Method=="POST" && path=="/api/pack-background"){
        // An empty packId skips the unlock check and is saved as is; a non-empty one must pass
        // PackBackgrounds.CanEquip for the tier and variant, which default to static and base.
        using var d=JsonDocument.Parse(req.Body!);
        string id=String(d.RootElement,"packId","")!.Trim();
        string tier=String(d.RootElement,"tier","static")!;
        string variant=String(d.RootElement,"variant","base")!;
        if(id.Length>0 && !PackBackgrounds.CanEquip(id,tier,variant))
          throw new InvalidDataException("该曲包背景尚未解锁");
        // Copy, edit, save and reply all stay under Gate so concurrent saves cannot overwrite each
        // other's fields.
        lock(Gate){
          var next=ThemeSnapshot();
          next.PackBackgroundId=id;next.PackBackgroundTier=tier;next.PackBackgroundVariant=variant;
          AppearanceStore.Save(next);
          Json(raw,new{ok=true,packBackground=PackBackgrounds.Equipped(next)});
        }
      } else if(req.Method=="POST" && path=="/api/song-title"){
        // Same pattern as the pack background route: an empty songId bypasses CanEquip, and tier
        // defaults to gold.
        using var d=JsonDocument.Parse(req.Body!);
        string id=String(d.RootElement,"songId","")!.Trim();
        string tier=String(d.RootElement,"tier","gold")!;
        if(id.Length>0 && !SongTitles.CanEquip(id,tier))
          throw new InvalidDataException("该称号尚未解锁");
        lock(Gate){
          var next=ThemeSnapshot();
          next.SongTitleId=id;next.SongTitleTier=tier;
          AppearanceStore.Save(next);
          Json(raw,new{ok=true,songTitle=SongTitles.Equipped(next)});
        }
      } else if(req.Method=="GET" && path=="/api/play-history"){
        // A missing or non-numeric offset leaves offset at 0, since TryParse writes 0 on failure.
        int.TryParse(Query(query,"offset","0"),out int offset);
        Json(raw,PlayHistoryStore.View(
          Query(query,"songId",""),Query(query,"difficulty",""),offset,ThemeSnapshot()));
      } else if(req.Method=="GET" && path=="/api/records"){
        var snapshot=new RatingSnapshot();
        var theme=ThemeSnapshot();
        // Level defaults to 10.8, pack to empty and difficulty to all; the history revision and
        // appearance generation are returned with the view.
        var view=CompletionRecords.Create(Query(query,"level","10.8"),
          snapshot.Charts,theme,theme.State.Name,snapshot.Rating,Query(query,"pack",""),
          Query(query,"difficulty","all"));
        Json(raw,new{completions=view,historyRevision=PlayHistoryStore.Revision,
          appearanceGeneration=AppearanceStore.Generation,
          exportDirectory=B30ExportFiles.ResolveDirectory(theme.ExportDirectory)});
      } else if(req.Method=="POST" && path=="/api/records-preview.png"){
        // Builds the same view as /api/records from the POST body, with the level passed through
        // NormalizeLevel first.
        using var d=JsonDocument.Parse(req.Body!);
        string level=CompletionRecords.NormalizeLevel(String(d.RootElement,"level","10.8"));
        var snapshot=new RatingSnapshot(); var theme=ThemeSnapshot();
        var view=CompletionRecords.Create(level,snapshot.Charts,theme,theme.State.Name,snapshot.Rating,
          String(d.RootElement,"pack",""),String(d.RootElement,"difficulty","all"));
        string file=Path.Combine(AppearanceStore.Root,"appearance","preview-records.png");
        // PreviewFileGate is held across rendering and streaming because every call writes the
        // same preview-records.png; the B30 preview route shares this gate.
        lock(PreviewFileGate){ if(!AppearanceRenderer.CompletionTable(file,view,theme,true)) throw new IOException("完成表预览生成失败"); RespondFile(raw,"image/png",file); }
      } else if(req.Method=="POST" && path=="/api/records-export"){
        using var d=JsonDocument.Parse(req.Body!);
        string level=CompletionRecords.NormalizeLevel(String(d.RootElement,"level","10.8"));
        var snapshot=new RatingSnapshot(); var theme=ThemeSnapshot();
        var view=CompletionRecords.Create(level,snapshot.Charts,theme,theme.State.Name,snapshot.Rating,
          String(d.RootElement,"pack",""),String(d.RootElement,"difficulty","all"));
        // Creates the export folder if needed; CreateDirectory does nothing when it already
        // exists.
        string directory=B30ExportFiles.ResolveDirectory(theme.ExportDirectory); Directory.CreateDirectory(directory);
        string file;
        // Choosing the file name and writing the image happen under one lock, so two exports
        // cannot interleave between those steps.
        lock(RecordsExportGate){
          file=CompletionRecords.NewExportPath(view,directory);
          if(!AppearanceRenderer.CompletionTable(file,view,theme,false))throw new IOException("完成表导出失败");
        }
        Plugin.Logger.LogInfo("[Records] 已导出 "+file);
        Json(raw,new{ok=true,path=file,level=view.Level,pack=view.PackId,
          difficulty=view.Difficulty,completions=view.Counts});
      } else if(req.Method=="POST" && path=="/api/export-directory/browse"){
        using var d=JsonDocument.Parse(req.Body!); string current=B30ExportFiles.ResolveDirectory(
          String(d.RootElement,"directory",AppearanceStore.Current.ExportDirectory));
        // Opens the folder picker at the resolved current directory; a null result is reported as
        // cancelled.
        string? selected=ExportFolderPicker.Browse(current);
        Json(raw,new{cancelled=selected==null,directory=selected});
      } else if(req.Method=="POST" && path=="/api/export-directory"){
        using var d=JsonDocument.Parse(req.Body!);
        // Only ExportDirectory changes on the copied theme; NormalizeDirectory receives the posted
        // value, or empty when it is absent or not a string.
        lock(Gate){
          var next=JsonSerializer.Deserialize<AppearanceTheme>(
            JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current,NetworkJsonOptions),
            AppearanceStore.JsonOptions)!;
          next.ExportDirectory=B30ExportFiles.NormalizeDirectory(String(d.RootElement,"directory",""));
          AppearanceStore.Save(next);
          Json(raw,new{ok=true,exportDirectory=B30ExportFiles.ResolveDirectory(next.ExportDirectory),
            defaultExportDirectory=B30ExportFiles.DefaultDirectory});
        }
      } else if(req.Method=="POST" && path=="/api/preferences"){
        using var d=JsonDocument.Parse(req.Body!); var root=d.RootElement;
        lock(Gate){
          var next=JsonSerializer.Deserialize<AppearanceTheme>(
            JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current,NetworkJsonOptions),
            AppearanceStore.JsonOptions)!;
          // interfaceLanguage defaults to the current value and only zh, ja and en pass; hotkeys
          // is optional, but a JSON null there fails the request.
          string language=String(root,"interfaceLanguage",next.InterfaceLanguage)!;
          if(language!="zh" && language!="ja" && language!="en")
            throw new InvalidDataException("请选择中文、日本語或 English");
          next.InterfaceLanguage=language;
          if(root.TryGetProperty("hotkeys", out var hotkeyElement))
            next.Hotkeys=JsonSerializer.Deserialize<HotkeySettings>(hotkeyElement.GetRawText(),
              AppearanceStore.JsonOptions) ?? throw new InvalidDataException("缺少快捷键设置");
          // Validation runs on the copy before Save, so invalid hotkeys leave the stored theme
          // unchanged.
          HotkeyBinding.Validate(next.Hotkeys); AppearanceStore.Save(next);
          Json(raw,new{ok=true,interfaceLanguage=next.InterfaceLanguage,hotkeys=next.Hotkeys});
        }
      } else if(req.Method=="POST" && path=="/api/theme"){
        using var d=JsonDocument.Parse(req.Body!); var root=d.RootElement;
        lock(Gate){
          var next=JsonSerializer.Deserialize<AppearanceTheme>(JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current,NetworkJsonOptions),AppearanceStore.JsonOptions)!;
          // state is required: GetProperty throws when it is absent and Handle answers with 400.
          // preset defaults to poster.
          next.State=JsonSerializer.Deserialize<AppearanceState>(root.GetProperty("state").GetRawText(),AppearanceStore.JsonOptions)!;
          next.Preset=String(root,"preset","poster")!;
          if(root.TryGetProperty("resources", out var resources)){
            // Only the art and bg groups are imported. An entry with a blank id is skipped, and
            // one whose id matches the stored image is kept without new data, so re-saving an
            // unchanged theme needs no image bytes.
            foreach(string group in new[]{"art","bg"}){
              if(!resources.TryGetProperty(group,out var r) || r.ValueKind!=JsonValueKind.Object) continue;
              string? id=String(r,"id");
              if(string.IsNullOrWhiteSpace(id)) continue;
              if(next.Images.TryGetValue(group, out var existing) && existing.Id==id) continue;
              string src=String(r,"src") ?? throw new InvalidDataException("图片尚未导入，请重新选择文件");
              if(!src.StartsWith("data:")) throw new InvalidDataException("图片尚未导入，请重新选择文件");
              string file=SaveData(src,"image",group);
              string originalSrc=String(r,"originalSrc",src)!;
              // The original image is saved under a -original label when originalSrc is a data
              // URL; otherwise the previous original is kept, or the newly saved file when there
              // was none.
              string? originalFile=originalSrc.StartsWith("data:")
                ? SaveData(originalSrc,"image",group+"-original") : existing?.OriginalFile ?? file;
              next.Images[group]=new AppearanceResource{Id=id,File=file,OriginalFile=originalFile,
                Name=String(r,"name","已导入图片")!,Crop=r.TryGetProperty("crop",out var crop)?crop.Clone(): null};
            }
          }
          // Fonts are added only under names not yet present; an existing name keeps its stored
          // file even if new data is posted.
          if(root.TryGetProperty("fonts", out var fonts))
            foreach(var item in fonts.EnumerateObject()) if(!next.Fonts.ContainsKey(item.Name)) next.Fonts[item.Name]=new AppearanceResource{Id=item.Name,File=SaveData(String(item.Value,"src")!,"font","font"),Name=String(item.Value,"name","自定义字体")!};
          // A group set to custom must point at an imported image whose id equals State.ImageIds
          // for that group; otherwise the request fails before the theme is saved.
          foreach(string group in new[]{"art","bg"}){
            if((group=="art"?next.State.Art:next.State.Bg)!="custom") continue;
            if(!next.Images.TryGetValue(group,out var resource) || !next.State.ImageIds.TryGetValue(group,out string? id) || resource.Id!=id)
              throw new InvalidDataException("请重新导入" + (group=="art"?"人物图片":"背景图片"));
          }
          AppearanceStore.Save(next);
          // After saving, the player name is also pushed to Plugin and written to name.txt under
          // AppearanceStore.Root.
          Plugin.PlayerName=next.State.Name;
          File.WriteAllText(Path.Combine(AppearanceStore.Root,"name.txt"),Plugin.PlayerName);
        }
        Plugin.Logger.LogInfo("[Appearance] 外观已保存并应用");
        Json(raw,new{ok=true,theme=AppearanceStore.Current});
      } else if(req.Method=="POST" && path=="/api/export"){
        // Rendering and writing the image is left to Plugin.ExportB30Image; this route only
        // reports ok.
        Plugin.ExportB30Image(); Json(raw,new{ok=true});
      } else if(req.Method=="POST" && path=="/api/b30-preview.png"){
        using var d=JsonDocument.Parse(req.Body!);
        // Copies the saved theme, then overlays the posted state and preset (defaulting to the
        // current one) without saving, so the preview shows unsaved edits; Validate runs on that
        // copy.
        AppearanceTheme theme; lock(Gate)
          theme = JsonSerializer.Deserialize<AppearanceTheme>(
            JsonSerializer.SerializeToUtf8Bytes(AppearanceStore.Current,NetworkJsonOptions),
            AppearanceStore.JsonOptions)!;
        theme.State=JsonSerializer.Deserialize<AppearanceState>(
          d.RootElement.GetProperty("state").GetRawText(),AppearanceStore.JsonOptions)!;
        theme.Preset=String(d.RootElement,"preset",theme.Preset)!;
        AppearanceStore.Validate(theme);
        var snapshot=new RatingSnapshot();
        string file=Path.Combine(AppearanceStore.Root,"appearance","preview-b30-fast.png");
        lock(PreviewFileGate){
          if(!AppearanceRenderer.PreviewB30(file,theme.State.Name,snapshot.Rating,snapshot.Charts,theme,1000))
            throw new IOException("B30 预览生成失败");
          RespondFile(raw,"image/png",file);
        }
      } else if(req.Method=="GET" && (path=="/api/overlay.png" || path=="/api/b30.png")){
        // overlay.png and b30.png each render into their own preview file under their own gate,
        // using the saved theme, not unsaved editor state.
        string file=Path.Combine(AppearanceStore.Root,"appearance",
          path.EndsWith("overlay.png")?"preview-overlay.png":"preview-b30.png");
        lock(path.EndsWith("overlay.png")?OverlayFileGate:B30FileGate){
          var snapshot=new RatingSnapshot();
          // deltaPreview=1 in the query replaces the live delta with the sample +0.020.
          if(path.EndsWith("overlay.png")) AppearanceRenderer.SaveOverlay(file,
            AppearanceStore.Current.State.Name,RatingDeltaEffect.FormatRating(snapshot.Rating),
            query.Split('&').Contains("deltaPreview=1")?"+0.020":snapshot.Delta,1);
          else AppearanceRenderer.ExportB30(file,AppearanceStore.Current.State.Name,
            snapshot.Rating,snapshot.Charts,AppearanceStore.Current.State.B30Jackets);
          RespondFile(raw,"image/png",file);
        }
      } else if(req.Method=="GET" && path.StartsWith("/assets/")){
        // path[8..] drops the 8-character "/assets/" prefix and SafePath resolves the rest; only
        // png, jpg/jpeg, webp, ttf and otf are served, with the one-hour cache header, and other
        // types or missing files get 404.
        string full=AppearanceStore.SafePath(path[8..]); string ext=Path.GetExtension(full).ToLowerInvariant();
        string? type=ext switch {".png"=>"image/png",".jpg"or".jpeg"=>"image/jpeg",".webp"=>"image/webp",".ttf"or".otf"=>"font/ttf",_=>null};
        if(type==null || !File.Exists(full)) Respond(raw,404,"text/plain",Array.Empty<byte>());
        else RespondFile(raw,type,full,true);
      } else Respond(raw,404,"text/plain",Array.Empty<byte>());
      } catch(Exception e) { Plugin.Logger.LogWarning("[Appearance] 编辑器请求失败: "+e.Message); try{Respond(raw,400,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{error=e.Message})));}catch{} }
    } }
  /// <summary>
  /// Decodes a base64 data URL, checks its size and leading bytes against the claimed type, and
  /// writes it to appearance/assets/&lt;label&gt;-&lt;hash&gt;&lt;ext&gt;, returning that relative
  /// path.
  /// </summary>
  static string SaveData(string data,string kind,string label){
    if(string.IsNullOrEmpty(data)||!data.StartsWith("data:")) throw new InvalidDataException("文件数据缺失");
    int c=data.IndexOf(',');
    if(c<0||!data[..c].Contains(";base64")) throw new InvalidDataException("文件编码无效");
    var encoded=data.AsSpan(c+1);
    // Base64 yields at most 3 bytes per 4 characters, so 8 characters get a 6-byte buffer; length
    // then holds the decoded count.
    byte[] raw=new byte[(encoded.Length+3)/4*3];
    if(!Convert.TryFromBase64Chars(encoded,raw,out int length)) throw new FormatException("Invalid Base64 data");
    // Decoded data must be between 1 byte and 40 MiB.
    if(length<=0||length>41943040) throw new InvalidDataException("文件大小无效");
    string ext;
    if(kind=="font"){
      // Fonts must start with one of three font signatures; only OTTO maps to .otf, and the other
      // two, ttcf included, are saved as .ttf.
      bool valid=length>=4 && (((Encoding.ASCII.GetString(raw,0,4)=="OTTO") || (raw[0]==0&&raw[1]==1&&raw[2]==0&&raw[3]==0) || (Encoding.ASCII.GetString(raw,0,4)=="ttcf")));
      if(!valid)throw new InvalidDataException("请选择有效的 TTF / OTF 字体");
      ext=Encoding.ASCII.GetString(raw,0,4)=="OTTO"?".otf":".ttf";
    }else{
      // For images the extension comes from the MIME type in the data URL header, and the
      // content's leading bytes must then match that format.
      string mime=data[..c]; ext=mime.Contains("image/png")?".png":mime.Contains("image/jpeg")?".jpg":mime.Contains("image/webp")?".webp":"";
      if(ext=="") throw new InvalidDataException("请选择 PNG / JPG / WebP 图片");
      bool ok = ext==".png" ? length>8&&raw[0]==137&&raw[1]==80&&raw[2]==78&&raw[3]==71
        : ext==".jpg" ? length>3&&raw[0]==255&&raw[1]==216
        : length>12&&Encoding.ASCII.GetString(raw,0,4)=="RIFF"&&Encoding.ASCII.GetString(raw,8,4)=="WEBP";
      if(!ok) throw new InvalidDataException("图片内容与格式不匹配");
    }
    var span=raw.AsSpan(0,length);
    // The name uses the first 20 hex digits of the content's SHA-256, so identical uploads map to
    // the same file and an existing file is not rewritten.
    string hash=Convert.ToHexString(SHA256.HashData(span))[..20].ToLowerInvariant();
    string rel="appearance/assets/"+label+"-"+hash+ext, full=AppearanceStore.SafePath(rel);
    if(!File.Exists(full)) using(var f=File.Create(full)) f.Write(span);
    return rel;
  }
  /// <summary>
  /// Signature of the EnumWindows callback; returning true continues enumeration.
  /// </summary>
  delegate bool WindowVisitor(IntPtr window, IntPtr parameter);
}
