using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Views;

/// the look of the little windows the application makes for itself: About, a
/// session name, the choice between versions. Avalonia has no standard message
/// box, so a short window with our own buttons has to do the job; this keeps
/// those windows on the same palette as the rest of the application.
internal static class DialogLook
{
    /// <summary>
    /// A key that is missing or names something other than a brush falls back to gray, so a gap in
    /// the theme shows as gray rather than an exception.
    /// </summary>
    public static IBrush Brush(string key) =>
        Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Likewise a missing or mistyped font key falls back to the platform's default family.
    /// </summary>
    public static FontFamily Font(string key) =>
        Application.Current?.FindResource(key) as FontFamily ?? FontFamily.Default;

    /// <summary>
    /// A label for the kind of machine: "Mac" on macOS, "PC" on every other system.
    /// </summary>
    public static string Machine => OperatingSystem.IsMacOS() ? "Mac" : "PC";

    /// the application's icon for its small windows. Read once; null when the
    /// picture is not there, because a window without an icon is right and
    /// one that fails to open is not.
    private static WindowIcon? _icon;
    private static bool _iconTried;

    public static WindowIcon? AppIcon()
    {
        // The flag, not the icon, marks the attempt, so a missing picture is looked for once and
        // later calls return null without reading again.
        if (_iconTried) return _icon;
        _iconTried = true;
        try
        {
            using Stream stream = AssetLoader.Open(new Uri("avares://BrameMex Teleprompter/Assets/Teleprompter.ico"));
            _icon = new WindowIcon(stream);
        }
        catch (Exception ex)
        {
            // the icon will not show; the reason goes in the record
            AppLog.Write("the window icon could not be read: " + ex.Message);
        }
        return _icon;
    }

    public static void Apply(Window w, string title, double width, double height)
    {
        w.Title = title;
        w.Width = width;
        w.Height = height;
        // The floor never exceeds the asked size: a 480 by 180 window gets a minimum of 420 by
        // 180.
        w.MinWidth = Math.Min(width, 420);
        w.MinHeight = Math.Min(height, 260);
        // CenterOwner only centres when the window is shown with an owner; shown alone it opens
        // where the platform places it.
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.ShowInTaskbar = false;
        w.Background = Brush("Bg");
        w.Foreground = Brush("Ink");
        w.FontFamily = Font("UiFont");
        w.FontSize = 13;
        // The icon is set only when it could be read, so a missing picture leaves the platform's
        // own icon in place.
        if (AppIcon() is { } icon) w.Icon = icon;
    }

    /// selectable text, so what it says can be copied; Ctrl+A (or Cmd+A)
    /// selects all of it
    public static Control ReadOnlyText(string text, bool mono)
    {
        var block = new SelectableTextBlock
        {
            Text = text, TextWrapping = mono ? TextWrapping.NoWrap : TextWrapping.Wrap,
            Foreground = Brush("Ink2"), FontFamily = mono ? Font("MonoFont") : Font("UiFont"),
            FontSize = mono ? 12 : 13.5, Margin = new Thickness(14), SelectionBrush = Brush("Select"),
            VerticalAlignment = VerticalAlignment.Top
        };
        block.KeyDown += (_, e) =>
        {
            // Either Ctrl or Meta is enough, so the same binding serves Windows and Linux (Ctrl)
            // and macOS (Cmd).
            if (e.Key == Key.A && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
            {
                block.SelectAll();
                // Marked handled so the keystroke does not go on to the window or its parents.
                e.Handled = true;
            }
        };
        return new ScrollViewer
        {
            Content = block,
            HorizontalScrollBarVisibility = mono ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    public static Border Frame(Control inside) => new()
    {
        Child = inside, Background = Brush("Surface"),
        BorderBrush = Brush("Line"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8)
    };

    public static Button Close(Window w, string text = "Close")
    {
        var b = new Button
        {
            Content = text, Width = 100, IsCancel = true, IsDefault = true,
            HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0)
        };
        b.Classes.Add("AccentButton");
        b.Click += (_, _) => w.Close();
        return b;
    }

    /// a button of a dialog, its words centred; accent marks the choice the
    /// dialog makes when Enter is pressed.
    public static Button DialogButton(string text, bool accent = false, double width = 100)
    {
        var b = new Button { Content = text, Width = width, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (accent) b.Classes.Add("AccentButton");
        return b;
    }

    /// a text box in the dialogs' look, with room below it
    public static TextBox Text(TextBox box)
    {
        box.FontFamily = Font("UiFont");
        box.Margin = new Thickness(0, 0, 0, 10);
        return box;
    }

    /// a button of one notch less: the themed small button
    public static Button SmallButton(string text) =>
        new() { Content = text, Classes = { "SmallButton" } };

    /// the small heading that divides a window into its sections
    public static TextBlock SectionTitle(string text) =>
        new() { Text = text, Classes = { "SectionTitle" } };

    public static async System.Threading.Tasks.Task<string?> PickFolder(Window owner, string title, string start)
    {
        IStorageProvider sp = owner.StorageProvider;
        // Null both when this platform cannot pick folders and when the picker is dismissed, so
        // callers treat both as no choice.
        if (!sp.CanPickFolder) return null;
        var options = new FolderPickerOpenOptions { Title = title };
        try
        {
            // Only an existing folder is offered as the start; the full path turns a relative one
            // into the absolute form a file URI needs.
            if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
                options.SuggestedStartLocation = await sp.TryGetFolderFromPathAsync(new Uri(Path.GetFullPath(start)));
        }
        catch (Exception ex)
        {
            // the start location is only a convenience, so failing to find it
            // must not stop anyone choosing a folder; it goes in the record
            AppLog.Write("the folder chooser could not start in " + start + ": " + ex.Message);
        }
        IReadOnlyList<IStorageFolder> folders = await sp.OpenFolderPickerAsync(options);
        // Only the first folder is used; TryGetLocalPath can still give null for a location
        // without a local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
