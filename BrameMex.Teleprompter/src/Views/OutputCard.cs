/*
 * Builds the settings card for one output window. Every control writes straight into the shared
 * OutputSettings object and then asks the MainViewModel to apply, save, open, close or remove. The
 * header button opens or closes the window. The other rows set the display, the style, the flags,
 * the turn and, for a strip, its size and see-through level. The card reads the settings only
 * once, when it is built, so anything shown from that state stays as it was then.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Views;

// One output screen / window: where it is, what it looks
// like, whether it opens by itself.
public sealed class OutputCard : Border
{
    private readonly MainViewModel _vm;
    private readonly OutputSettings _output;

    public OutputCard(MainViewModel vm, OutputSettings o, List<DisplayInfo> displays)
    {
        _vm = vm;
        _output = o;
        Classes.Add("Card");
        Padding = new Thickness(10);
        Margin = new Thickness(0, 0, 0, 10);

        var panel = new StackPanel();
        // Read once, so the button text and the "(open)" label do not change when the window later
        // opens or closes.
        var open = vm.Outputs.Any(w => w.Output == o && w.IsVisible);

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var toggle = new Button
        {
            Content = open ? "Close" : "Open",
            Padding = new Thickness(10, 3, 10, 3),
            Classes = { open ? "SmallButton" : "AccentButton" },
        };
        toggle.Click += (_, _) =>
        {
            // Opening by hand also sets OpenAtStart, so the window comes back the next time the
            // program starts.
            var w = vm.Outputs.FirstOrDefault(w => w.Output == o);
            // A window leaves the list when it closes, so an entry found is open and is closed.
            if (w != null) w.Close();
            else { o.OpenAtStart = true; vm.OpenOutput(o); }
            vm.SaveSoon();
        };
        DockPanel.SetDock(toggle, Dock.Right);
        head.Children.Add(toggle);
        // Remove appears only when there is more than one output, so this card never offers to
        // remove the last one.
        if (vm.Settings.Outputs.Count > 1)
        {
            var remove = DialogLook.SmallButton("Remove");
            remove.Margin = new Thickness(0, 0, 6, 0);
            remove.Click += (_, _) => vm.RemoveOutput(o);
            DockPanel.SetDock(remove, Dock.Right);
            head.Children.Add(remove);
        }
        head.Children.Add(new TextBlock
        {
            Text = o.Name + (open ? "  (open)" : ""),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(head);

        // which screen
        var display = new ComboBox { Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
        display.Items.Add("Where the window is");
        foreach (var d in displays) display.Items.Add(d.Label + (d.LooksLikePrompterScreen ? "  (prompter screen?)" : ""));
        // A stored label, if there is one, must also match the name. If nothing matches, the
        // result is -1, and adding one selects item 0, "Where the window is". A match at
        // displays[1] selects item 2.
        var which = displays.FindIndex(d => d.Device == o.Display && (o.DisplayLabel.Length == 0 || d.Name == o.DisplayLabel));
        display.SelectedIndex = which + 1;
        display.SelectionChanged += (_, _) =>
        {
            // Index 0 is the "where the window is" item, and -1 means nothing is selected. Both
            // clear the chosen display. Full screen then falls back to Window.
            if (display.SelectedIndex <= 0)
            {
                o.Display = ""; o.DisplayLabel = "";
                if (o.Style == OutputStyle.FullScreen) o.Style = OutputStyle.Window;
                vm.ApplyOutputSettings();
                return;
            }
            // Minus one skips the leading "where the window is" item.
            vm.SendToDisplay(o, displays[display.SelectedIndex - 1]);
        };
        panel.Children.Add(Row("Display", display));

        // style
        var styles = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        (OutputStyle Style, string Name, string Why)[] choices =
        {
            (OutputStyle.Window,     "Window",           "A window you can drag to any screen and resize"),
            (OutputStyle.FullScreen, "Full screen",      "Fills the display chosen above (or the one the window is on)"),
            (OutputStyle.Strip,      "Strip at the top", "A band across the top of the screen, under a webcam, kept on top"),
        };
        foreach (var (style, name, why) in choices)
        {
            // Radio buttons with the same group name uncheck each other. This name ties the group
            // to this output's settings object.
            var rb = new RadioButton
            {
                Content = name,
                GroupName = "style-" + o.GetHashCode(),
                IsChecked = o.Style == style,
                Classes = { "Segment" },
            };
            ToolTip.SetTip(rb, why);
            // The event fires on the button being unchecked as well, so only the newly checked one
            // writes the style. That way there is one apply per choice.
            rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked != true) return; o.Style = style; vm.ApplyOutputSettings(); };
            styles.Children.Add(rb);
        }
        panel.Children.Add(styles);

        // flags
        var flags = new WrapPanel();
        flags.Children.Add(Check("Mirror (for the glass)", o.MirrorH, v => o.MirrorH = v));
        flags.Children.Add(Check("Upside down", o.MirrorV, v => o.MirrorV = v));
        flags.Children.Add(Check("Keep on top", o.Topmost, v => o.Topmost = v));
        flags.Children.Add(Check("Hide from screen recordings", o.HideFromCapture, v => o.HideFromCapture = v));
        flags.Children.Add(Check("Open when the program starts", o.OpenAtStart, v => o.OpenAtStart = v));
        panel.Children.Add(flags);

        // turning
        var rotation = new ComboBox
        {
            ItemsSource = new[] { "0 degrees", "90 degrees", "180 degrees", "270 degrees" },
            SelectedIndex = o.Rotation / 90,
            Width = 130,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Item 2 becomes 180 degrees.
        rotation.SelectionChanged += (_, _) => { o.Rotation = rotation.SelectedIndex * 90; vm.ApplyOutputSettings(); };
        panel.Children.Add(Row("Turned", rotation));

        // Decided when the card is built, so these sliders show only if the style was Strip at
        // that time.
        if (o.Style == OutputStyle.Strip)
        {
            panel.Children.Add(Row("Strip height", Slide(0.08, 0.6, o.StripHeight, v => o.StripHeight = v)));
            panel.Children.Add(Row("See-through", Slide(0.3, 1.0, o.WindowOpacity, v => o.WindowOpacity = v)));
        }

        Child = panel;
    }

    /// <summary>
    /// The label is fixed at 90 wide and docked left. The control, added last, fills the rest of
    /// the row.
    /// </summary>
    private static DockPanel Row(string label, Control control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var text = new TextBlock { Text = label, Width = 90, Foreground = DialogLook.Brush("Ink2"), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(text, Dock.Left);
        row.Children.Add(text);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// This listens to Click rather than a checked-changed event. Setting IsChecked when the box is
    /// built therefore neither writes the setting nor applies it.
    /// </summary>
    private CheckBox Check(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 0, 14, 6) };
        box.Click += (_, _) => { set(box.IsChecked == true); _vm.ApplyOutputSettings(); };
        return box;
    }

    // A slider that waits for the mouse to let go before it counts as a change,
    // so one drag is one rebuild of the window and not thirty.
    private Slider Slide(double min, double max, double value, Action<double> set)
    {
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, SmallChange = 0.02, LargeChange = 0.1 };
        // This writes the value on every move but does not apply it.
        slider.ValueChanged += (_, _) => set(slider.Value);
        // Tunnel with handledEventsToo is used because the slider handles the release itself, and
        // a normal handler would then never see it.
        slider.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _vm.ApplyOutputSettings(), RoutingStrategies.Tunnel, handledEventsToo: true);
        // This applies when a drag ends without the release reaching the slider.
        slider.PointerCaptureLost += (_, _) => _vm.ApplyOutputSettings();
        return slider;
    }
}
