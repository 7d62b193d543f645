/*
 * Holds the editor-side panels of the main window: line prefixes, undo, find, following the
 * reader, fonts, the background picture, saved looks, preview mirroring, text-class filters, speed
 * presets, fit-to-time, and the outputs and screens tabs. Most handlers read a control, then write
 * into Vm.Settings or call the view model, and many follow that with Vm.SaveSoon. Editor positions
 * go to the prompter through Vm.GoToSource. They come back through FollowNow, which reads
 * Vm.SourceAtReadingLine and scrolls the editor with ScrollEditorTo. The filter, preset, output
 * and screen panels are rebuilt by their Build methods, which clear the old children first, so
 * calling one again replaces the panel rather than adding to it.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using BrameMex.Teleprompter.Engine.Timing;
using BrameMex.Teleprompter.Views;

namespace BrameMex.Teleprompter;

public partial class MainWindow
{
    /// <summary>
    /// Puts prefix at the start of the caret's line, then selects its first selectFirst characters.
    /// The start is one past the last newline before the caret: for "ab\ncd" with the caret at 4,
    /// LastIndexOf('\n', 3) is 2, so start is 3. The caret is clamped so it cannot point past the
    /// text, and a caret at 0 skips the search so LastIndexOf is never given -1.
    /// </summary>
    private void LineStart(string prefix, int selectFirst)
    {
        var text = Editor.Text ?? "";
        var caret = Math.Clamp(Editor.CaretIndex, 0, text.Length);
        var start = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        Select(start, 0);
        Editor.SelectedText = prefix;
        Select(start, selectFirst);
        Editor.Focus();
    }

    private void Undo_Click(object? sender, RoutedEventArgs e)
    {
        // With nothing to undo, the click is ignored.
        if (Editor.CanUndo) Editor.Undo();
    }

    /// <summary>ctrl+double-clicking a word jumps the prompter there</summary>
    private void Editor_Press(object? sender, PointerPressedEventArgs e)
    {
        // Only an exact double click counts, with Control as the only modifier once Mods has been
        // applied, so a triple click or Ctrl+Shift does nothing here.
        if (e.ClickCount != 2 || Mods(e.KeyModifiers) != KeyModifiers.Control) return;
        if (!e.GetCurrentPoint(Editor).Properties.IsLeftButtonPressed) return;
        // after the click has done its own selecting of the word
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Vm.GoToSource(Editor.CaretIndex),
            Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Unlike the double-click path, this runs at once, using the caret where it already stands.
    /// </summary>
    private void ShowInPrompter_Click(object? sender, RoutedEventArgs e)
    {
        // carry on where the editor cursor is, in the prompter and in the preview
        Vm.GoToSource(Editor.CaretIndex);
    }

    private void Follow_Click(object? sender, RoutedEventArgs e)
    {
        // Switching on starts _follow and moves straight away with force, so the jump happens even
        // while the editor has focus. Switching off only stops _follow.
        if (FollowToggle.IsChecked == true) { _follow.Start(); FollowNow(force: true); }
        else _follow.Stop();
    }

    /// <summary>moves the editor to wherever the reader has got to</summary>
    private void FollowNow(bool force)
    {
        // Ticks that still arrive after the toggle is cleared do nothing.
        if (FollowToggle.IsChecked != true) return;
        // never take the cursor away from someone who is typing; next time, when they move on
        if (Editor.IsKeyboardFocusWithin && !force) return;

        // A reading position past the end of the current text is clamped, so it scrolls to the end
        // instead of going out of range.
        ScrollEditorTo(Math.Clamp(Vm.SourceAtReadingLine, 0, (Editor.Text ?? "").Length));
        // once nothing reads there is no movement: stop, and start again when something reads again
        if (!Vm.IsPlaying && !Vm.VoiceListening && !force) _follow.Stop();
    }

    private void ScrollEditorTo(int index)
    {
        // Before the editor's template is applied it has no TextPresenter, and then the call
        // quietly does nothing.
        var view = Editor.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        if (view == null) return;
        // where the caret line sits, measured by the editor itself, so wrapping counts
        var rect = view.TextLayout.HitTestTextPosition(Math.Clamp(index, 0, (Editor.Text ?? "").Length));
        // Only the view scrolls. The caret and the selection stay where they were.
        view.BringIntoView(rect);
    }

    private void Find_Click(object? sender, RoutedEventArgs e)
    {
        FindBar.IsVisible = true;
        // The search is seeded from the selection only when it is 1 to 99 characters long, so a
        // selected paragraph does not fill the box.
        if (SelLength > 0 && SelLength < 100) FindBox.Text = Editor.SelectedText;
        FindBox.Focus();
        // Selecting all lets the next typed pattern replace the old one.
        FindBox.SelectAll();
    }

    private void FindClose_Click(object? sender, RoutedEventArgs e)
    {
        FindBar.IsVisible = false;
        Editor.Focus();
    }

    private void FindNext_Click(object? sender, RoutedEventArgs e) => FindStep(1);
    private void FindPrev_Click(object? sender, RoutedEventArgs e) => FindStep(-1);

    private void FindBox_Key(object? sender, KeyEventArgs e)
    {
        // Enter searches forward and Shift+Enter backward, and Shift must be the only modifier
        // because the test is exact. Escape closes the bar just as the close button does. Marking
        // the keys handled stops them going further.
        if (e.Key == Key.Enter) { FindStep(e.KeyModifiers == KeyModifiers.Shift ? -1 : 1); e.Handled = true; }
        else if (e.Key == Key.Escape) { FindClose_Click(sender, e); e.Handled = true; }
    }

    private void FindBox_Changed(object? sender, TextChangedEventArgs e)
    {
        var pattern = FindBox.Text ?? "";
        // An empty pattern must stop here, because IndexOf always finds an empty string at i, and
        // with i += 0 the loop below would never end.
        if (pattern.Length == 0) { FindCount.Text = ""; return; }
        var text = Editor.Text ?? "";
        int count = 0, i = 0;
        // Counts matches without overlap, ignoring case under the current culture. Each search
        // restarts past the last match, so "aa" in "aaaa" counts 2, not 3.
        while ((i = text.IndexOf(pattern, i, StringComparison.CurrentCultureIgnoreCase)) >= 0)
        { count++; i += pattern.Length; }
        FindCount.Text = count == 1 ? "1 found" : count + " found";
    }

    private void FindStep(int dir)
    {
        var pattern = FindBox.Text ?? "";
        if (pattern.Length == 0) return;
        var text = Editor.Text ?? "";
        // A forward search starts at the end of the selection, or one past its start when nothing
        // is selected, so pressing Next again moves off the current hit. With a hit selected at
        // 10, length 3, the next search starts at 13.
        int from = Math.Min(text.Length, SelStart + Math.Max(1, SelLength));
        // A backward search starts at the character before the selection start, which skips the
        // current hit. At position 0 there is nothing before it, so the result is -1.
        int hit = dir > 0
            ? text.IndexOf(pattern, from, StringComparison.CurrentCultureIgnoreCase)
            : (SelStart > 0 ? text.LastIndexOf(pattern, SelStart - 1, StringComparison.CurrentCultureIgnoreCase) : -1);
        // With no hit in that direction, the search wraps round to the first match (forward) or
        // the last match (backward) in the whole text.
        if (hit < 0)
            hit = dir > 0 ? text.IndexOf(pattern, StringComparison.CurrentCultureIgnoreCase)
                          : text.LastIndexOf(pattern, StringComparison.CurrentCultureIgnoreCase);
        if (hit < 0) return;
        // The match is selected, scrolled into view and sent to the prompter as well.
        Select(hit, pattern.Length);
        ScrollEditorTo(hit);
        Vm.GoToSource(hit);
    }

    private void FontBox_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Only string items are taken, and anything else leaves the family unchanged.
        if (FontBox.SelectedItem is string f) Vm.Settings.Look.FontFamily = f;
    }

    /// <summary>picking a family in the quick font box just sets it; showing the current one again does not re-set it</summary>
    private void QuickFontBox_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (QuickFontBox.SelectedItem is string f && f != Vm.Settings.Look.FontFamily)
            Vm.Settings.Look.FontFamily = f;
    }

    private void ShowQuickFont()
    {
        // tick the current family if the list has it by that name; the placeholder shows it either way
        var f = Vm.Settings.Look.FontFamily;
        // Matching ignores case, so a stored "arial" still ticks "Arial". When ItemsSource is not
        // a List<string>, nothing is ticked.
        QuickFontBox.SelectedItem = QuickFontBox.ItemsSource is System.Collections.Generic.List<string> names
            ? names.FirstOrDefault(n => string.Equals(n, f, StringComparison.OrdinalIgnoreCase))
            : null;
        QuickFontBox.PlaceholderText = f;
    }

    private async void BackgroundPick_Click(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "A picture behind the text",
            FileTypeFilter = FileTypes("Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|Every file|*.*"),
            AllowMultiple = false,
        });
        // A cancelled picker returns no files, and a file for which TryGetLocalPath gives null is
        // ignored too. Either way the background stays as it was.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path) Vm.Settings.Look.BackgroundImage = path;
    }

    private void BackgroundClear_Click(object? sender, RoutedEventArgs e) => Vm.Settings.Look.BackgroundImage = "";

    private async void LookSave_Click(object? sender, RoutedEventArgs e)
    {
        var name = new NameWindow("Save this look",
            "A name for the look (font, sizes, colours, reading line and the rest):", "My look");
        // Cancelling, or giving an empty name, stops before anything changes.
        if (!await name.ShowDialog<bool>(this) || name.Value.Length == 0) return;
        // Any saved look with the same name, ignoring case, is removed first, so saving "Studio"
        // over "studio" replaces it rather than adding a second entry.
        Vm.Settings.SavedLooks.RemoveAll(l => string.Equals(l.Name, name.Value, StringComparison.CurrentCultureIgnoreCase));
        Vm.Settings.SavedLooks.Add(new Services.NamedLook { Name = name.Value, Look = Vm.Settings.Look.Clone() });
        Vm.SaveSoon();
        // reset the source so the list shows the change, then pick the one just saved
        LookBox.ItemsSource = null; LookBox.ItemsSource = Vm.Settings.SavedLooks;
        // The new look was added last, so the last index is the one just saved.
        LookBox.SelectedIndex = Vm.Settings.SavedLooks.Count - 1;
        Vm.Status = "Saved the look \"" + name.Value + "\".";
    }

    private void LookUse_Click(object? sender, RoutedEventArgs e)
    {
        if (LookBox.SelectedItem is not Services.NamedLook look) return;
        // The saved look is applied to the live Vm.Settings.Look object through CopyFrom, not by
        // assigning a new one.
        Vm.Settings.Look.CopyFrom(look.Look);
        Vm.Status = "Using the look \"" + look.Name + "\".";
    }

    private void LookDelete_Click(object? sender, RoutedEventArgs e)
    {
        if (LookBox.SelectedItem is not Services.NamedLook look) return;
        // The list is refreshed the same way as after saving.
        Vm.Settings.SavedLooks.Remove(look);
        Vm.SaveSoon();
        LookBox.ItemsSource = null; LookBox.ItemsSource = Vm.Settings.SavedLooks;
    }

    private async void LookReset_Click(object? sender, RoutedEventArgs e)
    {
        // A cancel leaves everything as it is. Only the live look is reset, from a newly
        // constructed LookSettings, and SavedLooks is not touched.
        if (!await Dialogs.Confirm(this,
            "Put every look setting back to how it came? Saved looks are kept.", "BrameMex Teleprompter", "OK", "Cancel")) return;
        Vm.Settings.Look.CopyFrom(new Services.LookSettings());
    }

    /// <summary>remembered, and applied to the preview now</summary>
    private void PreviewMirror_Click(object? sender, RoutedEventArgs e)
    {
        Vm.Settings.PreviewMirrored = PreviewMirrorItem.IsChecked;
        Vm.SaveSoon();
        ApplyPreviewMirror();
    }

    private void ApplyPreviewMirror()
    {
        // A horizontal scale of -1 flips the preview left to right, and null removes the
        // transform.
        PreviewSurface.RenderTransform = Vm.Settings.PreviewMirrored
            ? new ScaleTransform(-1, 1) : null;
    }

    /// <summary>one choice per text class, prompter and preview</summary>
    private void BuildFilters()
    {
        // Rows, columns and children are all cleared, so each rebuild starts from nothing. Column
        // 0 takes the spare width for the class names, and column 1 sizes itself to the buttons.
        // Row 0 holds the heading over column 1, which is why the class rows start at 1.
        FilterGrid.Children.Clear();
        FilterGrid.RowDefinitions.Clear();
        FilterGrid.ColumnDefinitions.Clear();
        FilterGrid.ColumnDefinitions.Add(new(1, GridUnitType.Star));
        FilterGrid.ColumnDefinitions.Add(new(GridLength.Auto));
        FilterGrid.RowDefinitions.Add(new(GridLength.Auto));
        FilterGrid.Children.Add(new TextBlock { Text = "PROMPTER   /   PREVIEW", Classes = { "SectionTitle" }, Margin = new(0, 0, 0, 6) });
        Grid.SetColumn(FilterGrid.Children[^1], 1);
        int row = 1;
        // Each FilterRows entry becomes one row: its label and sample on the left, and on the
        // right two lines of choices, prompter above preview.
        foreach (var (cls, label, sample) in FilterRows)
        {
            FilterGrid.RowDefinitions.Add(new(GridLength.Auto));
            var name = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new(0, 0, 8, 8) };
            name.Children.Add(new TextBlock { Text = label });
            name.Children.Add(new TextBlock { Text = sample, FontSize = 11, Foreground = Res<IBrush>("Ink3"), FontFamily = Res<Avalonia.Media.FontFamily>("MonoFont") });
            Grid.SetRow(name, row);
            FilterGrid.Children.Add(name);

            var pair = new StackPanel();
            pair.Children.Add(FilterChoices(cls, prompter: true));
            pair.Children.Add(FilterChoices(cls, prompter: false));
            Grid.SetRow(pair, row);
            Grid.SetColumn(pair, 1);
            FilterGrid.Children.Add(pair);
            row++;
        }
    }

    private StackPanel FilterChoices(Engine.Script.TextClass cls, bool prompter)
    {
        // Only the preview line gets bottom spacing, which separates one class from the next.
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new(0, 0, 0, prompter ? 0 : 6) };
        // A class missing from the dictionary reads as default(ClassView).
        var current = (prompter ? Vm.Settings.PrompterFilters : Vm.Settings.PreviewFilters).GetValueOrDefault(cls);
        // one group per class and row, so only one choice of each set can be on
        string group = cls + (prompter ? "-p" : "-v");
        // Three choices in a fixed order, each labelled by its enum name.
        foreach (var view in new[] { Services.ClassView.Show, Services.ClassView.Dim, Services.ClassView.Hide })
        {
            var rb = new RadioButton
            {
                Content = view.ToString(),
                GroupName = group, IsChecked = current == view,
                Classes = { "Segment" }, Padding = new(7, 2), FontSize = 11.5, Margin = new(0, 0, 3, 3),
            };
            ToolTip.SetTip(rb, (prompter ? "On the prompter: " : "In the preview: ") + view.ToString().ToLowerInvariant());
            // A change is reported only when a button turns on. Otherwise the button turning off
            // in the same group would report as well. Each handler captures its own rb, prompter,
            // cls and view.
            rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked == true) Vm.SetFilter(prompter, cls, view); };
            panel.Children.Add(rb);
        }
        panel.Children.Add(new TextBlock
        {
            Text = prompter ? "prompter" : "preview", FontSize = 11, Foreground = Res<IBrush>("Ink3"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new(4, 0, 0, 3),
        });
        return panel;
    }

    private void HideStruck_Click(object? sender, RoutedEventArgs e)
    {
        // Stores the checkbox state, then lets the view model react.
        Vm.Settings.HideStruck = HideStruckBox.IsChecked == true;
        Vm.FiltersChanged();
    }

    /// <summary>
    /// A public entry point for rebuilding the filter grid.
    /// </summary>
    public void RefreshFilters() => BuildFilters();

    private void BuildPresets()
    {
        PresetGrid.Children.Clear();
        // Nine boxes, one for each preset, matching keys 1 to 9.
        for (int i = 0; i < 9; i++)
        {
            // Copies i for the lambda. A for loop shares one variable, so capturing i would leave
            // every box writing to index 9.
            int preset = i;
            var box = new TextBox { Text = Vm.Settings.Scroll.Presets[preset].ToString("0.#"), Margin = new(0, 0, 4, 0),
                TextAlignment = Avalonia.Media.TextAlignment.Center, Padding = new(2, 3) };
            ToolTip.SetTip(box, "Key " + (preset + 1) + ": speed preset " + (preset + 1) + " (1 to 100)");
            box.LostFocus += (_, _) =>
            {
                // Parsing uses the current culture's number format. A valid value is clamped to
                // 1..100, so 250 stores 100. The text is always rewritten from the stored value:
                // bad input simply reverts, and 12.34 shows as 12.3.
                if (double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var v))
                { Vm.Settings.Scroll.Presets[preset] = Math.Clamp(v, 1, 100); Vm.SaveSoon(); }
                box.Text = Vm.Settings.Scroll.Presets[preset].ToString("0.#");
            };
            PresetGrid.Children.Add(box);
        }
    }

    private void FitTimeBox_Click(object? sender, RoutedEventArgs e)
    {
        // When ParseClock gives null, the status line shows a hint instead.
        if (ReadingTime.ParseClock(FitTimeBox.Text ?? "") is { } seconds)  Vm.Status = Vm.FitToTime(seconds);
        else Vm.Status = "Type a time such as 3:00 or 2m30s.";
    }

    private async void FitTime_Click(object? sender, RoutedEventArgs e)
    {
        // The box starts with the time the document's spoken words take at Vm.ReferenceWpm, as
        // formatted by ReadingTime.Clock.
        var dialog = new NameWindow("Fit the script to a time",
            "How long should the rest of the script take? (for example 3:00, 90 or 2m30s)",
            ReadingTime.Clock(ReadingTime.Seconds(Vm.Document.SpokenWords, Vm.ReferenceWpm, 0)));
        // Cancelling, or a time that does not parse, leaves the status alone.
        if (await dialog.ShowDialog<bool>(this))
            if (ReadingTime.ParseClock(dialog.Value) is { } seconds)  Vm.Status = Vm.FitToTime(seconds);
    }

    /// <summary>the outputs tab</summary>
    private void BuildOutputs()
    {
        OutputsPanel.Children.Clear();
        // The display list is fetched once per rebuild and shared by every card.
        var displays = Vm.DisplayList();
        foreach (var o in Vm.Settings.Outputs)
            OutputsPanel.Children.Add(new OutputCard(Vm, o, displays));
    }

    private void BuildScreens()
    {
        ScreensPanel.Children.Clear();
        // Devices waiting for an answer come first, then connected ones, then the rest. Each group
        // is sorted by name, ignoring case.
        foreach (var d in Vm.Screens.OrderBy(x => x.Waiting ? 0 : x.Connected ? 1 : 2).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            ScreensPanel.Children.Add(new ScreenCard(Vm, d));
        // The message depends on state: the listener is off, or it is on but has no devices. When
        // devices are listed no message applies, and the block is hidden.
        ScreensEmpty.Text = !Vm.ScreensRunning
            ? "Switch this on with Let phones and tablets connect, on the Remotes tab."
            : Vm.Screens.Count == 0
                ? "None yet. Open the app Teleprompter by BrameMex on a device on this network, and choose Connect to a computer (www.apps.example/teleprompter/ lists the version that has it)."
                : "";
        ScreensEmpty.IsVisible = ScreensEmpty.Text.Length > 0;
        // The pairing controls are disabled while the listener is off.
        ScreensOutputsPair.IsEnabled = Vm.ScreensRunning;
    }

    private void RefreshScreens()
    {
        // Updates the existing cards in place. Adding or removing cards needs BuildScreens.
        foreach (var card in ScreensPanel.Children.OfType<ScreenCard>()) card.Refresh();
    }

    /// <summary>a device asks to connect: show the outputs tab and ask, unless something is reading</summary>
    private void ScreenAsking(ViewModels.ScreenDevice d)
    {
        if (Vm.IsPlaying || Vm.VoiceListening) return;
        // The tab is found by its header text "Outputs", so the header and this string must match.
        var tab = RightTabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Header as string == "Outputs");
        if (tab != null) RightTabs.SelectedItem = tab;
        // The ask window is not shown when OffScreen or SnapshotMode.Active holds.
        if (!OffScreen && !Infrastructure.SnapshotMode.Active) new ScreenAskWindow(Vm, d).Show(this);
    }

    private void Screens_Click(object? sender, RoutedEventArgs e) => Vm.StartScreens();

    private void ScreenPair_Click(object? sender, RoutedEventArgs e)
    {
        // starting the listener here too keeps it to one action rather than "start it" then "now click Pair".
        if (!Vm.ScreensRunning) { Vm.Settings.Remote.Screens = true; Vm.StartScreens(); }
        // ScreensRunning is checked again after starting, so the pair window opens only if the
        // listener actually runs.
        if (Vm.ScreensRunning) this.Placed(new ScreenPairWindow(Vm)).Show(this);
    }

    private void ScreensHelp_Click(object? sender, RoutedEventArgs e)
        => this.Placed(new InfoWindow("Phones and tablets as prompter screens", Vm.ScreensHelp())).Show(this);

    /// <summary>
    /// The whole outputs tab is rebuilt so the new card appears.
    /// </summary>
    private void AddOutput_Click(object? sender, RoutedEventArgs e) { Vm.AddOutput(); BuildOutputs(); }
    /// <summary>
    /// Opens the system display settings through the ms-settings URI.
    /// </summary>
    private void DisplaySettings_Click(object? sender, RoutedEventArgs e) => Services.SetupCheck.Open("ms-settings:display");
}
