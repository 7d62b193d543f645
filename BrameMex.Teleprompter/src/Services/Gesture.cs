/*
 * Turns binding strings from settings into Gesture values, writes them back, and makes display
 * labels from them. TryParse first looks for a device prefix; otherwise it reads the text as a
 * '+'-separated chord whose last part is the key. That key is resolved through the Symbols table,
 * a few aliases, then the Key enum. ToString writes modifiers in a fixed order and turns keys back
 * into symbols through the same table, so parsed chords format the same way each time. Friendly
 * and FromKey both build on these two methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia.Input;

namespace BrameMex.Teleprompter.Services;

/// <summary>
/// A user input binding, stored in settings as a short string:
///
/// a key chord such as Ctrl+Alt+Shift+Win+Key, with the modifiers in any
/// order and case; a mouse button – Mouse:WheelUp, Mouse:XButton1 …;
/// a MIDI control – Midi:C6, Midi:CC80; a controller button –
/// Pad:A, Pad:LeftShoulder, Pad:DPadUp …
/// </summary>
public readonly record struct Gesture(string Kind, KeyModifiers Modifiers,
    Key Key, string Name)
{
    /// <summary>
    /// True for keyboard gestures, which use Key; otherwise Name holds
    /// the button and Kind names the device.
    /// </summary>
    public bool IsKey => Kind == "Key";

    /// <summary>
    /// A key without Ctrl, Alt or Meta that is neither a function key nor
    /// a media key, so ordinary typing would produce it.
    /// </summary>
    public bool IsTyping =>
        IsKey && (Modifiers & (KeyModifiers.Control | KeyModifiers.Alt
                               | KeyModifiers.Meta)) == 0 &&
        ((Key < Key.F1 || Key > Key.F24) &&
         Key != Key.MediaNextTrack && Key != Key.MediaPreviousTrack &&
         Key != Key.MediaStop && Key != Key.MediaPlayPause);

    /// <summary>
    /// "=" and "+" both map to OemPlus, so KeyText skips the "+" entry when turning a key back into
    /// text, and OemPlus is written as "=".
    /// </summary>
    static readonly Dictionary<string, Key> Symbols = new()
    {
        ["0"] = Key.D0, ["1"] = Key.D1, ["2"] = Key.D2, ["3"] = Key.D3,
        ["4"] = Key.D4, ["5"] = Key.D5, ["6"] = Key.D6, ["7"] = Key.D7,
        ["8"] = Key.D8, ["9"] = Key.D9,
        ["."] = Key.OemPeriod, [","] = Key.OemComma, ["["] = Key.OemOpenBrackets,
        ["]"] = Key.OemCloseBrackets, ["-"] = Key.OemMinus,
        ["="] = Key.OemPlus, ["+"] = Key.OemPlus, [";"] = Key.OemSemicolon,
        ["'"] = Key.OemQuotes, ["/"] = Key.OemQuestion, ["\\"] = Key.OemPipe,
        ["`"] = Key.OemTilde
    };

    public static bool TryParse(string? text, out Gesture gesture)
    {
        // On any false return the caller gets the default Gesture, with a null Kind.
        gesture = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();

        // Prefixes match case-insensitively, but Kind takes the prefix's own casing:
        // "mouse:WheelUp" gives Kind "Mouse" and Name "WheelUp". A bare "Pad:" fails the length
        // check and falls through to chord parsing.
        foreach (var prefix in new[] { "Mouse:", "Pad:", "Midi:" })
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && text.Length > prefix.Length)
            {
                gesture = new Gesture(prefix.TrimEnd(':'), default, default,
                    text[prefix.Length..].Trim());
                return true;
            }

        var mods = KeyModifiers.None;
        var parts = text.Split('+');
        // A trailing "++" means the key itself is "+": "Ctrl++" splits into ["Ctrl","",""], so
        // last becomes "+" and count is 1, which leaves only "Ctrl" to read as a modifier.
        var last = text.EndsWith("++") ? "+" : parts[^1];
        var count = text.EndsWith("++") ? parts.Length - 2 : parts.Length - 1;
        for (var i = 0; i < count; i++)
            switch (parts[i].Trim().ToLowerInvariant())
            {
                case "ctrl" or "control": mods |= KeyModifiers.Control; break;
                case "alt":               mods |= KeyModifiers.Alt; break;
                case "shift":             mods |= KeyModifiers.Shift; break;
                case "meta" or "windows" or "command" or "win" or "cmd":
                    mods |= KeyModifiers.Meta; break;
                // Any part that is not a known modifier word rejects the whole string. A repeated
                // modifier just sets the same flag again.
                default: return false;
            }

        if (KeyFromText(last.Trim()) is not { } key) return false;
        gesture = new Gesture("Key", mods, key, "");
        return true;
    }

    static Key? KeyFromText(string s)
    {
        // Symbols is checked first so that "1" becomes D1. Enum.TryParse would otherwise read a
        // numeric string as the underlying enum value.
        if (Symbols.TryGetValue(s, out var symbol)) return symbol;
        if (s.Equals("Esc", StringComparison.OrdinalIgnoreCase)) s = "Escape";
        if (s.Equals("PgDn", StringComparison.OrdinalIgnoreCase)) s = "PageDown";
        if (s.Equals("PgUp", StringComparison.OrdinalIgnoreCase)) s = "PageUp";
        if (s.Equals("Backspace", StringComparison.OrdinalIgnoreCase)) s = "Back";
        // Key.None is rejected, so "None" is not accepted as a binding.
        return Enum.TryParse<Key>(s, ignoreCase: true, out var key) && key != Key.None
            ? key : null;
    }

    public override string ToString()
    {
        // Device gestures write back as Kind:Name, the same form that TryParse reads.
        if (!IsKey) return Kind + ":" + Name;
        var builder = new StringBuilder();
        if (Modifiers.HasFlag(KeyModifiers.Control)) builder.Append("Ctrl+");
        if (Modifiers.HasFlag(KeyModifiers.Alt)) builder.Append("Alt+");
        if (Modifiers.HasFlag(KeyModifiers.Shift)) builder.Append("Shift+");
        // Meta is written as Cmd on macOS and as Win elsewhere; both parse back to Meta.
        if (Modifiers.HasFlag(KeyModifiers.Meta))
            builder.Append(OperatingSystem.IsMacOS() ? "Cmd+" : "Win+");
        builder.Append(KeyText(Key));
        return builder.ToString();
    }

    /// <summary>
    /// When no symbol matches, FirstOrDefault returns a pair with a null Key, and the enum name is
    /// used instead, e.g. Key.F5 gives "F5".
    /// </summary>
    static string KeyText(Key key) =>
        Symbols.FirstOrDefault(p => p.Value == key && p.Key != "+").Key
        ?? key.ToString();

    /// <summary>
    /// A readable label for display, unlike the settings form of
    /// <see cref="ToString"/>. On macOS, Ctrl and Alt are shown as Cmd and
    /// Option. Text that cannot be parsed comes back unchanged.
    /// </summary>
    public static string Friendly(string? text)
    {
        // Null or unparsable text is returned as it came in.
        if (!TryParse(text, out var g)) return text!;
        string result;
        switch (g.Kind)
        {
            case "Mouse":
                // The switch output is appended after "mouse "; names without a mapping pass
                // through unchanged.
                result = "mouse " + g.Name switch
                {
                    "Middle" => "middle button",
                    "XButton1" => "back button",
                    "XButton2" => "forward button",
                    "WheelUp" => "wheel up",
                    "WheelDown" => "wheel down",
                    var other => other
                };
                break;
            case "Pad":
                result = "controller " + g.Name switch
                {
                    "RightShoulder" => "RB",
                    "LeftShoulder" => "LB",
                    "DPadUp" => "pad up",
                    "DPadDown" => "pad down",
                    "DPadLeft" => "pad left",
                    "DPadRight" => "pad right",
                    var other => other
                };
                break;
            case "Midi":
                result = "MIDI " + g.Name;
                break;
            default:
                // Key.Back formats as "Back", so the last four characters are replaced:
                // "Ctrl+Back" becomes "Ctrl+Backspace" before the shared replacements run.
                if (g.Key == Key.Back)
                {
                    var s = g.ToString();
                    s = s[..^4] + "Backspace";
                    result = MacNames(s.Replace("Escape", "Esc")
                                        .Replace("PageDown", "Page Down")
                                        .Replace("PageUp", "Page Up")
                                        .Replace("NumPad", "Num "));
                    break;
                }
                // Example: "Ctrl+PageDown" gives "Ctrl+Page Down", and on macOS "Cmd+Page Down".
                // "NumPad5" gives "Num 5".
                result = MacNames(g.ToString().Replace("Escape", "Esc")
                                    .Replace("PageDown", "Page Down")
                                    .Replace("PageUp", "Page Up")
                                    .Replace("NumPad", "Num "));
                break;
        }
        return result;
    }

    /// <summary>
    /// Only "Ctrl+" and "Alt+" with the trailing plus are replaced, so key names are not touched.
    /// Meta already prints as Cmd on macOS, so Ctrl and Meta both show as Cmd there.
    /// </summary>
    static string MacNames(string text) =>
        OperatingSystem.IsMacOS()
            ? text.Replace("Ctrl+", "Cmd+").Replace("Alt+", "Option+")
            : text;

    /// <summary>
    /// Builds the settings string for a captured key and its modifiers, e.g. OemPlus with Control
    /// gives "Ctrl+=".
    /// </summary>
    public static string FromKey(Key key, KeyModifiers mods) =>
        new Gesture("Key", mods, key, "").ToString();
}
