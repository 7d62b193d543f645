using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrameMex.Teleprompter.Views;

/// a small window that asks for one line of text, such as a session's name
public sealed class NameWindow : Window
{
    private readonly TextBox _box;

    /// <summary>
    /// Trimmed, so a name of spaces alone comes back empty and surrounding spaces are never kept.
    /// </summary>
    public string Value => (_box.Text ?? "").Trim();

    /// existing is the session names already kept; when there are any, the
    /// window lists them below the text box
    public NameWindow(string title, string prompt, string initial,
        System.Collections.Generic.IReadOnlyList<string>? existing = null)
    {
        // The starting height, taller when the list of names is shown; it counts only for Apply's
        // minimum, as the height itself is cleared below.
        DialogLook.Apply(this, title, 480, existing is { Count: > 0 } ? 300 : 210);
        ClearValue(HeightProperty);
        // The window fits its content, so a long list of names makes it taller rather than being
        // cut off.
        SizeToContent = SizeToContent.Height;

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        });
        _box = new TextBox { Text = initial };
        stack.Children.Add(_box);
        if (existing is { Count: > 0 })
            stack.Children.Add(new TextBlock
            {
                Text = "Sessions kept so far: " + string.Join(", ", existing) + ". A name from this list opens that session.",
                TextWrapping = TextWrapping.Wrap, Foreground = DialogLook.Brush("Ink3"), FontSize = 12, Margin = new Thickness(0, 8, 0, 0)
            });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        var ok = DialogLook.DialogButton("OK", true);
        ok.IsDefault = true;
        ok.Margin = new Thickness(0, 0, 8, 0);
        // Close(true) gives true from ShowDialog<bool>; closing by the title bar gives none, which
        // callers should read as a cancel.
        ok.Click += (_, _) => Close(true);
        var cancel = DialogLook.DialogButton("Cancel", false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close(false);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        stack.Children.Add(buttons);

        Content = stack;

        // once the window is open, the text box takes the focus with its
        // text selected, ready to be typed over
        Opened += (_, _) =>
        {
            _box.Focus(NavigationMethod.Unspecified);
            // Focus first, then select, so the whole text is highlighted in the box that has the
            // keyboard.
            _box.SelectAll();
        };
    }
}
