// Example host: does the loader's, the engine's and the game's part around the plug-in, and no more.
// Usage: dotnet run --project example -- <config-parent-folder> <save.json>
using System.Collections.Concurrent;
using DorraVik;
using DorraVik.Example;
using UnityEngine;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <config-parent-folder> <save.json>");
    return 2;
}
BepInEx.Paths.ConfigPath = Path.GetFullPath(args[0]);
var game = new HostGame(args[1]);
game.Reload();
game.Scene("select");
PlayerLoop.OpenWindow();
// Windows always has a desktop folder, the default export folder.
Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify));
new Plugin().Load();
Console.WriteLine("Editor: " + AppearanceHost.EditorUrl);

var commands = new ConcurrentQueue<string?>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null) commands.Enqueue(line.Trim());
    commands.Enqueue(null);
}) { IsBackground = true }.Start();

int[] held = Array.Empty<int>();
var releaseAt = 0;
while (true)
{
    while (commands.TryDequeue(out var command))
    {
        if (command is null or "quit")
        {
            PlayerLoop.Quit();
            return 0;
        }
        try
        {
            if (command is "select" or "play" or "results") game.Scene(command);
            else if (command == "reload") game.Reload();
            else if (command.Length > 0)
            {
                // A hotkey name is held for a few frames, with its modifiers.
                var binding = HotkeyBinding.Parse(command);
                held = new[] { binding.Key, 0x11, 0x12, 0x10 }.Where((key, i) => i == 0 || (binding.Modifiers & 1 << (i - 1)) != 0).ToArray();
                foreach (var key in held) StandIn.Win32Host.SetKey(key, true);
                releaseAt = PlayerLoop.FrameCount + 5;
            }
        }
        catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
    }
    PlayerLoop.Frame();
    if (held.Length > 0 && PlayerLoop.FrameCount >= releaseAt)
    {
        foreach (var key in held) StandIn.Win32Host.SetKey(key, false);
        held = Array.Empty<int>();
    }
    Thread.Sleep(16);
}
