/*
 * Handles the main window's menus and its take panel. The Prompter menu is rebuilt each time it
 * opens, and the microphone and MIDI pickers write their choice into the view model's settings and
 * restart that input. Most other menu clicks open a dialog or pass straight to the view model, and
 * DescribeMenu reads the menu back as plain data. InitTake hooks the take panel to the view
 * model's take events. RefreshTake then turns the issue list into coloured rows, with _fillingTake
 * set so that rebuilding the list does not move the prompter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrameMex.Teleprompter.Engine.Timing;
using BrameMex.Teleprompter.Engine.Voice;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.Infrastructure;
using BrameMex.Teleprompter.ViewModels;
using BrameMex.Teleprompter.Views;

namespace BrameMex.Teleprompter;

public partial class MainWindow : Window
{
    private void PrompterMenu_Opened(object sender, RoutedEventArgs e)
    {
        // A routed event raised by a nested item also reaches this handler, with that item as its
        // source. Only the menu's own opening rebuilds the lists.
        if (!ReferenceEquals(e.Source, sender)) return;
        // Cleared first so that each opening does not add a second copy of every display.
        SendToMenu.Items.Clear();
        foreach (DisplayInfo d in Vm.DisplayList())
        {
            var m = new MenuItem { Header = d.Label };
            BrameMex.Teleprompter.Infrastructure.MenuIcon.SetGlyph(m, Res<Geometry>("IconMonitor"));
            // Every display entry sends the first output in Settings.Outputs. Each lambda captures
            // its own d, because the foreach variable is new on each pass.
            m.Click += (_, _) => Vm.SendToDisplay(Vm.Settings.Outputs[0], d);
            SendToMenu.Items.Add(m);
        }
        // The check marks are set from the view model each time the menu opens, so they show the
        // current mode and unit rather than the last click.
        ModeScrollItem.IsChecked = Vm.Mode == PrompterMode.Scroll;
        ModeSlidesItem.IsChecked = Vm.Mode == PrompterMode.Slides;
        ModeVoiceItem.IsChecked = Vm.Mode == PrompterMode.Voice;
        WpmItem.IsChecked = Vm.Unit == SpeedUnit.WordsPerMinute;
    }

    private void FillMicrophones()
    {
        MicBox.ItemsSource = Vm.Microphones();
        // The list index is the stored Microphone value plus one, so a stored -1 selects the first
        // entry. The result is clamped into the list: a stored 5 with three entries gives 6,
        // clamped to 2. An empty list clamps to 0.
        MicBox.SelectedIndex = Math.Clamp(Vm.Settings.Voice.Microphone + 1, 0, Math.Max(0, MicBox.ItemCount - 1));
    }

    private void MicBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 means nothing is selected, and then nothing is stored.
        if (Vm == null || MicBox.SelectedIndex < 0) return;
        // This reverses the offset in FillMicrophones, so index 0 stores -1. The name is kept as
        // well, or an empty string when the item is not a string.
        Vm.Settings.Voice.Microphone = MicBox.SelectedIndex - 1;
        Vm.Settings.Voice.MicrophoneName = MicBox.SelectedItem as string ?? "";
        Vm.RestartVoice();
    }

    private void FillMidi()
    {
        List<string> devices = Input.MidiInput.Devices();
        // With no devices, the list holds a single placeholder in parentheses. MidiBox_Changed
        // skips items starting with '(', so the placeholder is never saved as the device.
        MidiBox.ItemsSource = devices.Count > 0 ? devices : new List<string> { "(no MIDI device found)" };
        // Selects the saved device if it is still present, otherwise the first device. With no
        // devices this is null, so the placeholder stays unselected.
        MidiBox.SelectedItem = devices.Contains(Vm.Settings.Remote.MidiDevice) ? Vm.Settings.Remote.MidiDevice : devices.FirstOrDefault();
    }

    private void MidiBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Vm == null) return;
        if (MidiBox.SelectedItem is string name && !name.StartsWith('('))
        {
            Vm.Settings.Remote.MidiDevice = name;
            // The name is always saved, but MIDI is only restarted when it is switched on in the
            // settings.
            if (Vm.Settings.Remote.Midi) Vm.StartMidi();
        }
    }

    private void Web_Click(object sender, RoutedEventArgs e) => Vm.StartWeb();
    private void NewCode_Click(object sender, RoutedEventArgs e) => Vm.NewWebCode();
    private void Gamepad_Click(object sender, RoutedEventArgs e) => Vm.StartGamepad();
    private void Midi_Click(object sender, RoutedEventArgs e) => Vm.StartMidi();
    private async void SetupCheck_Click(object s, RoutedEventArgs e) => await new SetupCheckWindow(Vm, false).ShowDialog(this);
    private void DismissBanner_Click(object s, RoutedEventArgs e) => Vm.DismissSetupBanner();
    private async void KeysSettings_Click(object s, RoutedEventArgs e) => await new KeysSettingsWindow(Vm).ShowDialog(this);
    private async void MarkupRules_Click(object s, RoutedEventArgs e) => await new MarkupRulesWindow(Vm).ShowDialog(this);
    /// <summary>
    /// The editor look is applied again once the dialog closes, so changed settings show at once.
    /// </summary>
    private async void Settings_Click(object s, RoutedEventArgs e) { await new SettingsWindow(Vm).ShowDialog(this); ApplyEditorLook(); }
    /// <summary>
    /// Creating the folder first gives OpenFolder something to open even before any log has been
    /// written.
    /// </summary>
    private void Logs_Click(object s, RoutedEventArgs e) { Directory.CreateDirectory(AppLog.Folder); OpenFolder(AppLog.Folder); }
    private void Manual_Click(object s, RoutedEventArgs e) => OpenManual();
    private void VoiceManual_Click(object s, RoutedEventArgs e) => OpenManual("ch10");
    private void VoiceHelp_Click(object s, RoutedEventArgs e) => new InfoWindow("Voice commands and the take check", Vm.VoiceCommandsHelp()).Show(this);

    private void OpenManual(string section = null)
    {
        // The HTML manual is tried before the PDF. The first file found next to the program is
        // opened and the method returns.
        foreach (string file in new[] { "BrameMex Teleprompter Manual.html", "BrameMex Teleprompter Manual.pdf" })
        {
            string path = Path.Combine(AppContext.BaseDirectory, file);
            if (File.Exists(path))
            {
                if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the HTML manual receives the section. The PDF opens in the shell's
                    // default program, and the section is dropped.
                    BrowserLauncher.OpenFile(path, section);
                }
                else
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                }
                return;
            }
        }
        // Reached only when neither manual file exists.
        Dialogs.Message(this, "The manual is not installed with this build.", "BrameMex Teleprompter");
    }
    private void Keys_Click(object s, RoutedEventArgs e) => new KeysWindow(Vm.Settings.Keys).Show(this);
    private void MarkupHelp_Click(object s, RoutedEventArgs e)
        => new InfoWindow("The prompter markup",
            "Every script is plain text. Each piece of text is one kind, and the Filters panel " +
            "shows, dims or hides each kind on the prompter and, separately, in the preview.\r\n\r\n" +
            "SPOKEN          everything not marked otherwise\r\n" +
            "DIRECTION       [smile]   [hold up the box]\r\n" +
            "NOTE            {{check the price}}   <<also a note>>\r\n" +
            "                a line starting with >   or with NOTE:\r\n" +
            "SPEAKER         JOE: at the start of a line (one to four words in capitals, then a colon)\r\n" +
            "SECTION         # Title   ## Smaller title   ### Smaller still\r\n" +
            "BRACKETS        (text), only when Tools > Markup rules switches that rule on\r\n" +
            "COMMENT         <!-- never shown -->   or a line starting with //\r\n\r\n" +
            "LOOK\r\n" +
            "**bold**   *italic*   ++underline++   ~~struck~~   ==highlight==   `fixed width`\r\n" +
            "{red}coloured{/}   {#FF8800}any colour{/}\r\n" +
            "Colour names: red, orange, yellow, green, blue, purple, pink, cyan, gray, white, black.\r\n\r\n" +
            "BLOCKS\r\n" +
            "A blank line starts a new paragraph. Single line breaks stay as they are typed.\r\n" +
            "---  (or *** or ===) on a line of its own: a slide break.\r\n" +
            "- item   * item   1. item: list items.\r\n\r\n" +
            "CUES (the prompter acts on them as they reach the reading line)\r\n" +
            "[pause]          hold for the pause length in Settings > Speed\r\n" +
            "[pause 3]        hold for 3 seconds\r\n" +
            "[stop]           stop until Play\r\n" +
            "[speed 120%]     120 percent of the speed set, from here on ([speed 100%] goes back)\r\n" +
            "[mark Price]     a mark: Ctrl+1 to Ctrl+9 and the Sections panel jump to marks\r\n\r\n" +
            "A backslash makes a mark character plain: \\[ \\* \\{ \\#\r\n\r\n" +
            "Files in other formats (Word, OpenDocument, rich text, web pages, PDF, PowerPoint, subtitles, Fountain screenplays,\r\n" +
            "e-books, spreadsheets saved as CSV) are read into this markup when they are opened. Headings, bold, italic,\r\n" +
            "highlights, colours and comments come with them. The original file is never changed.").Show(this);
    /// <summary>
    /// The status line shows progress while the check runs. The update text then appears both in
    /// the status line and in a message box.
    /// </summary>
    private async void CheckUpdates_Click(object s, RoutedEventArgs e) { Vm.Status = "Looking for a new version..."; await Vm.CheckForUpdatesNow(); Vm.Status = Vm.UpdateText; await Dialogs.Message(this, Vm.UpdateText, "Check for updates"); }
    private void Channel_Click(object s, RoutedEventArgs e) => BrowserLauncher.OpenUrl("https://www.youtube.com/@ExampleMakerChannel");
    private void Website_Click(object s, RoutedEventArgs e) => BrowserLauncher.OpenUrl("https://www.maker.example");
    private async void About_Click(object s, RoutedEventArgs e) => await new AboutWindow().ShowDialog(this);
    /// <summary>
    /// The clicked control's Tag, read as a string, is passed to Feedback.Open.
    /// </summary>
    private void Feedback_Click(object s, RoutedEventArgs e) => Feedback.Open((string)((Control)s).Tag);
    private void FeedbackMine_Click(object s, RoutedEventArgs e) => Feedback.OpenMine();
    private void FeedbackPrivacy_Click(object s, RoutedEventArgs e) => Feedback.OpenPrivacy();

    // Reads the menu as it stands: the top level names, or each item under one of them
    // with its keys, the glyph it shows (drawn by the program or an icon of its own)
    // and whether it is enabled. The submenu's opened event is raised first, so a
    // submenu that fills itself from a list is filled before it is read.
    public object DescribeMenu(string name)
    {
        // An empty name returns the top-level headers with access-key underscores removed, so
        // "_File" is listed as "File".
        if (name.Length == 0)
        {
            return TheMenu.Items.OfType<MenuItem>()
                .Select(m => (m.Header as string)?.Replace("_", ""))
                .ToList();
        }
        MenuItem m = FindMenu(name);
        m.RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent, m));
        // The picture is "glyph" when MenuIcon has a glyph set, even if the item also has an Icon.
        // Otherwise it is "own" for an Icon, else "none".
        return m.Items.OfType<MenuItem>()
            .Select(i => new { title = i.Header?.ToString(), keys = MenuIcon.Shown(MenuIcon.GetKeys(i)),
                picture = MenuIcon.GetGlyph(i) != null ? "glyph" : i.Icon != null ? "own" : "none", enabled = i.IsEnabled })
            .ToList();
    }

    /// <summary>
    /// Matching ignores case and underscores. An unknown name throws, so DescribeMenu fails rather
    /// than returning an empty list.
    /// </summary>
    private MenuItem FindMenu(string name)
        => TheMenu.Items.OfType<MenuItem>()
               .FirstOrDefault(m => (m.Header as string)?.Replace("_", "").Equals(name, StringComparison.OrdinalIgnoreCase) == true)
           ?? throw new ArgumentException("no menu called " + name);

    /// <summary>
    /// Hooks the events, then fills the hint and the list once, so the panel is not empty before
    /// the first take event.
    /// </summary>
    private void InitTake()
    {
        Vm.TakeChanged += RefreshTake;
        Vm.TakeReportRequested += ShowTakeReport;
        UpdateCommandsHint();
        RefreshTake();
    }
    private void RefreshTake()
    {
        IBrush accent = Res<IBrush>("Accent");
        IBrush faint = Res<IBrush>("Ink3");
        // While ItemsSource is being replaced, this flag makes TakeList_Changed ignore the
        // selection changes the swap raises, so the prompter does not jump.
        _fillingTake = true;
        // A passage that was skipped and one spoken differently each get their own
        // ink, and an unclear word is a faint note. The kind stays in the row so a
        // screen reader is not left with a colour it cannot see.
        TakeList.ItemsSource = Vm.TakeIssues().Select(i => new TakeRow(
            i.Word,
            ReadingTime.Clock(i.Seconds),
            i.Kind,
            i.Text,
            i.Kind switch { "skipped" => SkippedInk, "changed" => ChangedInk, "unclear" => faint, _ => accent }))
            .ToList();
        _fillingTake = false;
    }

    // When a take report is asked for, the Voice tab opens and scrolls to the take.
    private void ShowTakeReport()
    {
        // The tab is found by its header text. If no "Voice" tab exists, the current tab stays,
        // but the list is still refreshed.
        var voice = RightTabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Header as string == "Voice");
        if (voice != null) RightTabs.SelectedItem = voice;
        RefreshTake();
        // After the tab has shown, so the take title has a place to be scrolled to.
        Dispatcher.UIThread.Post(() =>
        {
            var scroll = TakeTitle.FindAncestorOfType<ScrollViewer>();
            // The title's position inside the scroll content becomes the vertical offset, bringing
            // the title to the top while the horizontal offset is kept. Without a ScrollViewer or
            // a position, nothing scrolls.
            if (scroll?.Content is Visual content && TakeTitle.TranslatePoint(new Point(0, 0), content) is Point titleAt)
            {
                scroll.Offset = new Vector(scroll.Offset.X, titleAt.Y);
            }
        }, DispatcherPriority.Loaded);
    }

    // Choosing a row moves the prompter to that word.
    private void TakeList_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selections caused by RefreshTake are ignored; only a user's choice moves the prompter.
        if (_fillingTake) return;
        if (TakeList.SelectedItem is TakeRow row)
        {
            Vm.GoToWord(row.Word);
        }
    }

    private async void TakeCopy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Without a clipboard the method returns and leaves the status unchanged.
            if (Clipboard == null) return;
            await Clipboard.SetTextAsync(Vm.TakeReportText());
            Vm.Status = "The take report is on the clipboard.";
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            // Only ExternalException is caught here, which is what is raised when the clipboard
            // cannot be opened.
            Vm.Status = "The clipboard is busy (another program has it open): " + ex.Message;
        }
    }

    private async void TakeSave_Click(object sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Save the take report",
            SuggestedFileName = $"{Vm.Title} take report {System.DateTime.Now:yyyy-MM-dd HHmm}.txt",
            FileTypeChoices = FileTypes("Text|*.txt"),
            DefaultExtension = "txt"
        });
        string path = file?.TryGetLocalPath();
        // A cancelled picker, or a file with no local path, returns without a message.
        if (path == null) return;
        try
        {
            // SaveTakeReport returns the status text itself. Only file and access errors are
            // turned into a message here.
            Vm.Status = Vm.SaveTakeReport(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Vm.Status = "The take report could not be saved: " + ex.Message;
        }
    }

    // A WAV recording is checked against the script and the result shown in the status line.
    private async void CheckRecording_Click(object sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Check a recording against the script",
            FileTypeFilter = FileTypes("WAV recordings (16 kHz mono)|*.wav|Every file|*.*"),
            AllowMultiple = false
        });
        // A cancelled picker gives an empty list.
        if (picked.Count == 0) return;
        string path = picked[0].TryGetLocalPath();
        if (path == null) return;
        try
        {
            // Every failure is logged and reported in the status line instead of leaving this
            // async void handler.
            Vm.Status = await Vm.CheckRecording(path);
        }
        catch (Exception ex)
        {
            AppLog.Error("checking a recording", ex);
            Vm.Status = "The recording could not be checked: " + ex.Message;
        }
    }

    // When the voice command list is accepted, the hint is rewritten, listening
    // restarts and the settings are saved.
    private async void VoiceCommands_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog<bool> is true only when the list is accepted; a cancelled dialog changes
        // nothing.
        if (await new VoiceCommandsWindow(Vm).ShowDialog<bool>(this))
        {
            UpdateCommandsHint();
            Vm.RestartVoice();
            Vm.SaveSoon();
        }
    }

    // Shows how to read a sentence again, the wake word and the command phrases.
    private void UpdateCommandsHint()
    {
        VoiceSettings v = Vm.Settings.Voice;
        string wake = v.WakeWord.Trim();
        // Phrases are trimmed, empty ones dropped and duplicates removed, keeping the order of the
        // first use of each.
        List<string> phrases = v.CommandRules.Select(r => r.Phrase.Trim()).Where(p => p.Length > 0).Distinct().ToList();
        // Without a wake word, the wording warns that any listed word on its own moves the text.
        string intro = wake.Length > 0 ? "Say \"" + wake + "\" and then a command: " : "Commands (no wake word, so any of these words moves the text): ";
        // Trim removes the leading space when there is no wake word: an empty wake word gives "up
        // three", while "prompter" gives "prompter up three".
        string example = (wake + " up three").Trim();
        CommandsHint.Text = $"Say \"{v.ScratchPhrase}\" to read a sentence again. {intro}{string.Join(", ", phrases)}. "
            + $"Up and down take a number of lines, \"{example}\". A command that is the script's own next words is read as script.";
    }
}
