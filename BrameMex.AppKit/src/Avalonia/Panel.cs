using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrameMex.AppKit.Avalonia;

/// <summary>
/// The pieces the kit's windows are built from, in the program's theme: its brushes and font by
/// resource key (Bg, Ink, Ink2, Ink3, Surface, Line, Accent, Ok, Warn, UiFont, MonoFont) and its
/// classes (AccentButton, Card, Pill). A key the theme lacks falls back to gray or the default font.
/// </summary>
public static class Panel
{
    public static IBrush Brush(string key) =>
        Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    public static FontFamily Font(string key) =>
        Application.Current?.FindResource(key) as FontFamily ?? FontFamily.Default;

    public static void Apply(Window w, string title, double width, double height)
    {
        w.Title = title;
        w.Width = width;
        w.Height = height;
        w.MinWidth = Math.Min(width, 420);
        w.MinHeight = Math.Min(height, 260);
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.ShowInTaskbar = false;
        w.Background = Brush("Bg");
        w.Foreground = Brush("Ink");
        w.FontFamily = Font("UiFont");
        w.FontSize = 13;
    }

    /// <summary>Wrapped text in one of the theme's inks.</summary>
    public static TextBlock Text(string text, string ink = "Ink", double size = 13, bool bold = false) => new()
    {
        Text = text, Foreground = Brush(ink), FontSize = size, TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
    };

    public static TextBlock Heading(string text) => Text(text, "Ink", 18, true);

    public static Border Card(Control child) => new()
    {
        Child = child, Classes = { "Card" }, Background = Brush("Surface"), BorderBrush = Brush("Line"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10),
    };

    /// <summary>A small coloured label, such as a report's status.</summary>
    public static Border Pill(string text, string brush) => new()
    {
        Classes = { "Pill" }, Background = Brush(brush), CornerRadius = new CornerRadius(9),
        Padding = new Thickness(8, 2), HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, Foreground = Brushes.Black, FontSize = 11, FontWeight = FontWeight.SemiBold },
    };

    public static Button MakeButton(string text, bool accent = false, Action? click = null)
    {
        var b = new Button { Content = text, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (accent) b.Classes.Add("AccentButton");
        if (click is not null) b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Text that can be selected and copied, scrolled when long.</summary>
    public static Control Selectable(string text, bool mono) => new ScrollViewer
    {
        HorizontalScrollBarVisibility = mono ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
        Content = new SelectableTextBlock
        {
            Text = text, Foreground = Brush("Ink2"), FontFamily = Font(mono ? "MonoFont" : "UiFont"),
            FontSize = mono ? 12 : 13, Margin = new Thickness(12),
            TextWrapping = mono ? TextWrapping.NoWrap : TextWrapping.Wrap,
        },
    };

    /// <summary>A window's body above a right-aligned row of buttons.</summary>
    public static Control Page(Control body, params Control[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.AddRange(buttons);
        var dock = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(row, Dock.Bottom);
        dock.Children.Add(row);
        dock.Children.Add(body);
        return dock;
    }

    /// <summary>A window showing one text, such as what a report will send.</summary>
    public static Window TextWindow(string title, string text, bool mono)
    {
        var w = new Window();
        Apply(w, title, 720, 600);
        w.Content = Page(new Border { Child = Selectable(text, mono), Background = Brush("Surface"), BorderBrush = Brush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) },
            MakeButton("Close", true, w.Close));
        return w;
    }

    /// <summary>A yes-or-no question over a window; true for yes.</summary>
    public static Task<bool> Ask(Window owner, string question, string yes, string no)
    {
        var w = new Window { SizeToContent = SizeToContent.Height };
        Apply(w, owner.Title ?? "", 440, 160);
        w.Content = Page(Text(question), MakeButton(no, false, () => w.Close(false)), MakeButton(yes, true, () => w.Close(true)));
        return w.ShowDialog<bool>(owner);
    }

    /// <summary>Opens an address in the browser.</summary>
    public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
