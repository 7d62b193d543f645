/*
 * Builds the settings dialog as a column of labelled controls. Each control is made by Number,
 * Check or Choice, or is the update-feed text box, and gets a setter that writes into vm.Settings
 * or its Scroll part and then calls the view model's SaveSoon. Every handler is attached only
 * after its control has its starting value, so building the window writes nothing. Row lays out
 * each label, control and optional hint, and the sections sit in a scrolled frame above the close
 * button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Views;

/// <summary>
/// The settings no panel of the main window holds: speed steps and cues, slides, the end of the
/// script, the editor, and going online. Every change is kept at once.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Kept so each control builder can call SaveSoon after it writes a value.
    /// </summary>
    private readonly MainViewModel _vm;

    public SettingsWindow(MainViewModel vm)
    {
        _vm = vm;
        var s = vm.Settings;
        var scroll = s.Scroll;
        DialogLook.Apply(this, "Settings", 640, 720);

        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(DialogLook.SectionTitle("SPEED"));
        // Each Number call passes the current value, minimum, maximum and step: here 0.5 to 20 in
        // steps of 0.5. A stored value outside that range is shown clamped, but the setting keeps
        // it until the box is changed.
        body.Children.Add(Number("Faster and Slower step", scroll.SpeedStep, 0.5, 20, 0.5, v => scroll.SpeedStep = v, "on the 1 to 100 scale"));
        body.Children.Add(Number("... in words a minute", scroll.WpmStep, 1, 50, 1, v => scroll.WpmStep = v, "words a minute"));
        body.Children.Add(Number("Smoothness", scroll.Smoothness, 0, 3, 0.05, v => scroll.Smoothness = v, "0 follows at once; more glides"));
        // The cast drops any fraction, so a typed 2.7 stores 2 lines.
        body.Children.Add(Number("Lines a step", scroll.LinesPerStep, 1, 30, 1, v => scroll.LinesPerStep = (int)v, "forward or back a few lines"));
        body.Children.Add(Number("Lines a wheel notch", scroll.WheelLines, 0.25, 10, 0.25, v => scroll.WheelLines = v));

        body.Children.Add(DialogLook.SectionTitle("CUES"));
        body.Children.Add(Number("Pause length", scroll.PauseSeconds, 0.2, 60, 0.5, v => scroll.PauseSeconds = v, "seconds, for [pause] without a number"));
        body.Children.Add(Number("Countdown", scroll.Countdown, 0, 30, 1, v => scroll.Countdown = (int)v, "seconds; 0 starts at once"));

        body.Children.Add(DialogLook.SectionTitle("AT THE END OF THE SCRIPT"));
        // The group name makes these buttons one exclusive set. It must differ from the other
        // Choice's name, or the end and slide buttons would switch each other off.
        body.Children.Add(Choice("end", scroll.EndAction, v => scroll.EndAction = v,
            (EndAction.Stop, "Stop"), (EndAction.Loop, "Start again"), (EndAction.NextScript, "Next script in the library")));

        body.Children.Add(DialogLook.SectionTitle("SLIDES MODE: ONE SLIDE IS"));
        body.Children.Add(Choice("slide", scroll.SlideUnit, v => scroll.SlideUnit = v,
            (SlideUnit.Auto, "Chosen for the script"), (SlideUnit.SlideBreaks, "Up to a slide break (---)"),
            (SlideUnit.Sections, "A section"), (SlideUnit.Paragraphs, "A paragraph")));

        body.Children.Add(DialogLook.SectionTitle("EDITOR"));
        body.Children.Add(Number("Text size", s.EditorFontSize, 9, 40, 1, v => s.EditorFontSize = v));
        body.Children.Add(Check("Open the last script again at start", s.ReopenLastScript, v => s.ReopenLastScript = v));

        body.Children.Add(DialogLook.SectionTitle("ONLINE"));
        body.Children.Add(Check("Look online for setup news (.NET and voice downloads)", s.CheckOnline, v => s.CheckOnline = v));
        body.Children.Add(Check("Look for new versions of the program", s.CheckForUpdates, v => s.CheckForUpdates = v));
        var feed = new TextBox { Text = s.UpdateFeed, PlaceholderText = "the usual place" };
        // Trimmed on every change, so spaces around a pasted address are never stored; an emptied
        // box stores an empty string and shows the placeholder.
        feed.TextChanged += (_, _) => { s.UpdateFeed = (feed.Text ?? "").Trim(); vm.SaveSoon(); };
        body.Children.Add(Row("Where new versions come from", feed, null));

        var root = new DockPanel { Margin = new Thickness(20) };
        var close = DialogLook.Close(this);
        DockPanel.SetDock(close, Dock.Bottom);
        // The close button goes in before the frame because a DockPanel stretches its last child
        // over the space left, so the scrolled settings take everything above the button.
        root.Children.Add(close);
        root.Children.Add(DialogLook.Frame(new ScrollViewer { Content = body }));
        Content = root;
    }

    /// <summary>A label on the left, the control, and a quiet word of explanation on the right.</summary>
    private static DockPanel Row(string label, Control control, string? hint)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The fixed 200 width lines every control up in one column, whatever the label's length.
        var text = new TextBlock { Text = label, Width = 200, Foreground = DialogLook.Brush("Ink2"), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(text, Dock.Left);
        row.Children.Add(text);
        if (hint is null)
        {
            // Without a hint the control is the last child and stretches to the row's end.
            row.Children.Add(control);
            return row;
        }
        // The control keeps its width on the left and the hint takes what is left.
        DockPanel.SetDock(control, Dock.Left);
        row.Children.Add(control);
        row.Children.Add(new TextBlock
        {
            Text = hint, Foreground = DialogLook.Brush("Ink3"), FontSize = 12, Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        return row;
    }

    private DockPanel Number(string label, double value, double min, double max, double step, Action<double> set, string? hint = null)
    {
        // NumericUpDown works in decimal, hence the casts; the start value is clamped so the box
        // never starts outside its own range.
        var box = new NumericUpDown
        {
            Minimum = (decimal)min, Maximum = (decimal)max, Increment = (decimal)step,
            Value = (decimal)Math.Clamp(value, min, max), FormatString = "0.##", Width = 130, HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Attached after Value is set above, so creating the box writes nothing back.
        box.ValueChanged += (_, _) =>
        {
            // An emptied box keeps the setting as it was.
            if (box.Value is not { } v) return;
            set((double)v);
            _vm.SaveSoon();
        };
        return Row(label, box, hint);
    }

    private CheckBox Check(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 0, 0, 6) };
        // Click comes from the user toggling, not from IsChecked being set in code; comparing with
        // true turns an unset state into false.
        box.Click += (_, _) => { set(box.IsChecked == true); _vm.SaveSoon(); };
        return box;
    }

    private WrapPanel Choice<T>(string group, T current, Action<T> set, params (T Value, string Text)[] choices) where T : struct, Enum
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var (value, text) in choices)
        {
            // The button whose value matches the current setting starts checked; T is an enum, so
            // Equals compares the values themselves.
            var rb = new RadioButton { Content = text, GroupName = group, IsChecked = current.Equals(value), Classes = { "Segment" } };
            // The button turning off fires too; only the one turning on writes.
            rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked != true) return; set(value); _vm.SaveSoon(); };
            panel.Children.Add(rb);
        }
        return panel;
    }
}
