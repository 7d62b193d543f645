/*
 * A dialog for editing which keys, mouse buttons, controller buttons and pedals trigger each
 * teleprompter action, working on a copy of the bindings that is written back only by OK. Fill
 * rebuilds the whole list from that copy, filtered by the search box, after every change. Pressing
 * Add sets _capturingFor; from then on the tunnelled key and mouse handlers and the view model's
 * CaptureGesture callback all feed into Take, which records the gesture and ends capture. Cancel,
 * Take and closing the window each clear the callback. Save hands the list to the settings, asks
 * for a save, re-registers hotkeys and reports any that were refused.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Views;

public sealed class KeysSettingsWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Working copy of the bindings; the settings see it only when Save assigns it, so Cancel or
    /// closing discards every edit.
    /// </summary>
    private readonly List<KeyBindingSetting> _keys;
    private readonly StackPanel _list = new();
    private readonly TextBox _filter = new() { Margin = new Thickness(0, 0, 0, 10) };
    /// <summary>
    /// Shared line for capture prompts, results and warnings; each new message replaces the last.
    /// </summary>
    private readonly TextBlock _message = new() { Foreground = DialogLook.Brush("Warn"), Margin = new Thickness(0, 0, 0, 8), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Id of the action waiting for a gesture, or null when not capturing; OnKey and OnMouse ignore
    /// input while it is null, and ActionRow shows "Press it now..." on that action's button.
    /// </summary>
    private string? _capturingFor;

    public KeysSettingsWindow(MainViewModel vm)
    {
        _vm = vm;
        // Each binding is cloned so toggling "anywhere" or removing one leaves the saved settings
        // untouched until OK.
        _keys = vm.Settings.Keys.Select(k => k.Clone()).ToList();
        DialogLook.Apply(this, "Keys and buttons", 860, 820);
        ToolTip.SetTip(_filter, "Type to find an action or a key");

        var grid = new Grid { Margin = new Thickness(20) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The list row takes the remaining height, so only the list scrolls and the buttons stay
        // visible.
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var intro = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = DialogLook.Brush("Ink2"),
            Margin = new Thickness(0, 0, 0, 10),
            Text = OperatingSystem.IsMacOS()
                ? "Each action can have any number of keys and mouse buttons. Press Add, then the key or button. Game controller buttons, MIDI pedals and keys that work anywhere (while another program has the keyboard) are not available on a Mac yet; the ones set on Windows are kept and listed here. With the typing cursor in the script, plain keys type; keys with Cmd, Ctrl or Option and the F keys still work."
                : "Each action can have any number of keys, mouse buttons, game controller buttons and MIDI pedals. Press Add, then the key or button. \"Anywhere\" makes a key work while another program has the keyboard (a recording program, a video call); use it with Ctrl or Alt, because Windows gives that key to this program alone while it runs. With the typing cursor in the script, plain keys type; keys with Ctrl or Alt and the F keys still work.",
        };

        // Every change to the search text rebuilds the list.
        _filter.TextChanged += (_, _) => Fill();
        Grid.SetRow(_filter, 1);
        Grid.SetRow(_message, 2);
        _list.Margin = new Thickness(14, 6, 14, 14);
        var listFrame = DialogLook.Frame(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        Grid.SetRow(listFrame, 3);

        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var back = DialogLook.SmallButton("Back to the defaults");
        // Replaces only the working copy; nothing is saved unless OK is pressed afterwards.
        back.Click += async (_, _) =>
        {
            if (!await Dialogs.Confirm(this, "Put every key and button back to how they came?", Title ?? "Keys and buttons", "OK", "Cancel"))
                return;
            _keys.Clear();
            _keys.AddRange(KeyMap.Defaults());
            Fill();
        };
        var ok = DialogLook.DialogButton("OK", true, 100);
        ok.IsDefault = true;
        ok.Margin = new Thickness(8, 0, 0, 0);
        ok.Click += async (_, _) => await Save();
        var cancel = DialogLook.DialogButton("Cancel", false, 100);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(8, 0, 0, 0);
        cancel.Click += (_, _) => Close(false);
        // Right-docked children stack inward in the order added, so Cancel ends up rightmost with
        // OK to its left, and Back, added last, fills the rest aligned left.
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(ok, Dock.Right);
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        buttons.Children.Add(back);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(buttons, 4);

        grid.Children.Add(intro);
        grid.Children.Add(_filter);
        grid.Children.Add(_message);
        grid.Children.Add(listFrame);
        grid.Children.Add(buttons);
        Content = grid;

        Fill();

        // Tunnelling lets the window see a key or press before the focused control does, so during
        // capture a key such as Enter is taken as the gesture instead of pressing a button.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnMouse, RoutingStrategies.Tunnel);
        // Stops controller and pedal input from being sent to a window that is gone.
        Closed += (_, _) => _vm.CaptureGesture = null;
    }

    /// <summary>
    /// An empty search shows every action; otherwise an action is kept if its title matches,
    /// ignoring case, or if the friendly text of any of its gestures contains the search text. A
    /// group with no kept actions is left out along with its heading.
    /// </summary>
    private void Fill()
    {
        _list.Children.Clear();
        var find = (_filter.Text ?? "").Trim();
        foreach (var group in KeyMap.Actions.GroupBy(a => a.Group))
        {
            var rows = group.Where(a => find.Length == 0
                                       || a.Title.Contains(find, StringComparison.CurrentCultureIgnoreCase)
                                       || _keys.Any(k => k.Action == a.Id && Gesture.Friendly(k.Gesture).Contains(find, StringComparison.OrdinalIgnoreCase))).ToList();
            if (rows.Count == 0) continue;
            _list.Children.Add(DialogLook.SectionTitle(group.Key.ToUpperInvariant()));
            foreach (var action in rows)
                _list.Children.Add(ActionRow(action));
        }
    }

    /// <summary>
    /// The Add button is docked first, then the name at a fixed 220 width so the chips line up
    /// across rows, and the chip panel, added last, fills the rest.
    /// </summary>
    private Control ActionRow(PrompterActionInfo action)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var addButton = DialogLook.SmallButton(_capturingFor == action.Id ? "Press it now..." : "Add");
        addButton.Margin = new Thickness(8, 0, 0, 0);
        addButton.Click += (_, _) => Capture(action.Id);
        DockPanel.SetDock(addButton, Dock.Right);
        row.Children.Add(addButton);

        var name = new TextBlock { Text = action.Title, Width = 220, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(name, action.Description);
        DockPanel.SetDock(name, Dock.Left);
        row.Children.Add(name);

        var keys = new WrapPanel();
        foreach (var key in _keys.Where(k => k.Action == action.Id).ToList())
            keys.Children.Add(Chip(key));
        row.Children.Add(keys);

        return row;
    }

    private Control Chip(KeyBindingSetting k)
    {
        var chip = new StackPanel { Orientation = Orientation.Horizontal };
        // The count includes k itself, so more than one means at least one other binding, for any
        // action, uses the same gesture, compared ignoring case.
        var duplicated = _keys.Count(o => string.Equals(o.Gesture, k.Gesture, StringComparison.OrdinalIgnoreCase)) > 1;
        var label = new TextBlock
        {
            Text = Gesture.Friendly(k.Gesture),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = DialogLook.Font("MonoFont"),
            FontSize = 12,
            Foreground = duplicated ? DialogLook.Brush("Warn") : DialogLook.Brush("Ink"),
        };
        if (duplicated) ToolTip.SetTip(label, "This gesture does more than one action");
        chip.Children.Add(label);

        // Only a key can be set to work while another program has the keyboard.
        if (Gesture.TryParse(k.Gesture, out var g) && g.IsKey)
        {
            var global = new CheckBox { Content = "anywhere", IsChecked = k.Global, Margin = new Thickness(6, 0, 0, 0), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            // On a Mac the box is shown but disabled, so a Global value set elsewhere is kept and
            // displayed.
            if (OperatingSystem.IsMacOS())
            {
                global.IsEnabled = false;
                ToolTip.SetTip(global, "Keys that work anywhere are not available on a Mac yet");
            }

            global.Click += (_, _) =>
            {
                // The warning appears only for a global key without Meta, Ctrl or Alt that is
                // neither F13 to F24 nor a Media key; Shift alone does not count. Example: Shift+A
                // warns, Ctrl+A does not. When no warning applies, the previous message stays.
                k.Global = global.IsChecked == true;
                // A plain letter or arrow would then stop working in every other program while this one runs; say so.
                if (k.Global && (g.Modifiers & (KeyModifiers.Meta | KeyModifiers.Control | KeyModifiers.Alt)) == 0
                    && !(g.Key >= Key.F13 && g.Key <= Key.F24) && !g.Key.ToString().StartsWith("Media", StringComparison.Ordinal))
                    _message.Text = Gesture.Friendly(k.Gesture) + " without Ctrl or Alt would stop working in every other program while this one runs. Consider Ctrl+Alt with it instead.";
            };
            chip.Children.Add(global);
        }

        var remove = DialogLook.SmallButton("✕");
        remove.Padding = new Thickness(5, 0, 5, 0);
        remove.Margin = new Thickness(6, 0, 0, 0);
        ToolTip.SetTip(remove, "Remove");
        // Removes this exact binding object from the working copy, then rebuilds the list.
        remove.Click += (_, _) => { _keys.Remove(k); Fill(); };
        chip.Children.Add(remove);

        return new Border
        {
            Child = chip,
            Background = DialogLook.Brush("Surface2"),
            BorderBrush = DialogLook.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 4, 3),
            Margin = new Thickness(0, 0, 6, 4),
        };
    }

    /// <summary>
    /// Starting capture for another action simply replaces the target; only one action waits at a
    /// time.
    /// </summary>
    private void Capture(string action)
    {
        _capturingFor = action;
        var noun = OperatingSystem.IsMacOS() ? "key or mouse button" : "key, mouse button, controller button or MIDI pedal";
        _message.Text = $"Press the {noun} for \"{KeyMap.Find(action)?.Title}\". Esc alone cancels.";
        // The teleprompter's own window sends whatever arrives from a controller or a pedal here.
        _vm.CaptureGesture = gesture => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Take(gesture);
        });
        // Rebuilds so this action's button reads "Press it now...".
        Fill();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (_capturingFor is null) return;
        var key = e.Key;
        // A lone modifier is not handled and does not end capture, so the next real key arrives
        // together with its modifiers.
        if (key == Key.None || key == Key.LeftCtrl || key == Key.RightCtrl
            || key == Key.LeftAlt || key == Key.RightAlt || key == Key.LeftShift || key == Key.RightShift
            || key == Key.LWin || key == Key.RWin) return;
        e.Handled = true;
        // Esc with no modifiers cancels; Esc with any modifier is captured like any other key.
        if (key == Key.Escape && e.KeyModifiers == KeyModifiers.None) { Cancel(); return; }
        Take(Gesture.FromKey(key, e.KeyModifiers));
    }

    private void OnMouse(object? sender, PointerPressedEventArgs e)
    {
        if (_capturingFor is null) return;
        var point = e.GetCurrentPoint(this);
        // Only the middle and the two extra buttons can be captured; left and right presses pass
        // through, so buttons and the list still work with the mouse during capture.
        string? name = point.Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.MiddleButtonPressed => "Mouse:Middle",
            PointerUpdateKind.XButton1Pressed => "Mouse:XButton1",
            PointerUpdateKind.XButton2Pressed => "Mouse:XButton2",
            _ => null,
        };
        if (name is null) return;
        e.Handled = true;
        Take(name);
    }

    /// <summary>
    /// Capture state is cleared before anything else, so later input, including a post that arrives
    /// after Cancel, finds _capturingFor null and is ignored.
    /// </summary>
    private void Take(string gesture)
    {
        var action = _capturingFor;
        if (action is null) return;
        _vm.CaptureGesture = null;
        _capturingFor = null;
        // A gesture already bound to this action is not added again, yet the message still says
        // "added" and still names other actions that share it.
        if (!_keys.Any(k => k.Action == action && string.Equals(k.Gesture, gesture, StringComparison.OrdinalIgnoreCase)))
            _keys.Add(new KeyBindingSetting { Action = action, Gesture = gesture });
        var doesAlso = _keys.Where(k => k.Action != action && string.Equals(k.Gesture, gesture, StringComparison.OrdinalIgnoreCase))
                            .Select(k => KeyMap.Find(k.Action)?.Title).ToList();
        _message.Text = doesAlso.Count > 0
            ? Gesture.Friendly(gesture) + " added. It also does: " + string.Join(", ", doesAlso) + ". Remove it there if one action is wanted."
            : Gesture.Friendly(gesture) + " added.";
        Fill();
    }

    /// <summary>
    /// Also clears the capture prompt from the message line.
    /// </summary>
    private void Cancel()
    {
        _vm.CaptureGesture = null;
        _capturingFor = null;
        _message.Text = "";
        Fill();
    }

    /// <summary>
    /// The working list itself becomes Settings.Keys.
    /// </summary>
    private async Task Save()
    {
        _vm.Settings.Keys = _keys;
        _vm.SaveSoon();
        // RegisterHotkeys returns the gestures it could not register; on a Mac every global key is
        // listed as unsupported, on Windows the ones another program already holds.
        var notRegistered = _vm.RegisterHotkeys();
        // A key that works anywhere is taken by Windows for this program alone while it runs. One that
        // another program is already using is left out, and the rest still work; say which, rather than
        // let a key silently stop doing something.
        if (notRegistered.Count > 0)
            await Dialogs.Message(this, OperatingSystem.IsMacOS()
                ? "Keys that work anywhere are not available on a Mac yet: " + string.Join(", ", notRegistered) + ". They still work while the program has the keyboard."
                : "Windows would not give these keys to the program, because another program uses them: " + string.Join(", ", notRegistered)
                  + ". They still work while the program has the keyboard.", Title ?? "Keys and buttons");
        // Closes only after any message has been dismissed, returning true so the opener can tell
        // OK from Cancel.
        Close(true);
    }
}
