/*
 * Builds the card for one remote screen from a ScreenDevice and the MainViewModel. A waiting
 * device gets only Allow and Refuse, while other devices get show and forget, plus per-device
 * settings when they are allowed and have a Setting object. Each settings control writes its value
 * straight into that Setting object and then calls the view model, passing whether the card must
 * be rebuilt. The status line is the only part updated in place: Refresh asks the view model for
 * its text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Views;

/// <summary>
/// One remote screen in the Remotes tab. A device that is not accepted yet gets the same card, with
/// Allow and Refuse in place of show, forget and the settings.
/// </summary>
public sealed class ScreenCard : Border
{
    private readonly MainViewModel _vm;
    private readonly ScreenDevice _device;
    /// <summary>
    /// Kept as a field so Refresh can rewrite the status text without rebuilding the whole card.
    /// </summary>
    private readonly TextBlock _line;

    public ScreenCard(MainViewModel vm, ScreenDevice d)
    {
        _vm = vm;
        _device = d;
        Classes.Add("Card");
        Padding = new Avalonia.Thickness(10);
        Margin = new Avalonia.Thickness(0, 0, 0, 10);

        var body = new StackPanel();

        var head = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        // The head buttons dock right in the order they are added, so the first one ends at the
        // far right. The label added after them fills what is left.
        if (d.Waiting)
        {
            head.Children.Add(HeadButton(Accent("Allow", () => vm.ScreenAllow(d))));
            head.Children.Add(HeadButton(Small("Refuse", () => vm.ScreenRefuse(d))));
        }
        else
        {
            // One slot serves both directions, chosen by ShowWanted. It is disabled while the
            // device is not connected, whichever variant is shown.
            var show = d.ShowWanted ? Small("Stop showing", () => vm.ScreenShow(d, false))
                                   : Accent("Show on this device", () => vm.ScreenShow(d, true));
            show.IsEnabled = d.Connected;
            ToolTip.SetTip(show, "The script goes full screen on the device and follows the place here");
            head.Children.Add(HeadButton(show));
            head.Children.Add(HeadButton(Small("Forget", () => vm.ScreenForget(d))));
        }
        // This is added last so it takes the remaining width between the left edge and the
        // buttons, and a long name is trimmed with an ellipsis rather than pushing the buttons
        // off.
        head.Children.Add(new TextBlock { Text = d.Label, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(head);

        _line = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = DialogLook.Brush("Ink2"), Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        body.Children.Add(_line);

        // This must come after _line is created, since Refresh writes into it.
        Refresh();

        // Every control below captures s and writes into it before notifying the view model, so
        // they all share this one settings object.
        if (d.Allowed && d.Setting is { } s)
        {
            // The sync checkbox asks for a rebuild, because the Sync choice decides whether the button
            // below it exists.
            var script = new WrapPanel();
            script.Children.Add(Check("Keep the script in sync", s.SyncScript, v => s.SyncScript = v, tip: "Your edits arrive about a second after you stop typing", rebuild: true));
            // Sending by hand only makes sense when automatic sync is off.
            if (!s.SyncScript)
            {
                var send = Small("Send the script now", () => vm.ScreenSendNow(d));
                send.IsEnabled = d.Connected;
                send.Margin = new Avalonia.Thickness(0, 0, 0, 6);
                script.Children.Add(send);
            }
            body.Children.Add(script);

            var flip = new WrapPanel();
            flip.Children.Add(Check("Mirror (for the glass)", s.MirrorH, v => s.MirrorH = v));
            flip.Children.Add(Check("Upside down", s.MirrorV, v => s.MirrorV = v));
            body.Children.Add(flip);

            // The index is derived from the angle: a Rotation of 270 gives 270 / 90 = 3, which
            // selects "270 degrees". The % 4 wraps larger multiples, so 450 gives 5 % 4 = 1.
            var turned = new ComboBox { ItemsSource = new[] { "0 degrees", "90 degrees", "180 degrees", "270 degrees" }, SelectedIndex = (s.Rotation / 90) % 4, Width = 130, HorizontalAlignment = HorizontalAlignment.Left };
            // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into 0
            // degrees. Index 2 stores 2 * 90 = 180.
            turned.SelectionChanged += (_, _) => { s.Rotation = Math.Max(0, turned.SelectedIndex) * 90; vm.ScreenSettingChanged(d, false); };
            body.Children.Add(Row("Turned", turned));

            var size = new Slider { Minimum = 40, Maximum = 250, Value = s.TextScale, SmallChange = 5, LargeChange = 20, MinWidth = 120 };
            var sizeText = new TextBlock { Text = $"{s.TextScale:0}%", Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // The slider value is snapped to steps of 5 before it is stored: 137 gives 137 / 5 =
            // 27.4, which rounds to 27, so 135 is stored. The label is updated here directly, so
            // no rebuild is asked for.
            size.ValueChanged += (_, _) => { s.TextScale = Math.Round(size.Value / 5) * 5; sizeText.Text = $"{s.TextScale:0}%"; vm.ScreenSettingChanged(d, false); };
            var sizeRow = new DockPanel();
            // The percentage is docked right and added first, so the slider, added last, stretches
            // across the rest of the row.
            DockPanel.SetDock(sizeText, Dock.Right);
            sizeRow.Children.Add(sizeText);
            sizeRow.Children.Add(size);
            body.Children.Add(Row("Text size", sizeRow));

            // Who listens for Voice follow, kept per device.
            var who = new WrapPanel();
            (bool Device, string Label, string Tip)[] kinds =
            {
                (false, "This " + DialogLook.Machine, "Voice follow listens here and tells the device where you are"),
                (true, "This device", "The device listens, moves its own text, and the preview here follows it"),
            };
            foreach (var (device, label, tip) in kinds)
            {
                // The group name carries the device Id so radio buttons on different cards do not
                // uncheck each other.
                var rb = new RadioButton { Content = label, GroupName = "mic-" + d.Id, IsChecked = s.UseDeviceMicrophone == device };
                rb.Classes.Add("Segment");
                ToolTip.SetTip(rb, tip);
                // The host option is always enabled. The device option is disabled only when the
                // device is connected and reports that it cannot listen, so it stays selectable
                // for an offline device.
                rb.IsEnabled = !device || d.CanListen || !d.Connected;
                // Switching fires this for both buttons. Only the newly checked one, and only when
                // it differs from the stored choice, reaches the view model. This handler leaves s
                // unchanged and hands the change to ScreenMicrophoneChanged.
                rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked == true && s.UseDeviceMicrophone != device) vm.ScreenMicrophoneChanged(d, device); };
                who.Children.Add(rb);
            }
            body.Children.Add(Row("Microphone", who));
            body.Children.Add(new TextBlock { Text = "The microphone choice is for Voice mode.", Classes = { "Hint" } });
        }

        Child = body;
    }

    /// <summary>Updates the status line.</summary>
    public void Refresh() => _line.Text = _vm.ScreenStatusText(_device);

    /// <summary>
    /// Docks the button right with a gap on its left, separating it from the button or label beside
    /// it.
    /// </summary>
    private static Button HeadButton(Button b)
    {
        b.Margin = new Avalonia.Thickness(6, 0, 0, 0);
        DockPanel.SetDock(b, Dock.Right);
        return b;
    }

    private static Button Accent(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Avalonia.Thickness(10, 3) };
        b.Classes.Add("AccentButton");
        b.Click += (_, _) => click();
        return b;
    }

    private static Button Small(string text, Action click)
    {
        var b = DialogLook.SmallButton(text);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A fixed-width label on the left and the control filling the rest.</summary>
    private static DockPanel Row(string label, Control control)
    {
        var p = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        var l = new TextBlock { Text = label, Width = 90, Foreground = DialogLook.Brush("Ink2"), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        p.Children.Add(l);
        p.Children.Add(control);
        return p;
    }

    /// <summary>
    /// IsChecked is a nullable bool, so == true treats an indeterminate state as false. The rebuild
    /// flag is passed to the view model unchanged.
    /// </summary>
    private CheckBox Check(string text, bool value, Action<bool> set, string? tip = null, bool rebuild = false)
    {
        var c = new CheckBox { Content = text, IsChecked = value, Margin = new Avalonia.Thickness(0, 0, 14, 6) };
        if (tip is not null) ToolTip.SetTip(c, tip);
        c.Click += (_, _) => { set(c.IsChecked == true); _vm.ScreenSettingChanged(_device, rebuild); };
        return c;
    }
}
