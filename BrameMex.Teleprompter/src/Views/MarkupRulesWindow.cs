/*
 * Builds a dialog that edits the markup options: a list of mark-pair rules, a list of line-start
 * rules and two switches. It works on the object returned by the settings' Clone and puts that
 * object into the settings only when OK is pressed. Each row's controls write straight into their
 * rule object as the user types or clicks. Any action that adds, removes or resets rules rebuilds
 * every row through Fill. OK drops unfinished rules, stores the options and notifies the view
 * model, while Cancel closes without touching the settings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Views;

/// <summary>
/// Edits the markup rules. A rule gives a kind either to the text between
/// an opening mark and a closing mark, or to a whole line by how it starts.
/// The dialog also sets how line breaks and speaker labels are read.
/// </summary>
public sealed class MarkupRulesWindow : Window
{
    /// <summary>
    /// Every kind drop-down offers exactly these kinds in this order, and all rows share this one
    /// array.
    /// </summary>
    private static readonly TextClass[] Kinds =
        [TextClass.Spoken, TextClass.DirectorNote, TextClass.Credit];

    private readonly MainViewModel _vm;
    /// <summary>
    /// The working options that every row and check box writes into; they reach the settings only
    /// in the OK handler.
    /// </summary>
    private readonly MarkupOptions _options;
    /// <summary>
    /// Row containers that Fill empties and refills, with one row per rule in list order.
    /// </summary>
    private readonly StackPanel _delims = new();
    private readonly StackPanel _lines = new();

    public MarkupRulesWindow(MainViewModel vm)
    {
        _vm = vm;
        _options = vm.Settings.Markup.Clone();
        DialogLook.Apply(this, "Markup rules", 760, 760);

        var page = new DockPanel { Margin = new Thickness(20) };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // The check boxes are declared here so the defaults handler can set them. They are
        // assigned further down in this constructor, and no click can arrive before it ends, so
        // the handler never sees null.
        CheckBox breaks = null!, speakers = null!;
        var defaults = DialogLook.SmallButton("Back to the defaults");
        defaults.Margin = new Thickness(0, 0, 8, 0);
        defaults.Click += (_, _) =>
        {
            // Both rule lists are replaced with fresh default lists, and the rows are then rebuilt
            // from them; the two option boxes are set to match.
            _options.Delimiters = MarkupOptions.DefaultDelimiters();
            _options.LineRules = MarkupOptions.DefaultLineRules();
            _options.KeepLineBreaks = true;
            _options.SpeakerLabels = true;
            breaks.IsChecked = speakers.IsChecked = true;
            Fill();
        };
        var ok = DialogLook.DialogButton("OK", true, 100);
        ok.IsDefault = true;
        ok.Margin = new Thickness(0, 0, 8, 0);
        ok.Click += (_, _) =>
        {
            // Incomplete rules are dropped: a mark pair with either side empty, or a line rule
            // whose prefix is empty or only white space. For example, Open "((" with Close "" is
            // removed, but a prefix of "  " is removed only because Trim leaves it empty.
            _options.Delimiters.RemoveAll(d => d.Open.Length == 0 || d.Close.Length == 0);
            _options.LineRules.RemoveAll(l => l.Prefix.Trim().Length == 0);
            // The settings are replaced before the notice so that MarkupChanged sees the new
            // rules.
            _vm.Settings.Markup = _options;
            _vm.MarkupChanged();
            Close(true);
        };
        var cancel = DialogLook.DialogButton("Cancel", false, 100);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close(false);
        actions.Children.Add(defaults);
        actions.Children.Add(ok);
        actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Bottom);
        page.Children.Add(actions);

        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(Hint(
            "Text between an opening mark and a closing mark gets a kind. The kinds are shown, dimmed " +
            "or hidden in the Filters panel. [ ] cues such as [pause 2] stay cues whichever kind the " +
            "brackets give."));
        body.Children.Add(Heading("BETWEEN TWO MARKS"));
        body.Children.Add(_delims);
        var addDelim = DialogLook.SmallButton("Add a rule");
        addDelim.HorizontalAlignment = HorizontalAlignment.Left;
        addDelim.Margin = new Thickness(0, 4, 0, 0);
        addDelim.Click += (_, _) =>
        {
            // A new rule starts with sample marks for the user to edit. Fill is needed because the
            // rows are built by hand, not bound to the list.
            _options.Delimiters.Add(new DelimiterRule { Open = "((", Close = "))", Class = TextClass.DirectorNote });
            Fill();
        };
        body.Children.Add(addDelim);

        body.Children.Add(Heading("A WHOLE LINE, BY HOW IT STARTS"));
        body.Children.Add(_lines);
        var addLine = DialogLook.SmallButton("Add a rule");
        addLine.HorizontalAlignment = HorizontalAlignment.Left;
        addLine.Margin = new Thickness(0, 4, 0, 0);
        addLine.Click += (_, _) =>
        {
            _options.LineRules.Add(new LineRule { Prefix = "CAMERA:", Class = TextClass.DirectorNote });
            Fill();
        };
        body.Children.Add(addLine);

        body.Children.Add(Heading("LINES AND SPEAKERS"));
        breaks = new CheckBox
        {
            Content = "Keep single line breaks as typed (off: join them into one paragraph, the Markdown way)",
            IsChecked = _options.KeepLineBreaks,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // Both option boxes write through on every click, like the rule rows, so OK reads no
        // controls. The "== true" test turns an unset state into false.
        breaks.Click += (_, _) => _options.KeepLineBreaks = breaks.IsChecked == true;
        body.Children.Add(breaks);
        speakers = new CheckBox
        {
            Content = "Read NAME: at the start of a line as a speaker",
            IsChecked = _options.SpeakerLabels
        };
        speakers.Click += (_, _) => _options.SpeakerLabels = speakers.IsChecked == true;
        body.Children.Add(speakers);

        page.Children.Add(DialogLook.Frame(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        }));

        Content = page;
        Fill();
    }

    private void Fill()
    {
        // Every row is discarded and rebuilt from the current lists after any add, remove or
        // reset. Typing in a box does not call Fill, so the edited box keeps its focus.
        _delims.Children.Clear();
        foreach (var rule in _options.Delimiters)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var on = new CheckBox
            {
                IsChecked = rule.Enabled,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            ToolTip.SetTip(on, "On or off");
            // Each closure captures the rule of its own loop pass, so a row's controls change only
            // that rule.
            on.Click += (_, _) => rule.Enabled = on.IsChecked == true;

            var open = Box(rule.Open, v => rule.Open = v);
            var close = Box(rule.Close, v => rule.Close = v);
            var pick = ClassBox(rule.Class, c => rule.Class = c);
            // The removal goes through Remove, which also rebuilds the rows after changing the
            // list.
            var remove = Remove(() => _options.Delimiters.Remove(rule));

            row.Children.Add(on);
            row.Children.Add(open);
            row.Children.Add(new TextBlock
            {
                Text = "text",
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = DialogLook.Brush("Ink3")
            });
            row.Children.Add(close);
            row.Children.Add(new TextBlock
            {
                Text = "is",
                Margin = new Thickness(10, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(pick);
            row.Children.Add(remove);
            _delims.Children.Add(row);
        }

        _lines.Children.Clear();
        foreach (var rule in _options.LineRules)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var on = new CheckBox
            {
                IsChecked = rule.Enabled,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            on.Click += (_, _) => rule.Enabled = on.IsChecked == true;
            row.Children.Add(on);
            row.Children.Add(new TextBlock
            {
                Text = "A line starting",
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Prefix boxes are 110 wide, wider than the default 64 used for the opening and
            // closing marks.
            row.Children.Add(Box(rule.Prefix, v => rule.Prefix = v, 110));
            row.Children.Add(new TextBlock
            {
                Text = "is",
                Margin = new Thickness(10, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(ClassBox(rule.Class, c => rule.Class = c));
            row.Children.Add(Remove(() => _options.LineRules.Remove(rule)));
            _lines.Children.Add(row);
        }
    }

    private static TextBox Box(string value, System.Action<string> set, double width = 64)
    {
        var box = new TextBox { Text = value, Width = width, FontFamily = DialogLook.Font("MonoFont") };
        // Every change writes the text back. A null Text is stored as "", which the OK cleanup
        // then counts as empty.
        box.TextChanged += (_, _) => set(box.Text ?? "");
        return box;
    }

    private static ComboBox ClassBox(TextClass value, System.Action<TextClass> set)
    {
        var combo = new ComboBox { ItemsSource = Kinds, SelectedItem = value, Width = 140 };
        combo.SelectionChanged += (_, _) =>
        {
            // Only an actual TextClass is passed on, so a cleared selection leaves the rule's kind
            // as it was.
            if (combo.SelectedItem is TextClass chosen) set(chosen);
        };
        return combo;
    }

    private Button Remove(System.Action remove)
    {
        var button = DialogLook.SmallButton("✕");
        button.Margin = new Thickness(8, 0, 0, 0);
        ToolTip.SetTip(button, "Remove this rule");
        button.Click += (_, _) =>
        {
            // The list is changed first and the rows are rebuilt afterwards, so the removed rule's
            // row disappears and the rows below it move up.
            remove();
            Fill();
        };
        return button;
    }

    private static TextBlock Heading(string text) => DialogLook.SectionTitle(text);

    /// <summary>
    /// Wrapped explanatory text in the secondary ink brush, used for the note above the rule lists.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Foreground = DialogLook.Brush("Ink2")
    };
}
