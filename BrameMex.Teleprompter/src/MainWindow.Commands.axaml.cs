/*
 * Runs the main window's commands: saving its placement and panel widths, keyboard and wheel
 * shortcuts, zoom, opening, saving, exporting and printing scripts, the recent-files menu, drag
 * and drop, the library and structure lists, and markup typed into the script editor. Most
 * handlers hand the work to the view model `Vm` and write changed preferences into `Vm.Settings`,
 * followed by `Vm.SaveSoon`. Every command that replaces the current script first awaits
 * `ConfirmDiscard`, whose Yes answer goes through `SaveOrAsk` and then `AskSaveAs` when a plain
 * save fails. Editor markup works on a normalised selection from `SelStart` and `SelLength`, and
 * `Select` places the selection afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BrameMex.AppKit.Avalonia;
using BrameMex.Teleprompter.Engine.Import;
using BrameMex.Teleprompter.Infrastructure;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;
using BrameMex.Teleprompter.Views;

namespace BrameMex.Teleprompter;

public partial class MainWindow : Window
{
    // True when the given point lies on the desktop formed by all screens, with a margin.
    bool OnAnyScreen(double left, double top)
    {
        var screens = Screens.All;
        if (screens.Count == 0) return true;     // not known yet: nothing to be off of

        // The desktop is the bounding box of every screen in pixels, so gaps between screens of
        // different sizes count as on screen; screens at X 0–1920 and 1920–3840 give X 0 and width
        // 3840.
        var desktop = new PixelRect(
            screens.Min(sc => sc.Bounds.X), screens.Min(sc => sc.Bounds.Y),
            screens.Max(sc => sc.Bounds.Right) - screens.Min(sc => sc.Bounds.X),
            screens.Max(sc => sc.Bounds.Bottom) - screens.Min(sc => sc.Bounds.Y));

        // A zero or negative `DesktopScaling` falls back to 1 so the margins stay positive. At
        // scale 1.5 the point may sit up to 75 pixels left of or above the desktop, but must be
        // more than 150 pixels inside its right and bottom edges.
        double scale = DesktopScaling > 0 ? DesktopScaling : 1;
        var point = ToDesktop(left, top);
        return point.X >= desktop.X - 50 * scale && point.Y >= desktop.Y - 50 * scale
            && point.X < desktop.Right - 100 * scale && point.Y < desktop.Bottom - 100 * scale;
    }

    // Where the window is while it is not maximised.
    void RememberNormalBounds()
    {
        // Only the normal state is recorded, so maximised or minimised bounds never overwrite the
        // size the window returns to.
        if (WindowState != WindowState.Normal) return;
        _normalPosition = Position;
        _normalSize = ClientSize;
    }

    void SaveWindow()
    {
        var settings = Vm.Settings;
        // When the window is off screen, nothing is saved, not even the maximised flag.
        if (OffScreen) return;

        settings.MainMaximized = WindowState == WindowState.Maximized;

        // While not in the normal state, the remembered normal position and size are saved instead.
        var position = WindowState == WindowState.Normal ? Position : _normalPosition;
        var size = WindowState == WindowState.Normal ? ClientSize : _normalSize;
        double scale = DesktopScaling > 0 ? DesktopScaling : 1;
        // `Position` is in pixels and is divided by the scale to store device-independent units; X
        // 1500 at scale 1.5 is stored as 1000.
        settings.MainLeft = position.X / scale;
        settings.MainTop = position.Y / scale;
        // A zero size, such as a normal size never remembered, leaves the stored width and height
        // as they were.
        if (size.Width > 0 && size.Height > 0)
        {
            settings.MainWidth = size.Width;
            settings.MainHeight = size.Height;
        }
        settings.LeftPanelWidth = LeftColumn.ActualWidth;
        settings.RightPanelWidth = RightColumn.ActualWidth;
        // Unlike the other handlers' `SaveSoon`, this writes the settings at once.
        settings.Save();
    }

    void Splitter_Done(object? sender, VectorEventArgs e)
    {
        // The widths are read after the splitter drag ends, from the laid-out columns.
        Vm.Settings.LeftPanelWidth = LeftColumn.ActualWidth;
        Vm.Settings.RightPanelWidth = RightColumn.ActualWidth;
        Vm.SaveSoon();
    }

    void LeftTabs_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, LeftTabs) || Vm is null) return;     // the panel's children, not the tab strip
        Vm.Settings.LeftTab = LeftTabs.SelectedIndex;
        Vm.SaveSoon();
    }

    void RightTabs_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes that bubble up from controls inside the tab are ignored, as for the
        // left tabs.
        if (!ReferenceEquals(e.Source, RightTabs) || Vm is null) return;

        Vm.Settings.RightTab = RightTabs.SelectedIndex;
        Vm.SaveSoon();
        // The outputs are rebuilt each time the second tab is chosen.
        if (RightTabs.SelectedIndex == 1) BuildOutputs();
    }

    void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ViewModels.MainViewModel.WindowScale):
                ApplyScale();
                break;
            case nameof(ViewModels.MainViewModel.IsPlaying) or nameof(ViewModels.MainViewModel.VoiceListening):
                // Playing and voice listening both count as running, so either one shows the pause
                // icon. Following starts only here, when running while the follow toggle is
                // checked; nothing in this handler stops it.
                bool running = Vm.IsPlaying || Vm.VoiceListening;
                PlayIcon.Data = Res<Geometry>(running ? "IconPause" : "IconPlay");
                if (running && FollowToggle.IsChecked == true) _follow.Start();
                break;
            case nameof(ViewModels.MainViewModel.Mode):
                // Each of the three mode items is checked only when it matches the current mode.
                ModeScrollItem.IsChecked = Vm.Mode == PrompterMode.Scroll;
                ModeSlidesItem.IsChecked = Vm.Mode == PrompterMode.Slides;
                ModeVoiceItem.IsChecked = Vm.Mode == PrompterMode.Voice;
                break;
        }
    }

    void OnKey(object? sender, KeyEventArgs e)
    {
        var key = e.Key;
        var mods = Mods(e.KeyModifiers);

        // Control shortcuts are tried before the view model sees the key; each matched case marks
        // the key handled and returns.
        if (mods == KeyModifiers.Control)
            switch (key)
            {
                case Key.Add or Key.OemPlus: Vm.WindowScale += 0.1; e.Handled = true; return;
                case Key.Subtract or Key.OemMinus: Vm.WindowScale -= 0.1; e.Handled = true; return;
                case Key.D0 or Key.NumPad0: Vm.WindowScale = 1; e.Handled = true; return;
                case Key.N: New_Click(this, e); e.Handled = true; return;
                case Key.O: Open_Click(this, e); e.Handled = true; return;
                case Key.S: Save_Click(this, e); e.Handled = true; return;
                case Key.P: Print_Click(this, e); e.Handled = true; return;
                case Key.F: Find_Click(this, e); e.Handled = true; return;
                case Key.Enter: ShowInPrompter_Click(this, e); e.Handled = true; return;
            }
        if (mods == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            if (key == Key.S) { SaveAs_Click(this, e); e.Handled = true; return; }
            if (key == Key.V) { PasteNew_Click(this, e); e.Handled = true; return; }
        }

        // `inText` tells `HandleKey` whether focus is in a text box or combo box.
        bool inText = FocusManager?.GetFocusedElement() is TextBox or ComboBox;
        if (Vm.HandleKey(key, mods, inText)) { e.Handled = true; return; }
        // When `Mods` yields a different set from the raw modifiers, `HandleKey` gets a second try
        // with the raw set.
        if (mods != e.KeyModifiers && Vm.HandleKey(key, e.KeyModifiers, inText)) { e.Handled = true; return; }
        if (key == Key.F1 && mods == KeyModifiers.None) { OpenManual(null); e.Handled = true; }   // F1 -- the manual
    }

    void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms, and each event moves the scale by 0.1, however large the delta.
        if (Mods(e.KeyModifiers) != KeyModifiers.Control || e.Delta.Y == 0) return;
        Vm.WindowScale += e.Delta.Y > 0 ? 0.1 : -0.1;
        e.Handled = true;
    }

    void ApplyScale()
    {
        double scale = Vm.WindowScale;
        // A scale within 0.001 of 1 removes the transform entirely instead of applying an identity
        // scale.
        Root.LayoutTransform = Math.Abs(scale - 1) < 0.001 ? null : new ScaleTransform(scale, scale);
        // At small scales the window may shrink below its normal minimum size.
        MinWidth = 980 * Math.Min(1, scale);
        // At scale 0.8 the minimum becomes 784 by 496; scales above 1 keep 980 by 620.
        MinHeight = 620 * Math.Min(1, scale);
    }

    void ZoomIn_Click(object? sender, RoutedEventArgs e) => Vm.WindowScale += 0.1;
    void ZoomOut_Click(object? sender, RoutedEventArgs e) => Vm.WindowScale -= 0.1;
    void ZoomReset_Click(object? sender, RoutedEventArgs e) => Vm.WindowScale = 1;

    void Action_Click(object? sender, RoutedEventArgs e)
    {
        // The control's `Tag` string names the action passed to the view model; controls without a
        // string tag do nothing.
        if (sender is Control { Tag: string action }) Vm.Do(action);
    }

    void Preview_Wheel(object? sender, PointerWheelEventArgs e)
    {
        if (e.KeyModifiers != KeyModifiers.None) return;                        // ctrl+wheel zooms the window
        // The delta is turned into classic wheel units: a delta of 1 becomes 120 and a half step
        // becomes 60.
        Vm.Wheel((int)Math.Round(e.Delta.Y * 120));
        e.Handled = true;
    }

    async void New_Click(object? sender, RoutedEventArgs e) { if (await ConfirmDiscard()) Vm.NewScript(); }

    async void Open_Click(object? sender, RoutedEventArgs e)
    {
        if (!await ConfirmDiscard()) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a script or a document",
            FileTypeFilter = FileTypes(ScriptImporter.DialogFilter),
            SuggestedStartLocation = await Folder(Vm.Settings.LibraryFolder),
            AllowMultiple = false,
        });
        // Picked files with no local path are ignored.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) OpenFile(path);
    }

    public void OpenFile(string path)
    {
        // `Open` returns an error message, or null on success.
        string? error = Vm.Open(path);
        if (error is not null) Dialogs.Message(this, error, "BrameMex Teleprompter");
    }

    async Task<bool> ConfirmDiscard()
    {
        // No question is asked when the script is unchanged, empty or only whitespace, in snapshot
        // mode, or while off screen.
        if (!Vm.IsDirty || Vm.ScriptText.Trim().Length == 0 || SnapshotMode.Active || OffScreen) return true;
        bool? answer = await Dialogs.Ask(this, $"Save the changes to \"{Vm.Title}\" first?", "BrameMex Teleprompter", "Yes", "No", "Cancel");
        // Yes saves, and cancelling the Save As picker then keeps the script. No discards the
        // changes, and Cancel or a closed dialog (null) keeps the script.
        return answer switch { true => await SaveOrAsk(), false => true, _ => false };
    }

    /// <summary>
    /// When `Vm.Save` returns false, the Save As picker is offered instead.
    /// </summary>
    async Task<bool> SaveOrAsk() => Vm.Save() || await AskSaveAs();

    async Task<bool> AskSaveAs()
    {
        string suggested = Vm.SuggestedPath();
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the script",
            SuggestedFileName = Path.GetFileName(suggested),
            SuggestedStartLocation = await Folder(Path.GetDirectoryName(suggested)),
            FileTypeChoices = FileTypes("Script (*.md)|*.md|Plain text (*.txt)|*.txt"),
            DefaultExtension = "md",
        });
        var path = file?.TryGetLocalPath();
        // A cancelled picker or a file with no local path yields false, so the caller keeps the
        // script.
        return path is not null && Vm.SaveAs(path);
    }

    async void Save_Click(object? sender, RoutedEventArgs e) => await SaveOrAsk();
    async void SaveAs_Click(object? sender, RoutedEventArgs e) => await AskSaveAs();

    async void PasteNew_Click(object? sender, RoutedEventArgs e)
    {
        if (!await ConfirmDiscard()) return;
        var imported = await ClipboardImport.Read(this);
        // A null result means the clipboard held no text, and the current script stays as it is.
        if (imported is not null) Vm.OpenText(imported.Markup, imported.Title, imported.Format, true);
        else Vm.Status = "The clipboard holds no text.";
    }

    async void ExportSpoken_Click(object? sender, RoutedEventArgs e) => await Export(spokenOnly: true);
    async void ExportShown_Click(object? sender, RoutedEventArgs e) => await Export(spokenOnly: false);

    async Task Export(bool spokenOnly)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = spokenOnly ? "Export the spoken words" : "Export as the prompter shows it",
            SuggestedFileName = Vm.Title + (spokenOnly ? " (spoken).txt" : " (as shown).md"),
            FileTypeChoices = FileTypes(spokenOnly ? "Plain text (*.txt)|*.txt" : "Script (*.md)|*.md|Plain text (*.txt)|*.txt"),
            DefaultExtension = spokenOnly ? "txt" : "md",
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        try
        {
            // Only IO and access errors are caught and shown; any other exception leaves the
            // handler.
            File.WriteAllText(path, Vm.Export(spokenOnly));
            Vm.Status = $"Exported to {path}";
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException)
        {
            await Dialogs.Message(this, err.Message, "BrameMex Teleprompter");
        }
    }

    async void Print_Click(object? sender, RoutedEventArgs e)
    {
        // The script goes out as a PDF, which is opened to be printed from there.
        try
        {
            // `Print` returns the path of the PDF it made.
            var printed = PrintScript.Print(Vm.Document, Vm.Settings, Vm.Title);
            Vm.Status = $"The printout is open as a PDF ({Path.GetFileName(printed)}); print it from there.";
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException
                                          or System.ComponentModel.Win32Exception)
        {
            AppLog.Error("printing", err);
            Vm.Status = "The printout could not be made.";
            await Dialogs.Message(this, "The printout could not be made: " + err.Message, "BrameMex Teleprompter");
        }
    }

    async void Reload_Click(object? sender, RoutedEventArgs e)
    {
        // The file a script was imported from takes precedence over the path it was saved to.
        var path = Vm.ImportedFrom ?? Vm.FilePath;
        if (path is null) { Vm.Status = "This script was not read from a file."; return; }
        if (await ConfirmDiscard()) OpenFile(path);
    }

    void OpenLibraryFolder_Click(object? sender, RoutedEventArgs e)
    {
        // The folder is created first, so the shell always has something to open; an existing
        // folder is left as it is.
        Directory.CreateDirectory(Vm.Settings.LibraryFolder);
        OpenFolder(Vm.Settings.LibraryFolder);
    }

    /// <summary>
    /// `UseShellExecute` hands the folder path to the operating system shell, which opens it in the
    /// file browser.
    /// </summary>
    static void OpenFolder(string folder) => Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });

    void Exit_Click(object? sender, RoutedEventArgs e) => Close();

    void FileMenu_Opened(object? sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, sender)) return;                        // the opening of the menu itself, not the file-list submenu below it
        RecentMenu.Items.Clear();
        // Recent files that no longer exist are skipped, and at most 12 are listed.
        foreach (var path in Vm.RecentFiles.Where(File.Exists).Take(12))
        {
            // Underscores are doubled because Avalonia menu headers read a single underscore as an
            // access-key marker.
            var item = new MenuItem { Header = Path.GetFileName(path).Replace("_", "__") };
            ToolTip.SetTip(item, path);
            // Each item captures its own path, and opening still asks about unsaved changes.
            item.Click += async (_, _) => { if (await ConfirmDiscard()) OpenFile(path); };
            RecentMenu.Items.Add(item);
        }
        RecentMenu.IsEnabled = RecentMenu.Items.Count > 0;
    }

    void OnDragOver(object? sender, DragEventArgs e)
        => e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;

    async void OnDrop(object? sender, DragEventArgs e)
    {
        // Only the first dropped file is opened.
        var file = e.DataTransfer.TryGetFiles()?.FirstOrDefault();
        string? path = file?.TryGetLocalPath();
        if (path is null) return;
        // The drop is marked handled only once a local path exists.
        e.Handled = true;
        if (await ConfirmDiscard()) OpenFile(path);
    }

    static List<FilePickerFileType> FileTypes(string filter)
    {
        // The filter alternates labels and patterns, as in "Script (*.md)|*.md|Plain text
        // (*.txt)|*.txt", which gives two types; a trailing unpaired part is ignored.
        var parts = filter.Split('|');
        var types = new List<FilePickerFileType>();
        for (int i = 0; i + 1 < parts.Length; i += 2)
        {
            var patterns = parts[i + 1].Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // A group containing "*.*" becomes the built-in all-files type instead of a named
            // type.
            types.Add(patterns.Contains("*.*") ? FilePickerFileTypes.All : new FilePickerFileType(parts[i]) { Patterns = patterns });
        }
        return types;
    }

    /// <summary>
    /// An empty or missing folder yields null, so the picker falls back to its own start location.
    /// </summary>
    async Task<IStorageFolder?> Folder(string? path) =>
        !string.IsNullOrEmpty(path) && Directory.Exists(path)
            ? await StorageProvider.TryGetFolderFromPathAsync(path)
            : null;

    // ------------------------------------------------------------------ library

    async void LibraryList_Open(object? sender, TappedEventArgs e)
    {
        // Tapping opens the selected library item after the unsaved-changes check.
        if (LibraryList.SelectedItem is LibraryItem item && await ConfirmDiscard()) OpenFile(item.Path);
    }

    async void LibraryList_Key(object? sender, KeyEventArgs e)
    {
        // Only Enter on a selected library item opens it; other keys pass through unhandled.
        if (e.Key != Key.Enter || LibraryList.SelectedItem is not LibraryItem item) return;
        e.Handled = true;
        if (await ConfirmDiscard()) OpenFile(item.Path);
    }

    void LibraryRefresh_Click(object? sender, RoutedEventArgs e) => Vm.RefreshLibrary();

    async void LibraryFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "The folder that holds your scripts",
            SuggestedStartLocation = await Folder(Vm.Settings.LibraryFolder),
            AllowMultiple = false,
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path) Vm.SetLibraryFolder(path);
    }

    // ------------------------------------------------------------------ structure

    void SectionList_Click(object? sender, PointerReleasedEventArgs e)
    {
        // Only left-button releases jump to a section.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // The clicked element's `DataContext` is used, so a click on any child inside a row still
        // finds its `SectionItem`.
        if ((e.Source as StyledElement)?.DataContext is SectionItem item) Vm.GoToSection(item.Index);
    }

    void MarkList_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (MarkList.SelectedItem is MarkItem mark) Vm.GoToMark(mark.Number);
        MarkList.SelectedItem = null;                                            // deselect so the same mark can be chosen again
    }

    // ------------------------------------------------------------------ script editor

    void ApplyEditorLook()
    {
        Editor.FontFamily = Res<FontFamily>(Vm.Settings.EditorMono ? "MonoFont" : "UiFont");
        // The editor font size is clamped to 9–40 whatever the settings hold.
        Editor.FontSize = Math.Clamp(Vm.Settings.EditorFontSize, 9, 40);
        SpellCheck.Attach(Editor, Vm.Settings.SpellCheck);
    }

    void Mono_Click(object? sender, RoutedEventArgs e)
    {
        // The menu item's checked state has already toggled when the click arrives, so it holds
        // the new choice.
        Vm.Settings.EditorMono = MonoItem.IsChecked;
        Vm.SaveSoon();
        ApplyEditorLook();
    }

    void Spell_Click(object? sender, RoutedEventArgs e)
    {
        Vm.Settings.SpellCheck = SpellItem.IsChecked;
        Vm.SaveSoon();
        ApplyEditorLook();
    }

    void Editor_Key(object? sender, KeyEventArgs e)
    {
        if (Mods(e.KeyModifiers) != KeyModifiers.Control) return;
        string? tag = e.Key switch { Key.B => "bold", Key.I => "italic", Key.U => "underline", _ => null };
        if (tag is null) return;
        Markup(tag);
        e.Handled = true;
    }

    void Markup_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: string tag }) Markup(tag);
    }

    /// <summary>
    /// Writes markup around the selection, or at the cursor when nothing is selected:
    /// the placeholder word then comes out already selected, ready to be typed over.
    /// </summary>
    void Markup(string tag)
    {
        string nl = Environment.NewLine;
        switch (tag)
        {
            // Tags with no matching case do nothing.
            case "direction": Wrap("[", "]", "direction"); break;
            case "note": Wrap("{{", "}}", "note"); break;
            case "highlight": Wrap("==", "==", "text"); break;
            case "bold": Wrap("**", "**", "text"); break;
            case "italic": Wrap("*", "*", "text"); break;
            case "underline": Wrap("++", "++", "text"); break;
            case "comment": Wrap("<!-- ", " -->", "comment"); break;
            case "speaker": LineStart("NAME: ", 4); break;
            case "section": LineStart("# ", 0); break;
            case "pause": Insert(" [pause 2] "); break;
            case "stop": Insert(" [stop] "); break;
            case "mark": Wrap("[mark ", "]", "Name"); break;
            // A slide break is a line of three dashes with a blank line on each side.
            case "slide": Insert(nl + nl + "---" + nl + nl); break;
        }
    }

    /// <summary>
    /// The selection can run backwards; a start of 10 and an end of 4 give start 4 and length 6.
    /// </summary>
    int SelStart => Math.Min(Editor.SelectionStart, Editor.SelectionEnd);
    int SelLength => Math.Abs(Editor.SelectionEnd - Editor.SelectionStart);

    void Select(int start, int length)
    {
        // The caret is moved to the end first, and then the selection is set to cover the range.
        Editor.CaretIndex = start + length;
        Editor.SelectionStart = start;
        Editor.SelectionEnd = start + length;
    }

    void Wrap(string before, string after, string placeholder)
    {
        int start = SelStart;
        // With "hi" selected, bold writes "**hi**" and reselects "hi" two characters further on;
        // with nothing selected it writes "**text**" and selects "text".
        var inner = SelLength > 0 ? Editor.SelectedText : placeholder;
        // With an empty selection, setting `SelectedText` inserts the text at the caret.
        Editor.SelectedText = before + inner + after;
        Select(start + before.Length, inner.Length);
        Editor.Focus();
    }

    void Insert(string text)
    {
        // The selection collapses to its end, so any selected text is kept and the new text goes
        // after it.
        int at = SelStart + SelLength;
        Select(at, 0);
        Editor.SelectedText = text;
        // The caret ends right after the inserted text, with nothing selected.
        Select(at + text.Length, 0);
        Editor.Focus();
    }
}
