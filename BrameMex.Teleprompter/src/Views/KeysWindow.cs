/*
 * Lists the bindings passed in under the action groups of KeyMap.Actions, and rebuilds the whole
 * list every time the filter text changes. For each action, every matching binding's friendly
 * gesture is joined into one string. The action stays when the filter is empty or is found,
 * ignoring case, in that string, the title or the description. A group heading appears only above
 * groups with a remaining row, and a platform-specific hint always comes last. Pressing Enter in
 * the filter box closes the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Views;

/// <summary>The user's real shortcuts, listed by group.</summary>
public sealed class KeysWindow : Window
{
    // The key bindings window: the user's real shortcuts as a list, filtered as they type. Show them, not describe them.
    public KeysWindow(IReadOnlyList<KeyBindingSetting> bindings)
    {
        DialogLook.Apply(this, "Keyboard shortcuts", 560, 660);

        var filter = new TextBox { Watermark = "Filter: what do you want to do?, e.g. speed, voice, slide." };
        DialogLook.Text(filter);
        filter.KeyDown += (_, e) =>
        {
            // Enter is the only key handled here, and it closes the dialog rather than acting on a
            // row.
            if (e.Key == Key.Enter)
            {
                Close();
            }
        };

        var list = new StackPanel();
        var body = new DockPanel { Margin = new(22, 18, 22, 18) };
        DockPanel.SetDock(filter, Dock.Top);
        body.Children.Add(filter);
        // As the last child of the DockPanel, the ScrollViewer fills the space below the
        // top-docked filter.
        body.Children.Add(new ScrollViewer { Content = list });

        void Refill()
        {
            list.Children.Clear();
            // Null text counts as empty, and the text is trimmed so stray spaces do not hide
            // matches; an empty filter shows every action.
            var f = (filter.Text ?? "").Trim();

            // GroupBy keeps groups in the order their first action appears, and actions in their
            // order within each group.
            foreach (var group in KeyMap.Actions.GroupBy(a => a.Group))
            {
                // All the bindings for an action, in one line, not one line per key.
                var lines = group.Select(a => (Action: a, Keys: string.Join(",  ", bindings
                        .Where(b => b.Action == a.Id).Select(b => Gesture.Friendly(b.Gesture) + (b.Global ? " (anywhere)" : "")))))
                    .Where(r => f.Length == 0 || r.Keys.Contains(f, StringComparison.OrdinalIgnoreCase)
                        || r.Action.Title.Contains(f, StringComparison.OrdinalIgnoreCase)
                        || r.Action.Description.Contains(f, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Skipping empty groups keeps headings from standing over no rows.
                if (lines.Count == 0)
                {
                    continue;
                }

                list.Children.Add(new TextBlock
                {
                    Text = group.Key.ToUpperInvariant(), FontSize = 11.5, FontWeight = FontWeight.SemiBold,
                    Margin = new(0, 10, 0, 4), Foreground = DialogLook.Brush("Ink3")
                });
                foreach (var (a, keys) in lines)
                {
                    var row = new DockPanel { Margin = new(0, 2, 0, 2) };
                    var keysBlock = new TextBlock
                    {
                        Text = keys.Length > 0 ? keys : "(none)", Width = 260, FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap, FontFamily = DialogLook.Font("MonoFont"), FontSize = 12.5
                    };
                    DockPanel.SetDock(keysBlock, Dock.Left);
                    row.Children.Add(keysBlock);
                    row.Children.Add(new TextBlock
                    {
                        Text = a.Title + ": " + a.Description, TextWrapping = TextWrapping.Wrap,
                        Foreground = DialogLook.Brush("Ink2")
                    });
                    list.Children.Add(row);
                }
            }

            // The hint is added after all groups even when nothing matched, so the list is never
            // blank.
            list.Children.Add(new TextBlock
            {
                Text = OperatingSystem.IsMacOS()
                    ? "Change any of them in Tools > Keys and buttons. Cmd+plus, Cmd+minus and Cmd+0 size the window (View menu)."
                    : "Change any of them in Tools > Keys and buttons. Ctrl+plus, Ctrl+minus and Ctrl+0 size the window (View menu).",
                TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 0), Foreground = DialogLook.Brush("Ink3")
            });
        }

        // Refill runs once before the window opens, and focusing the filter on Opened lets typing
        // filter right away.
        filter.TextChanged += (_, _) => Refill();
        Opened += (_, _) => filter.Focus();
        Refill();
        Content = body;
    }
}
