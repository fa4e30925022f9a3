using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using DorraVik;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace DorraVik {
public static class ExportFolderPicker {
    public const string Title = "选择 B30 导出文件夹";
    private static int _busy;

    [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog {
        [PreserveSig] int Show(IntPtr owner);
        void SetFileTypes(uint count, IntPtr types);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem result);
        void AddPlace(IShellItem folder, uint placement);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr reserved, uint mode);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, out IShellItem item);

    public static string Browse(string initialDirectory, IntPtr? owner = null) {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            throw new InvalidOperationException("文件夹选择窗口已打开，请先完成或取消选择");
        string selected = null; Exception failure = null;
        var parent = owner ?? GetForegroundWindow();
        var thread = new Thread(() => {
            bool initialized = false;
            IFileDialog dialog = null; IShellItem initial = null, result = null;
            try {
                Marshal.ThrowExceptionForHR(CoInitializeEx(IntPtr.Zero, 2)); initialized = true;
                dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")));
                dialog.GetOptions(out var opts);
                const uint PickFolders = 0x20, ForceFileSystem = 0x40, NoChangeDir = 0x8, PathMustExist = 0x800, DontAddToRecent = 0x2000000;
                dialog.SetOptions(opts | PickFolders | ForceFileSystem | NoChangeDir | PathMustExist | DontAddToRecent);
                dialog.SetTitle(Title); dialog.SetOkButtonLabel("选择文件夹");
                var folder = initialDirectory;
                while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) folder = Path.GetDirectoryName(folder);
                if (!string.IsNullOrEmpty(folder)) {
                    var iid = typeof(IShellItem).GUID;
                    if (SHCreateItemFromParsingName(folder, IntPtr.Zero, ref iid, out initial) == 0) dialog.SetFolder(initial);
                }
                int hr = dialog.Show(parent);
                if (hr == unchecked((int)0x800704C7)) return;
                Marshal.ThrowExceptionForHR(hr);
                dialog.GetResult(out result);
                result.GetDisplayName(0x80058000, out var ptr);
                try { selected = B30ExportFiles.NormalizeDirectory(Marshal.PtrToStringUni(ptr)); }
                finally { Marshal.FreeCoTaskMem(ptr); }
            } catch (Exception ex) { failure = ex; }
            finally {
                if (result != null) Marshal.FinalReleaseComObject(result);
                if (initial != null && !ReferenceEquals(initial, result)) Marshal.FinalReleaseComObject(initial);
                if (dialog != null) Marshal.FinalReleaseComObject(dialog);
                if (initialized) CoUninitialize();
            }
        }) { IsBackground = true, Name = "DorraVik export folder picker" };
        try {
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(); thread.Join();
        } finally { Interlocked.Exchange(ref _busy, 0); }
        if (failure != null) throw new InvalidOperationException("无法选择导出文件夹：" + failure.Message, failure);
        return selected;
    }
}

internal static class FrameBuffers {
    private static readonly object Gate = new();
    private static byte[] _first, _second; private static int _length;
    public static byte[] Rent(int length) {
        lock (Gate) {
            if (_length != length) { _first = _second = null; _length = length; }
            if (_first != null) { var result = _first; _first = _second; _second = null; return result; }
        }
        return new byte[length];
    }
    public static void Return(byte[] buffer) {
        if (buffer == null) return; lock (Gate) {
            if (buffer.Length != _length) return;
            if (_first == null) _first = buffer; else if (_second == null) _second = buffer;
        }
    }
    public static void Clear() { lock (Gate) { _first = _second = null; _length = 0; } }
}

internal static class GameOverlayBridge {
    internal sealed class Frame : IDisposable {
        public int Width, Height, Generation;
        public byte[] Rgba;
        internal bool AllowIntermediate;
        public void Dispose() => FrameBuffers.Return(Interlocked.Exchange(ref Rgba, null));
    }
    internal struct Pose {
        public int X, Y, Width, Height, ClientWidth, ClientHeight;
        public float Alpha;
        public bool Map(int screenWidth, int screenHeight, out float x, out float y, out float width, out float height) {
            x = y = width = height = 0;
            if (ClientWidth <= 0 || ClientHeight <= 0 || screenWidth <= 0 || screenHeight <= 0) return false;
            var scaleX = (float)screenWidth / ClientWidth;
            var scaleY = (float)screenHeight / ClientHeight;
            x = X * scaleX; y = Y * scaleY;
            width = Width * scaleX; height = Height * scaleY;
            return width > 0 && height > 0;
        }
    }
    private static readonly object Gate = new();
    private static Frame _pending;
    private static Pose _pose;
    private static int _displayedGeneration = -1;
    private static volatile bool _available, _ready;
    public static bool Enabled => AppearanceStore.Current.State.Canvas["overlay"].IncludeInGameScreenshots;
    public static bool WantsFrame => !PresentationState.Gameplay && Enabled && _available;
    public static bool UseGameRenderer => WantsFrame && _ready;
    public static void SetAvailable(bool value) { _available = value; if (!value) Reset(); }
    public static void SetReady(bool value) => _ready = value;
    public static byte WindowAlpha(float alpha) => (byte)Math.Clamp((int)(alpha * 255 * (UseGameRenderer ? 0 : 1)), 0, 255);
    public static void SetPose(Pose pose) { lock (Gate) _pose = pose; }
    public static Pose GetPose() { lock (Gate) return _pose; }
    public static void Reset() {
        _ready = false;
        Volatile.Write(ref _displayedGeneration, -1);
        Interlocked.Exchange(ref _pending, null)?.Dispose();
    }
    public static Frame TakeFrame() {
        var frame = Interlocked.Exchange(ref _pending, null);
        if (frame != null && (!WantsFrame || frame.Generation < Volatile.Read(ref _displayedGeneration) ||
            (!frame.AllowIntermediate && frame.Generation != AppearanceStore.Generation))) {
            frame.Dispose(); frame = null;
        }
        if (frame != null) Volatile.Write(ref _displayedGeneration, frame.Generation);
        return frame;
    }
    public static unsafe void PublishBitmap(IntPtr scan0, int stride, int width, int height, int generation,
        bool allowIntermediate = false) {
        if (!WantsFrame || generation < Volatile.Read(ref _displayedGeneration) ||
            (!allowIntermediate && generation != AppearanceStore.Generation)) return;
        var frame = new Frame { Width = width, Height = height, Generation = generation,
            AllowIntermediate = allowIntermediate, Rgba = FrameBuffers.Rent(checked(width * height * 4)) };
        try {
            fixed (byte* output = frame.Rgba)
                for (int y = 0; y < height; y++) {
                    byte* source = (byte*)scan0 + y * stride;
                    byte* target = output + (height - 1 - y) * width * 4;
                    for (int x = 0; x < width; x++) {
                        target[0] = source[2]; target[1] = source[1]; target[2] = source[0]; target[3] = source[3];
                        source += 4; target += 4;
                    }
                }
            if (WantsFrame && generation >= Volatile.Read(ref _displayedGeneration) &&
                (allowIntermediate || generation == AppearanceStore.Generation)) {
                Interlocked.Exchange(ref _pending, frame)?.Dispose(); frame = null;
            }
        }
        finally { frame?.Dispose(); }
    }
}

#if !DORRAVIK_HOST_TESTS
public sealed class InGameRatingOverlay : MonoBehaviour {
    private Texture2D _texture;
    private GUIStyle _style;
    private GUIStyleState _normal;
    private int _width, _height;
    private bool _suspended;
    private DateTime _nextErrorLog;

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp] private void ReleaseTexture() {
        if (_texture == null) return;
        if (_normal != null) _normal.background = null;
        Destroy(_texture); _texture = null; _width = _height = 0;
    }
    
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp] private void LogError(Exception ex) {
        if (DateTime.UtcNow < _nextErrorLog) return;
        _nextErrorLog = DateTime.UtcNow.AddSeconds(5);
        Plugin.Logger.LogWarning($"[Appearance] 游戏内 PTT 绘制暂时失败，继续使用独立浮层: {ex.Message}");
    }
    public InGameRatingOverlay(IntPtr pointer) : base(pointer) {}
    public void Awake() => GameOverlayBridge.SetAvailable(true);
    public unsafe void Update() {
        if (PresentationState.Gameplay) {
            if (!_suspended) { _suspended = true; GameOverlayBridge.Reset(); ReleaseTexture(); }
            return;
        }
        _suspended = false;
        if (!GameOverlayBridge.Enabled) { GameOverlayBridge.Reset(); ReleaseTexture(); return; }
        var frame = GameOverlayBridge.TakeFrame();
        if (frame == null) return;
        try {
            if (_texture == null || _width != frame.Width || _height != frame.Height) {
                ReleaseTexture();
                _texture = new Texture2D(frame.Width, frame.Height, TextureFormat.RGBA32, false) {
                    hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                };
                _width = frame.Width; _height = frame.Height;
                _style ??= new GUIStyle(); _normal ??= _style.normal; _normal.background = _texture;
            }
            fixed (byte* data = frame.Rgba) _texture.LoadRawTextureData((IntPtr)data, frame.Rgba.Length);
            _texture.Apply(false, false);
        } catch (Exception ex) { GameOverlayBridge.SetReady(false); ReleaseTexture(); LogError(ex); }
        finally { frame.Dispose(); }
    }
    public void OnGUI() {
        if (PresentationState.Gameplay || !GameOverlayBridge.Enabled || _texture == null || Event.current?.type != EventType.Repaint) return;
        var pose = GameOverlayBridge.GetPose();
        if (!pose.Map(Screen.width, Screen.height, out float x, out float y, out float width, out float height)) return;
        var previousColor = GUI.color; var previousDepth = GUI.depth;
        try {
            GUI.depth = -9000;
            GUI.color = new Color(1, 1, 1, pose.Alpha); _style!.Draw(new Rect(x, y, width, height), GUIContent.none, false, false, false, false);
            GameOverlayBridge.SetReady(true);
        }
        catch (Exception ex) { GameOverlayBridge.SetReady(false); LogError(ex); }
        finally { GUI.color = previousColor; GUI.depth = previousDepth; }
    }
    public void OnDestroy() { GameOverlayBridge.SetAvailable(false); ReleaseTexture(); }
}
#endif
}
