/*
 * Translates between string key codes and scan codes paired with an extended flag. The forward
 * table is built once when the type initializes. The reverse table is built from it on the first
 * reverse lookup. TryGet maps a code string to its Key, and TryGetCode maps a scan code plus flag
 * back to a code string. Both return false for anything absent from the table.
 */
using System;
using System.Collections.Generic;

namespace PelroTec.InputHelper;

internal static class ScanCodes
{
    /// <summary>
    /// Extended tells apart keys that share a scan code: Enter and NumpadEnter both use 0x1C and
    /// differ only in this flag.
    /// </summary>
    public readonly record struct Key(ushort Scan, bool Extended);

    private static readonly Dictionary<string, Key> Map = Build();
    /// <summary>
    /// Stays null until TryGetCode first runs, so callers that only use TryGet never pay for the
    /// reverse table.
    /// </summary>
    private static Dictionary<Key, string>? _reverse;
    public static bool TryGet(string code, out Key key) => Map.TryGetValue(code, out key);
    public static bool TryGetCode(ushort scan, bool extended, out string? code)
    {
        _reverse ??= BuildReverse();
        return _reverse.TryGetValue(new Key(scan, extended), out code);
    }

    private static Dictionary<Key, string> BuildReverse()
    {
        var d = new Dictionary<Key, string>();
        // TryAdd keeps the first code enumerated for a given Key. If two codes ever shared one
        // Key, the reverse lookup would return only one of them.
        foreach (var (code, key) in Map)
            d.TryAdd(key, code);
        return d;
    }

    private static Dictionary<string, Key> Build()
    {
        // Ordinal comparison is case-sensitive, so "KeyA" is found but "keya" is not.
        var m = new Dictionary<string, Key>(StringComparer.Ordinal);
        // N adds a non-extended entry and E an extended one. Both assign through the indexer, so
        // adding a code a second time overwrites its earlier entry instead of throwing.
        void N(string code, ushort scan) => m[code] = new Key(scan, false);
        void E(string code, ushort scan) => m[code] = new Key(scan, true);

        N("Escape", 0x01); N("Digit1", 0x02); N("Digit2", 0x03); N("Digit3", 0x04); N("Digit4", 0x05);
        N("Digit5", 0x06); N("Digit6", 0x07); N("Digit7", 0x08); N("Digit8", 0x09); N("Digit9", 0x0A);
        N("Digit0", 0x0B); N("Minus", 0x0C); N("Equal", 0x0D); N("Backspace", 0x0E); N("Tab", 0x0F);
        N("KeyQ", 0x10); N("KeyW", 0x11); N("KeyE", 0x12); N("KeyR", 0x13); N("KeyT", 0x14);
        N("KeyY", 0x15); N("KeyU", 0x16); N("KeyI", 0x17); N("KeyO", 0x18); N("KeyP", 0x19);
        N("BracketLeft", 0x1A); N("BracketRight", 0x1B); N("Enter", 0x1C); N("ControlLeft", 0x1D);
        N("KeyA", 0x1E); N("KeyS", 0x1F); N("KeyD", 0x20); N("KeyF", 0x21); N("KeyG", 0x22);
        N("KeyH", 0x23); N("KeyJ", 0x24); N("KeyK", 0x25); N("KeyL", 0x26); N("Semicolon", 0x27);
        N("Quote", 0x28); N("Backquote", 0x29); N("ShiftLeft", 0x2A); N("Backslash", 0x2B);
        N("KeyZ", 0x2C); N("KeyX", 0x2D); N("KeyC", 0x2E); N("KeyV", 0x2F); N("KeyB", 0x30);
        N("KeyN", 0x31); N("KeyM", 0x32); N("Comma", 0x33); N("Period", 0x34); N("Slash", 0x35);
        N("ShiftRight", 0x36); N("NumpadMultiply", 0x37); N("AltLeft", 0x38); N("Space", 0x39);
        N("CapsLock", 0x3A); N("F1", 0x3B); N("F2", 0x3C); N("F3", 0x3D); N("F4", 0x3E);
        N("F5", 0x3F); N("F6", 0x40); N("F7", 0x41); N("F8", 0x42); N("F9", 0x43); N("F10", 0x44);
        N("NumLock", 0x45); N("ScrollLock", 0x46); N("Numpad7", 0x47); N("Numpad8", 0x48);
        N("Numpad9", 0x49); N("NumpadSubtract", 0x4A); N("Numpad4", 0x4B); N("Numpad5", 0x4C);
        N("Numpad6", 0x4D); N("NumpadAdd", 0x4E); N("Numpad1", 0x4F); N("Numpad2", 0x50);
        N("Numpad3", 0x51); N("Numpad0", 0x52); N("NumpadDecimal", 0x53); N("IntlBackslash", 0x56);
        N("F11", 0x57); N("F12", 0x58); N("IntlRo", 0x73); N("IntlYen", 0x7D);

        // These reuse scan codes already listed above, e.g. ArrowUp and Numpad8 are both 0x48, and
        // are kept apart only by the extended flag.
        E("NumpadEnter", 0x1C); E("ControlRight", 0x1D); E("NumpadDivide", 0x35);
        E("PrintScreen", 0x37); E("AltRight", 0x38); E("Home", 0x47); E("ArrowUp", 0x48);
        E("PageUp", 0x49); E("ArrowLeft", 0x4B); E("ArrowRight", 0x4D); E("End", 0x4F);
        E("ArrowDown", 0x50); E("PageDown", 0x51); E("Insert", 0x52); E("Delete", 0x53);
        E("MetaLeft", 0x5B); E("MetaRight", 0x5C); E("ContextMenu", 0x5D);
        return m;
    }
}
