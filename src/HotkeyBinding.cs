/*
 * Turns hotkey text into a key code plus a modifier bitmask (Ctrl 1, Alt 2, Shift 4), normalizes
 * and deduplicates the three configured bindings, and edge-detects their presses.
 * HotkeyTracker.Update reparses whenever a setting string changes, polls the caller's key-state
 * function and reports newly pressed bindings as bits: 1 editor, 2 overlay, 4 export. Validate
 * writes canonical names back into the settings, so equal combinations compare equal as text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorraVik;

public sealed class HotkeySettings
{
    public string Editor { get; set; } = "F5";
    public string Overlay { get; set; } = "F6";
    public string Export { get; set; } = "F7";
}

public readonly struct HotkeyBinding
{
    private static readonly Dictionary<string, int> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Space"] = 0x20, ["Enter"] = 0x0D, ["Tab"] = 0x09, ["Backspace"] = 0x08, ["Escape"] = 0x1B,
        ["Home"] = 0x24, ["End"] = 0x23, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
        ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["ArrowLeft"] = 0x25, ["ArrowUp"] = 0x26,
        ["ArrowRight"] = 0x27, ["ArrowDown"] = 0x28, ["Semicolon"] = 0xBA, ["Equal"] = 0xBB,
        ["Comma"] = 0xBC, ["Minus"] = 0xBD, ["Period"] = 0xBE, ["Slash"] = 0xBF, ["Backquote"] = 0xC0,
        ["BracketLeft"] = 0xDB, ["Backslash"] = 0xDC, ["BracketRight"] = 0xDD, ["Quote"] = 0xDE,
        ["NumpadMultiply"] = 0x6A, ["NumpadAdd"] = 0x6B, ["NumpadSubtract"] = 0x6D,
        ["NumpadDecimal"] = 0x6E, ["NumpadDivide"] = 0x6F
    };

    public readonly string Name;
    public readonly int Key;
    public readonly int Modifiers;

    private HotkeyBinding(string name, int key, int modifiers) => (Name, Key, Modifiers) = (name, key, modifiers);

    /// <summary>
    /// Splits on '+' and trims each token. A token is either a modifier, allowed once each and
    /// case-insensitive, or the single main key. For example, "shift + ctrl + f5" gives modifiers
    /// 5, key 0x74 and the name "Ctrl+Shift+F5", because modifiers are always written in Ctrl, Alt,
    /// Shift order.
    /// </summary>
    public static HotkeyBinding Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64) throw new InvalidDataException("请选择有效的快捷键");
        string main = null; int modifiers = 0;
        foreach (var raw in value.Split('+')) {
            var token = raw.Trim();
            int flag = token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ? 1 :
                token.Equals("Alt", StringComparison.OrdinalIgnoreCase) ? 2 :
                token.Equals("Shift", StringComparison.OrdinalIgnoreCase) ? 4 : 0;
            if (flag != 0) {
                if ((modifiers & flag) != 0) throw new InvalidDataException("修饰键重复");
                modifiers |= flag;
            } else {
                if (main != null) throw new InvalidDataException("每个功能只能绑定一个主键");
                main = token;
            }
        }
        if (main == null) throw new InvalidDataException("请同时按下一个主键");
        int key;
        if (main.Length == 1 && char.ToUpperInvariant(main[0]) is >= 'A' and <= 'Z') {
            main = main.ToUpperInvariant(); key = main[0];
        } else if (main.Length == 1 && main[0] is >= '0' and <= '9') key = main[0];
        else if (main.StartsWith("F", StringComparison.OrdinalIgnoreCase) &&
                 int.TryParse(main[1..], out int f) && f is >= 1 and <= 24) {
            main = "F" + f; key = 0x70 + f - 1;
        }
        else if (main.StartsWith("Numpad", StringComparison.OrdinalIgnoreCase) && main.Length == 7 && main[6] is >= '0' and <= '9') {
            main = "Numpad" + main[6]; key = 0x60 + main[6] - '0';
        }
        else if (Keys.TryGetValue(main, out key)) { foreach (var known in Keys) if (known.Value == key) { main = known.Key; break; } }
        else throw new InvalidDataException("不支持这个按键，请使用字母、数字、功能键或常用按键");
        // Rejects Alt+F4, Alt+Tab, Ctrl+Escape and Ctrl+Alt+Delete, including when Shift or other
        // modifiers are also held.
        if ((modifiers & 2) != 0 && (main == "F4" || main == "Tab") || (modifiers & 1) != 0 && main == "Escape" ||
            (modifiers & 3) == 3 && main == "Delete") throw new InvalidDataException("此组合键由系统保留，请选择其他按键");
        return new HotkeyBinding(((modifiers & 1) != 0 ? "Ctrl+" : "") + ((modifiers & 2) != 0 ? "Alt+" : "") +
            ((modifiers & 4) != 0 ? "Shift+" : "") + main, key, modifiers);
    }

    public static void Validate(HotkeySettings settings)
    {
        var editor = Parse(settings.Editor); var overlay = Parse(settings.Overlay); var export = Parse(settings.Export);
        // Compares canonical names, so "a+ctrl" and "Ctrl+A" count as duplicates.
        if (editor.Name == overlay.Name || editor.Name == export.Name || overlay.Name == export.Name) throw new InvalidDataException("快捷键重复，请为三个功能选择不同的按键");
        settings.Editor = editor.Name; settings.Overlay = overlay.Name; settings.Export = export.Name;
    }
}

public sealed class HotkeyTracker
{
    private string _editor, _overlay, _export;
    private HotkeyBinding _editorBinding, _overlayBinding, _exportBinding;
    private int _previous;
    private bool _focused;

    public int Update(HotkeySettings settings, bool focused, Func<int, bool> down)
    {
        bool changed = settings.Editor != _editor || settings.Overlay != _overlay || settings.Export != _export;
        // If Parse throws here, the cached strings stay unchanged, so the next call parses again.
        if (changed) { _editorBinding = HotkeyBinding.Parse(settings.Editor); _overlayBinding = HotkeyBinding.Parse(settings.Overlay); _exportBinding = HotkeyBinding.Parse(settings.Export); _editor = settings.Editor; _overlay = settings.Overlay; _export = settings.Export; }
        bool editorDown = down(_editorBinding.Key), overlayDown = down(_overlayBinding.Key), exportDown = down(_exportBinding.Key);
        // When none of the three main keys is held, the edge state clears, so releasing the main
        // key lets any binding fire again.
        if (!editorDown && !overlayDown && !exportDown) { _previous = 0; _focused = focused; return 0; }
        int mods = (down(0x11) ? 1 : 0) | (down(0x12) ? 2 : 0) | (down(0x10) ? 4 : 0);
        // Modifiers must match exactly, so holding Ctrl+Shift+F5 does not fire a Ctrl+F5 binding.
        // If 0x5B or 0x5C is down, nothing is active.
        int active = down(0x5B) || down(0x5C) ? 0 : (mods == _editorBinding.Modifiers && editorDown ? 1 : 0) | (mods == _overlayBinding.Modifiers && overlayDown ? 2 : 0) |
            (mods == _exportBinding.Modifiers && exportDown ? 4 : 0);
        // Only rising edges fire. Nothing fires on a call where settings changed or focus was just
        // gained, but _previous still records active, so a held combination stays silent
        // afterwards. For example, with previous 0 and active 2 the result is 2; on the next call
        // with active 2 the result is 0.
        int result = focused && _focused && !changed ? active & ~_previous : 0;
        _previous = active; _focused = focused; return result;
    }
}
