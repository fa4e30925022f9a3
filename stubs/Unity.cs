// Stand-in for the Unity engine: only the members DorraVik calls, over plain managed objects, and a
// small frame loop (PlayerLoop) in place of the engine's. Not Unity; nothing is rendered.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum EventType { Repaint = 7, Layout = 8 }

    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();
        public Object(IntPtr pointer) : base(pointer) { lock (Live) Live.Add(this); }
        public HideFlags hideFlags { get; set; }
        internal bool Destroyed { get; private set; }

        public static void Destroy(Object target)
        {
            if (target == null) return;
            target.Destroyed = true;
            lock (Live) Live.Remove(target);
        }

        public static T? FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            lock (Live) return Live.OfType<T>().FirstOrDefault(item => includeInactive || item is not Behaviour behaviour || behaviour.isActiveAndEnabled);
        }
    }

    public class Behaviour : Object
    {
        public Behaviour(IntPtr pointer) : base(pointer) { }
        /// <summary>The host turns a scene's component on and off with this.</summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(IntPtr.Zero)
        { this.width = width; this.height = height; Data = new byte[width * height * 4]; }
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>The raw RGBA32 pixels last loaded, bottom row first as Unity keeps them.</summary>
        public byte[] Data { get; }
        public void LoadRawTextureData(IntPtr data, int size)
        {
            if (size != Data.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided");
            System.Runtime.InteropServices.Marshal.Copy(data, Data, 0, size);
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public sealed class Event
    {
        public EventType type { get; set; }
        public static Event? current { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new();
    }

    public sealed class GUIStyleState
    {
        public Texture2D? background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; } = new();
        /// <summary>What the last Draw call put on screen: its place, texture and tint.</summary>
        public static (Rect Position, Texture2D? Texture, Color Color, int Frame)? LastDraw { get; private set; }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (Event.current?.type != EventType.Repaint) throw new InvalidOperationException("Draw outside Repaint");
            LastDraw = (position, normal.background, GUI.color, PlayerLoop.FrameCount);
        }
    }

    public static class GUI
    {
        public static Color color { get; set; } = new(1, 1, 1, 1);
        public static int depth { get; set; }
    }

    /// <summary>
    /// The engine's frame loop, reduced to what components see: Awake when added, Update then OnGUI
    /// (with a Repaint event) each frame, OnApplicationQuit and OnDestroy at exit.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Components = new();
        public static int FrameCount { get; private set; }
        public static nint Window { get; private set; }

        /// <summary>Opens the game window (class UnityWndClass, client size = Screen) in the user32 stand-in, in front.</summary>
        public static nint OpenWindow()
        {
            Window = StandIn.Win32Host.CreateWindow("UnityWndClass", "DorraVik Host", Environment.ProcessId, 100, 100, Screen.width, Screen.height);
            StandIn.Win32Host.SetForeground(Window);
            return Window;
        }

        public static void Add(MonoBehaviour component)
        {
            lock (Components) Components.Add(component);
            Call(component, "Awake");
        }

        public static void Frame()
        {
            MonoBehaviour[] components;
            lock (Components) components = Components.Where(item => item.isActiveAndEnabled).ToArray();
            foreach (var component in components) Call(component, "Update");
            Event.current = new Event { type = EventType.Repaint };
            try { foreach (var component in components) Call(component, "OnGUI"); }
            finally { Event.current = null; }
            FrameCount++;
        }

        public static void Quit()
        {
            MonoBehaviour[] components;
            lock (Components) { components = Components.ToArray(); Components.Clear(); }
            foreach (var component in components) Call(component, "OnApplicationQuit");
            foreach (var component in components) { Call(component, "OnDestroy"); Object.Destroy(component); }
        }

        /// <summary>Like the engine, an exception in one component is logged and the loop goes on.</summary>
        private static void Call(MonoBehaviour component, string name)
        {
            try { component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine(ex.InnerException); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; set; }
        public bool isLoaded { get; set; }
    }

    public static class SceneManager
    {
        private static Scene[] _scenes = Array.Empty<Scene>();
        public static int sceneCount => Volatile.Read(ref _scenes).Length;
        public static Scene GetSceneAt(int index) => Volatile.Read(ref _scenes)[index];
        /// <summary>The host replaces the loaded scenes when the game changes screen.</summary>
        public static void SetLoaded(params int[] handles) =>
            Volatile.Write(ref _scenes, handles.Select(handle => new Scene { handle = handle, isLoaded = true }).ToArray());
    }
}
