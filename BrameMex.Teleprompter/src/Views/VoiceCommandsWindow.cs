/*
 * Builds a dialog that edits the voice settings: the wake word, the scratch phrase and the list of
 * command rules. The constructor keeps a Clone of each stored rule in a private list, so the table
 * edits only those copies. OK writes everything back to the settings and closes with true; Cancel
 * writes nothing and closes with false. Fill rebuilds every table row from the list after each
 * add, remove or reset, and each row's handlers write straight into their own rule object.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using System.Linq;
using BrameMex.Teleprompter.Engine.Voice;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Views;

/// <summary>
/// The voice commands: one editable table in the same dialog look - each row the words to
/// say and what they do - and the wake word plus the scratch phrase above it.
/// </summary>
public sealed class VoiceCommandsWindow : Window
{
    private readonly MainViewModel vm;
    /// <summary>
    /// Working copies of the rules. On OK this list object itself becomes the settings'
    /// CommandRules.
    /// </summary>
    private readonly List<VoiceCommandRule> rules;
    private readonly TextBox wake, scratch;
    private readonly StackPanel rows = new();

    public VoiceCommandsWindow(MainViewModel vm)
    {
        this.vm = vm;
        var voice = vm.Settings.Voice;
        rules = voice.CommandRules.Select(r => r.Clone()).ToList();

        DialogLook.Apply(this, "Voice commands", 720, 720);

        var root = new DockPanel { Margin = new Avalonia.Thickness(20) };

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 14, 0, 0)
        };
        var reset = DialogLook.SmallButton("Back to the defaults");
        reset.Margin = new Avalonia.Thickness(0, 0, 8, 0);
        // The lambdas can use wake and scratch, which are assigned further down, because they run
        // only on a click, after the constructor has finished. Reset changes only the dialog; the
        // settings change only if OK follows.
        reset.Click += (_, _) => { rules.Clear(); rules.AddRange(VoiceCommands.Defaults()); wake.Text = "prompter"; scratch.Text = "scratch that"; Fill(); };
        var ok = DialogLook.DialogButton("OK", accent: true, width: 100); ok.IsDefault = true;
        ok.Margin = new Avalonia.Thickness(0, 0, 8, 0);
        ok.Click += (_, _) =>
        {
            // Drops rules with a blank phrase or no action. For example, a row added with "Add a
            // command" whose phrase was never typed is discarded here.
            rules.RemoveAll(r => r.Phrase.Trim().Length == 0 || r.Action.Length == 0);
            // An empty wake word is kept as empty, which the note beside the field describes as no
            // wake word.
            voice.WakeWord = wake.Text?.Trim() ?? "";
            // Unlike the wake word, an empty scratch phrase falls back to "scratch that", so it
            // never ends up blank.
            string s = scratch.Text?.Trim() ?? ""; voice.ScratchPhrase = s.Length > 0 ? s : "scratch that";
            voice.CommandRules = rules;
            Close(true);
        };
        var cancel = DialogLook.DialogButton("Cancel", accent: false, width: 100); cancel.IsCancel = true;
        cancel.Click += (_, _) => Close(false);
        buttons.Children.Add(reset); buttons.Children.Add(ok); buttons.Children.Add(cancel);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var body = new StackPanel { Margin = new Avalonia.Thickness(16) };
        body.Children.Add(Hint("Voice commands work while voice follow listens (and in Scroll and Slides mode when that is switched on in the Voice tab). The scratch phrase works on its own. "
            + "Every other command starts with the wake word, so an ordinary sentence such as \"back up your files\" never moves the text."));
        body.Children.Add(Heading("WORDS"));
        // These readonly fields are first assigned here, after the button handlers that use them
        // are created but before any of those handlers can run.
        wake = Box(voice.WakeWord, 180);
        scratch = Box(voice.ScratchPhrase, 180);
        body.Children.Add(Row("Wake word", wake, "said before each command; empty: none (any command phrase then acts on its own)"));
        body.Children.Add(Row("Scratch phrase", scratch, "goes back to the start of the sentence to read it again"));
        body.Children.Add(Heading("COMMANDS"));
        body.Children.Add(Hint("Up and down lines take a number after the phrase: one to twelve, fifteen or twenty. The recognizer often hears \"two\" as \"to\" and \"four\" as \"for\", so those count too. "
            + "A command whose words are the script's own next words is read as script. Short phrases unlike the words of your scripts work best."));
        body.Children.Add(rows);
        var add = DialogLook.SmallButton("Add a command"); add.HorizontalAlignment = HorizontalAlignment.Left; add.Margin = new Avalonia.Thickness(0, 4, 0, 0);
        // New rules start with an empty phrase and Blackout selected. They survive OK only once a
        // phrase is typed.
        add.Click += (_, _) => { rules.Add(new VoiceCommandRule { Phrase = "", Action = "Blackout" }); Fill(); };
        body.Children.Add(add);

        root.Children.Add(DialogLook.Frame(new ScrollViewer { Content = body, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }));
        Content = root;
        Fill();
    }

    /// <summary>
    /// ToString returns Title, so the ComboBox shows the title without an item template.
    /// </summary>
    private sealed record Choice(string Id, string Title)
    {
        public override string ToString() => Title;
    }

    private static readonly List<Choice> Choices = BuildChoices();

    /// <summary>
    /// The two line-moving choices come first, followed by every KeyMap action except Scratch,
    /// labelled "Group: Title". Scratch is left out because the scratch phrase has its own field
    /// above the table.
    /// </summary>
    private static List<Choice> BuildChoices()
    {
        var list = new List<Choice>
        {
            new("LinesUp", "Back a number of lines"),
            new("LinesDown", "Forward a number of lines")
        };
        list.AddRange(KeyMap.Actions.Where(a => a.Id != "Scratch").Select(a => new Choice(a.Id, a.Group + ": " + a.Title)));
        return list;
    }

    private void Fill()
    {
        // Rows are rebuilt from scratch. Each handler captures its rule object rather than a
        // position, so it stays correct after other rows are removed.
        rows.Children.Clear();
        foreach (var rule in rules)
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 0, 0, 6) };

            var phrase = Box(rule.Phrase, 170); phrase.TextChanged += (_, _) => rule.Phrase = phrase.Text ?? "";
            // If the rule's Action matches no Choice, SelectedItem is null and the box shows
            // blank. The rule keeps its old action until a choice is picked.
            var action = new ComboBox { ItemsSource = Choices, SelectedItem = Choices.FirstOrDefault(c => c.Id == rule.Action), Width = 330 };
            action.SelectionChanged += (_, _) => { if (action.SelectedItem is Choice c) rule.Action = c.Id; };
            var remove = DialogLook.SmallButton("✕"); remove.Margin = new Avalonia.Thickness(8, 0, 0, 0); ToolTip.SetTip(remove, "Remove this command");
            remove.Click += (_, _) => { rules.Remove(rule); Fill(); };

            row.Children.Add(phrase);
            row.Children.Add(new TextBlock { Text = "does", Margin = new Avalonia.Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = DialogLook.Brush("Ink3") });
            row.Children.Add(action);
            row.Children.Add(remove);
            rows.Children.Add(row);
        }
    }

    /// <summary>
    /// The label and the box dock left, and the note, added last, fills the remaining width and
    /// wraps.
    /// </summary>
    private static DockPanel Row(string label, TextBox box, string note)
    {
        var row = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        var text = new TextBlock { Text = label, Width = 120, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(text, Dock.Left);
        DockPanel.SetDock(box, Dock.Left);
        row.Children.Add(text);
        row.Children.Add(box);
        row.Children.Add(new TextBlock { Text = note, Margin = new Avalonia.Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = DialogLook.Brush("Ink3") });
        return row;
    }

    private static TextBox Box(string value, double width) => new() { Text = value, Width = width };

    private static TextBlock Heading(string text) => DialogLook.SectionTitle(text);

    private static TextBlock Hint(string text) => new()
    { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = DialogLook.Brush("Ink2"), Margin = new Avalonia.Thickness(0, 0, 0, 8) };
}
