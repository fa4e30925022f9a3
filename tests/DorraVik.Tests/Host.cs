using System.Net.Http;
using DorraVik.Example;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DorraVik.Tests;

/// <summary>
/// The plug-in loaded once in the stand-in host, as the example starts it, over a copy of the
/// sample save in a temporary config folder. Static state is shared, so tests run one at a time.
/// </summary>
internal static class Host
{
    private static readonly object Gate = new();
    private static bool _started;
    internal static string Parent { get; } = Path.Combine(Path.GetTempPath(), "dorravik-tests-" + Environment.ProcessId);
    internal static string Root => Path.Combine(Parent, "DorraVik");
    internal static string SavePath => Path.Combine(Parent, "save.json");
    internal static HostGame Game { get; private set; } = null!;
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    internal static void Start()
    {
        lock (Gate)
        {
            if (_started) return;
            _started = true;
            Directory.CreateDirectory(Parent);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "save.json"), SavePath, true);
            BepInEx.Paths.ConfigPath = Parent;
            Game = new HostGame(SavePath);
            Game.Reload();
            Game.Scene("select");
            PlayerLoop.OpenWindow();
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify));
            new Plugin().Load();
            Until(() => Plugin.FirstRatingReady && RatingRepository.WrittenSnapshots > 0);
        }
    }

    /// <summary>Runs frames until the condition holds, failing after the timeout.</summary>
    internal static void Until(Func<bool> condition, int milliseconds = 20000)
    {
        var deadline = Environment.TickCount64 + milliseconds;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException("condition not reached");
            PlayerLoop.Frame();
            Thread.Sleep(10);
        }
    }

    /// <summary>Saves an edited copy of the current theme, as the editor does.</summary>
    internal static void Theme(Action<AppearanceTheme> edit)
    {
        var theme = System.Text.Json.JsonSerializer.Deserialize<AppearanceTheme>(
            System.Text.Json.JsonSerializer.Serialize(AppearanceStore.Current, AppearanceStore.JsonOptions), AppearanceStore.JsonOptions)!;
        edit(theme);
        AppearanceStore.Save(theme);
    }

    /// <summary>Holds a key down for two frames, as a player's press.</summary>
    internal static void Press(int key)
    {
        StandIn.Win32Host.SetKey(key, true);
        PlayerLoop.Frame();
        PlayerLoop.Frame();
        StandIn.Win32Host.SetKey(key, false);
        PlayerLoop.Frame();
    }

    internal static HttpResponseMessage Send(HttpMethod method, string path, string? json = null, bool key = true)
    {
        var request = new HttpRequestMessage(method, "http://127.0.0.1:" + AppearanceHost.Port + path);
        if (key) request.Headers.Add("X-InFalsus-Key", AppearanceHost.EditorUrl.Split("key=")[1]);
        if (json != null) request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        return Http.Send(request);
    }

    internal static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;
}

/// <summary>Edits the sample save that the host game reads, and restores it afterwards.</summary>
internal sealed class SaveEdit : IDisposable
{
    private readonly string _original = File.ReadAllText(Host.SavePath);

    internal SaveEdit(Action<System.Text.Json.Nodes.JsonArray> editPlays)
    {
        var save = System.Text.Json.Nodes.JsonNode.Parse(_original)!;
        editPlays(save["plays"]!.AsArray());
        File.WriteAllText(Host.SavePath, save.ToJsonString());
        Host.Game.Reload();
    }

    internal static System.Text.Json.Nodes.JsonObject Play(int song, string difficulty, ulong score, string clear = "clear", int pace = 0) =>
        new() { ["song"] = song, ["difficulty"] = difficulty, ["score"] = score, ["clear"] = clear, ["pace"] = pace, ["time"] = 1767500000 };

    public void Dispose()
    {
        File.WriteAllText(Host.SavePath, _original);
        Host.Game.Reload();
    }
}
