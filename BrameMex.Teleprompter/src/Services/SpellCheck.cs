using Avalonia.Controls;
using Avalonia.Input;
using BrameMex.AppKit.Avalonia;
using AvaPanel = BrameMex.AppKit.Avalonia.Panel;
using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Services;

/// <summary>Keeps the script editor's spell check current.</summary>
public static class SpellCheck
{
    /// <summary>
    /// Weak keys let a closed editor, and its checker, be collected without a matching detach call.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, EditorChecker> Editors = new();

    /// <summary>Turns checking on or off for an editor and starts rechecking it as it changes.</summary>
    public static void Attach(TextBox editor, bool enabled)
    {
        // The first call creates the editor's checker; later calls only switch it on or off.
        Editors.GetValue(editor, e => new EditorChecker(e)).Enabled = enabled;
    }

    /// <summary>Spans (start, length) of misspellings the editor has found, last check.</summary>
    public static IReadOnlyList<(int Start, int Length)> Flagged(TextBox editor)
    {
        // An editor never attached reports no misspellings rather than throwing.
        return Editors.TryGetValue(editor, out EditorChecker? c) ? c.Errors : Array.Empty<(int, int)>();
    }

    /// <summary>The name of the spelling engine the checker consults, or "none".</summary>
    public static string Engine => Speller.Shared?.Name ?? "none";
}
