using System.Collections.Generic;
using System.Linq;

namespace BrameMex.Teleprompter.Services;

/// <summary>
/// One action the prompter can carry out, for the Keys page and the keyboard reference list.
/// </summary>
/// <param name="Id">The name the key bindings use.</param>
/// <param name="Group">The heading the reference list groups it under.</param>
/// <param name="Title">What it does, short, for the Keys page.</param>
/// <param name="Description">The line the reference list shows under the title.</param>
public sealed record PrompterActionInfo(string Id, string Group, string Title, string Description);

/// <summary>
/// The actions the teleprompter can carry out, and the keys that carry them out by default.
/// </summary>
public static class KeyMap
{
    /// <summary>
    /// The shape this file's key bindings have now. When the key bindings saved are an older
    /// shape, the actions new after that shape take their default binding, without resetting
    /// the keys already chosen.
    /// </summary>
    public const int KeysVersion = 1;

    /// <summary>What each action does, for the Keys page and the keyboard reference list.</summary>
    public static readonly IReadOnlyList<PrompterActionInfo> Actions = BuildActions();

    /// <summary>
    /// The actions newer than the earliest key bindings file, with the shape in which they
    /// were added; the repair gives them their default binding when the key bindings saved
    /// are from before it.
    /// </summary>
    private static readonly (int Version, string[] Actions)[] AddedIn =
    [
        (1, ["Scratch", "VoiceHold", "VoiceResume", "ClearMarks", "TakeReport"]),
    ];

    /// <summary>
    /// Ids must match the names used in Defaults and in AddedIn. Repair drops saved bindings whose
    /// action is not in this list.
    /// </summary>
    private static List<PrompterActionInfo> BuildActions()
    {
        var list = new List<PrompterActionInfo>
        {
            new("PlayPause", "Playing", "Play or pause", "Starts the scroll, or holds it where it is."),
            new("Play", "Playing", "Play", "Starts the scroll (no countdown)."),
            new("Pause", "Playing", "Pause", "Holds the scroll where it is."),
            new("Stop", "Playing", "Stop", "Stops the scroll and goes back to the start of the script."),
            new("Countdown", "Playing", "Start after the countdown", "Counts down on the prompter, then starts."),
            new("Faster", "Speed", "Faster", "Raises the speed by one step (Settings > Speed sets the step)."),
            new("Slower", "Speed", "Slower", "Lowers the speed by one step."),
            new("Reverse", "Speed", "Scroll backwards or forwards", "Turns the scroll's direction around."),
            new("ResetSpeed", "Speed", "Speed back to the saved one", "Back to the speed the script opened with."),
        };
        // This gives Speed1 to Speed9, the names Defaults binds to the number keys.
        for (var i = 1; i <= 9; i++)
        {
            list.Add(new PrompterActionInfo($"Speed{i}", "Speed", $"Speed preset {i}",
                $"Sets speed preset {i} (Settings > Speed holds the nine)."));
        }
        list.AddRange(
        [
            new("LineDown", "Moving", "Forward a few lines", "Moves the text forward by the lines set in Settings > Speed."),
            new("LineUp", "Moving", "Back a few lines", "Moves the text back by the lines set in Settings > Speed."),
            new("PageDown", "Moving", "Forward one screen", "Moves the text forward by most of a screen."),
            new("PageUp", "Moving", "Back one screen", "Moves the text back by most of a screen."),
            new("NextParagraph", "Moving", "Next paragraph", "Brings the next paragraph to the reading line."),
            new("PreviousParagraph", "Moving", "Previous paragraph", "Brings the paragraph before to the reading line."),
            new("NextSection", "Moving", "Next section", "Goes to the next # heading (the next slide in Slides mode)."),
            new("PreviousSection", "Moving", "Previous section", "Goes to the # heading before (the slide before in Slides mode)."),
            new("ToTop", "Moving", "To the start", "Goes to the start of the script."),
            new("ToEnd", "Moving", "To the end", "Goes to the end of the script."),
        ]);
        // This gives Mark1 to Mark9, which Defaults binds to Ctrl with a number.
        for (var i = 1; i <= 9; i++)
        {
            list.Add(new PrompterActionInfo($"Mark{i}", "Moving", $"Go to mark {i}",
                $"Goes to the script's mark number {i} ([mark NAME] in the script)."));
        }
        list.AddRange(
        [
            new("NextScript", "Scripts", "Next script", "Opens the next script in the library list."),
            new("PreviousScript", "Scripts", "Previous script", "Opens the script before in the library list."),
            new("FontLarger", "Look", "Larger text", "Makes the prompter's text larger."),
            new("FontSmaller", "Look", "Smaller text", "Makes the prompter's text smaller."),
            new("ToggleMirror", "Look", "Mirror on or off", "Swaps left and right on every prompter screen."),
            new("ToggleFlip", "Look", "Upside down on or off", "Turns the text upside down on every prompter screen."),
            new("Blackout", "Look", "Blank the prompter", "Blanks every prompter screen, or shows the text again."),
            new("ToggleReadingLine", "Look", "Reading line on or off", "Shows or hides the reading line."),
            new("ToggleNotes", "Look", "Notes on or off", "Shows or hides notes on the prompter."),
            new("ToggleDirections", "Look", "Directions on or off", "Shows or hides directions on the prompter."),
            new("ToggleCameraMark", "Look", "Camera mark on or off", "Shows or hides the mark where the camera is."),
            new("ToggleTimers", "Look", "Timers on or off", "Shows or hides the clock, timers and progress on the prompter."),
            new("ModeScroll", "Mode", "Scroll mode", "The text scrolls at the speed set."),
            new("ModeSlides", "Mode", "Slides mode", "One slide at a time, its text as large as fits."),
            new("ModeVoice", "Mode", "Voice follow", "The text follows your voice."),
            new("ToggleVoice", "Mode", "Voice follow on or off", "Switches between voice follow and the scroll."),
            new("ToggleUnit", "Mode", "Speed or words a minute", "Switches the speed between the 1 to 100 scale and words a minute."),
            new("Scratch", "Voice", "Scratch that", "Goes back to the start of the sentence being read (the sentence before when the new one has just begun) to read it again; the take check judges the new reading."),
            new("VoiceHold", "Voice", "Hold voice follow", "The text stops following your voice (and the scroll stops in Scroll mode); voice commands still work."),
            new("VoiceResume", "Voice", "Voice follow goes on", "Voice follow picks up again from the reading line (the scroll starts again in Scroll mode)."),
            new("ClearMarks", "Voice", "Clear the take marks", "Removes the missed and changed word marks and starts a new take report."),
            new("TakeReport", "Voice", "Show the take report", "Opens the list of skipped, changed and unclear words from the take."),
            new("ShowPrompter", "Window", "Open or close the prompter", "Opens the prompter screens, or closes them."),
            new("ToggleFullScreen", "Window", "Prompter full screen", "Switches the prompter screens between a window and full screen."),
            new("ResetTimer", "Window", "Reset the timer", "Sets the elapsed time back to zero."),
            new("FocusEditor", "Window", "Go to the script", "Puts the typing cursor in the script."),
        ]);
        return list;
    }

    /// <summary>The action with the given name, or null when there is none.</summary>
    public static PrompterActionInfo? Find(string id) =>
        Actions.FirstOrDefault(a => string.Equals(a.Id, id, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The shipped key bindings, also the fallback when there are no saved ones.
    /// </summary>
    public static List<KeyBindingSetting> Defaults()
    {
        var list = new List<KeyBindingSetting>();
        // The binding order matters, because Repair takes only the first default of an action it
        // adds. A Global binding shows as "(anywhere)" in Describe.
        void Bind(string action, string gesture, bool global = false)
            => list.Add(new KeyBindingSetting { Action = action, Gesture = gesture, Global = global });

        // Playing.
        Bind("PlayPause", "Space");
        // This is the only Play binding that works anywhere; the other PlayPause keys work only
        // where the key bindings are read without Global.
        Bind("PlayPause", "Ctrl+Alt+P", global: true);
        Bind("PlayPause", "Mouse:Middle");
        Bind("PlayPause", "Pad:A");
        Bind("Pause", "Escape");
        Bind("Stop", "S");
        Bind("Stop", "Pad:B");
        Bind("Countdown", "F5");
        Bind("Countdown", "Pad:Y");
        Bind("Play", "Shift+F5");

        // Speed, and where the text is.
        Bind("Faster", "Down");
        Bind("Faster", "Pad:RightShoulder");
        Bind("Slower", "Up");
        Bind("Slower", "Pad:LeftShoulder");
        Bind("Reverse", "R");
        Bind("Reverse", "Pad:X");
        Bind("ResetSpeed", "0");
        // The nine speed presets on the number keys and on the numeric pad; Ctrl with a
        // number goes to a mark.
        for (var i = 1; i <= 9; i++)
        {
            // For 1 to 9, i.ToString() gives a single digit, the same key name that "NumPad" + i
            // and "Ctrl+" + i build on.
            Bind($"Speed{i}", i.ToString());
            Bind($"Speed{i}", "NumPad" + i);
            Bind($"Mark{i}", "Ctrl+" + i);
        }

        // Moving through the text.
        Bind("LineDown", "Right");
        Bind("LineDown", "Pad:DPadRight");
        Bind("LineUp", "Left");
        Bind("LineUp", "Pad:DPadLeft");
        // Page Up and Page Down carry four different actions, told apart by modifier: none for
        // sections, Shift for a screenful, Alt for scripts and Ctrl+Alt for sections anywhere.
        Bind("NextSection", "PageDown");
        // Ctrl+Alt with Page Up and Page Down jump between sections wherever the windows are.
        Bind("NextSection", "Ctrl+Alt+PageDown", global: true);
        Bind("NextSection", "Mouse:XButton2");
        Bind("NextSection", "Pad:DPadDown");
        Bind("PreviousSection", "PageUp");
        Bind("PreviousSection", "Ctrl+Alt+PageUp", global: true);
        Bind("PreviousSection", "Mouse:XButton1");
        Bind("PreviousSection", "Pad:DPadUp");
        Bind("NextParagraph", "Shift+Down");
        Bind("PreviousParagraph", "Shift+Up");
        // Shift with Page Up and Page Down steps the text back and forward a screenful.
        Bind("PageDown", "Shift+PageDown");
        Bind("PageUp", "Shift+PageUp");
        Bind("ToTop", "Home");
        Bind("ToTop", "Pad:Start");
        Bind("ToEnd", "End");

        // Loading scripts.
        Bind("NextScript", "Alt+PageDown");
        Bind("PreviousScript", "Alt+PageUp");

        // The look of the prompter.
        Bind("FontLarger", "]");
        Bind("FontSmaller", "[");
        Bind("ToggleMirror", "M");
        Bind("Blackout", "B");
        Bind("Blackout", ".");
        Bind("Blackout", "Pad:Back");
        Bind("ToggleReadingLine", "L");
        Bind("ToggleNotes", "N");
        Bind("ToggleDirections", "D");
        Bind("ToggleCameraMark", "C");
        Bind("ToggleTimers", "T");

        // Voice and words a minute.
        Bind("ToggleVoice", "V");
        Bind("ToggleUnit", "W");

        // Reading along: back a sentence to read it again, hold voice follow, let it go on,
        // clear the take marks, and open the take report.
        Bind("Scratch", "Back");
        Bind("VoiceHold", "H");
        Bind("VoiceResume", "G");
        Bind("ClearMarks", "X");
        Bind("TakeReport", "Ctrl+T");

        // The windows.
        Bind("ShowPrompter", "F12");
        Bind("ToggleFullScreen", "F11");
        Bind("ResetTimer", "Ctrl+R");
        Bind("FocusEditor", "Ctrl+E");

        // Every action added in AddedIn has a binding here, so Repair can give it its default.
        return list;
    }

    /// <summary>
    /// The saved key bindings made sensible: entries that are null, name no known action or
    /// hold a gesture that cannot be read are dropped; actions added after the saved
    /// <paramref name="version"/> take each default binding whose action has no binding yet
    /// and whose gesture is free; and when there are no saved key bindings at all the shipped
    /// defaults come back.
    /// </summary>
    public static List<KeyBindingSetting> Repair(List<KeyBindingSetting>? keys, int version = KeysVersion)
    {
        // Only a null list brings back the defaults. An empty list is kept empty, apart from any
        // added actions the version check lets through.
        if (keys == null) return Defaults();

        // An entry is kept when Find matches its action name ignoring case, so a saved "playpause"
        // survives here with its original spelling. Duplicate entries are all kept.
        var kept = keys
            .Where(k => k != null && Find(k.Action) != null && Gesture.TryParse(k.Gesture, out _))
            .ToList();

        foreach (var added in AddedIn)
        {
            // Only entries with a shape newer than the saved version are applied. With the default
            // version of 1, which equals KeysVersion, nothing is added; bindings saved as version
            // 0 gain the five voice actions.
            if (added.Version <= version) continue;

            // Defaults is rebuilt for each shape, so the added bindings are fresh objects and
            // never shared with another list.
            foreach (var d in Defaults().Where(d => added.Actions.Contains(d.Action)))
            {
                // Once an action has any binding, its defaults are skipped. Because kept grows
                // inside this loop, only the first default of each added action is ever taken, in
                // the order Defaults lists them. Each added action has one default at present.
                if (kept.Any(k => k.Action == d.Action)) continue;
                // The gesture text is compared ignoring case, and the Global flag is not compared.
                // So a saved "h", whether global or not, keeps VoiceHold's "H" from being added,
                // and VoiceHold stays unbound.
                if (kept.Any(k => string.Equals(k.Gesture, d.Gesture,
                        System.StringComparison.OrdinalIgnoreCase))) continue;
                kept.Add(d);
            }
        }

        return kept;
    }

    /// <summary>The whole reference list, every action with the keys that carry it out.</summary>
    public static string Describe(IEnumerable<KeyBindingSetting> keys)
    {
        var text = new System.Text.StringBuilder();
        // Groups come out in the order each group name first appears in Actions, so the order of
        // BuildActions sets the order of the reference list.
        foreach (var group in Actions.GroupBy(a => a.Group))
        {
            text.AppendLine(group.Key.ToUpperInvariant());
            foreach (var action in group)
            {
                // Bindings are matched to the action by exact, case-sensitive name. A binding kept
                // by Repair under different casing is left out of the list.
                var gestures = keys.Where(k => k.Action == action.Id)
                    .Select(k => Gesture.Friendly(k.Gesture) + (k.Global ? " (anywhere)" : "")).ToList();
                // Actions with no binding get no line. Every group heading is still written, even
                // when none of its actions is bound.
                if (gestures.Count > 0)
                    text.AppendLine($"  {string.Join(", ", gestures),-40} {action.Title}");
            }
        }

        return text.ToString();
    }
}
