using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using BrameMex.AppKit.Feedback;
using BrameMex.Teleprompter.Infrastructure;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;
using System.Globalization;

namespace BrameMex.Teleprompter;

public partial class MainWindow : Window
{
    /// <summary>The newest application log file.</summary>
    private static string NewestLog() => LogTail.Newest(AppLog.Folder, "teleprompter-*.log");

    private static string FontName(FontFamily f) => f.Name;

    private static int ScreenLeft(Screen sc) => sc.Bounds.X;

    private static int ScreenTop(Screen sc) => sc.Bounds.Y;

    private static int ScreenRight(Screen sc) => sc.Bounds.Right;

    private static int ScreenBottom(Screen sc) => sc.Bounds.Bottom;

    /// <summary>Waiting screens first, then connected ones, then the rest.</summary>
    private static int ScreenOrder(ScreenDevice x) => x.Waiting ? 0 : x.Connected ? 1 : 2;

    private static string ScreenName(ScreenDevice x) => x.Name;

    /// <summary>A menu item's header without its access-key underscores.</summary>
    private static string? PlainHeader(MenuItem m) => (m.Header as string)?.Replace("_", "");

    /// <summary>Header, shown keys, kind of icon and enabled state of a menu item.</summary>
    private static (string? Header, string Keys, string Icon, bool Enabled) DescribeMenuItem(MenuItem m)
        => (m.Header?.ToString(),
            MenuIcon.Shown(MenuIcon.GetKeys(m)),
            MenuIcon.GetGlyph(m) != null ? "glyph" : m.Icon != null ? "own" : "none",
            m.IsEnabled);

    /// <summary>Whether a menu item's header, without underscores, is the given name.</summary>
    private static bool HeaderIs(MenuItem m, string name)
        => (m.Header as string)?.Replace("_", "").Equals(name, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>Store a scroll preset typed into its box, clamped to 1–100, and show the stored value again.</summary>
    private void CommitPreset(TextBox box, int k)
    {
        // Text that does not parse in the current culture leaves the preset unchanged, and the box
        // then shows the stored value again.
        if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
        {
            // With this clamp, 0 becomes 1 and 250 becomes 100.
            Vm.Settings.Scroll.Presets[k] = Math.Clamp(value, 1, 100);
            Vm.SaveSoon();
        }
        // The format shows at most one decimal, so a stored 12.34 reads back as "12.3" while 12.34
        // stays stored.
        box.Text = Vm.Settings.Scroll.Presets[k].ToString("0.#", CultureInfo.CurrentCulture);
    }

    /// <summary>Send the script to a display through the first output.</summary>
    private void SendToOutput(DisplayInfo d)
        => Vm.SendToDisplay(Vm.Settings.Outputs[0], d);

    /// <summary>Open one of the remembered scripts from the File menu.</summary>
    private async void OpenRecent(string path)
    {
        // The file opens only after the user agrees to lose unsaved changes.
        if (await ConfirmDiscard())
            OpenFile(path);
    }

    /// <summary>Open a menu by name, draw its drop-down into a PNG file and close the menu again.</summary>
    internal async Task<object> SnapshotMenu(string name, string file)
    {
        var menu = FindMenu(name);
        menu.IsSubMenuOpen = true;
        try
        {
            await Task.Delay(500);
            // Half a second lets the submenu's popup open and lay out, so its drop-down is in the
            // visual tree when it is looked up.
            var popup = menu.GetVisualDescendants().OfType<Popup>()
                .FirstOrDefault(p => p.Name == "PART_Popup");
            if (popup?.Child is not Control drop)
                throw new InvalidOperationException("the menu has no drop-down to draw");
            drop.UpdateLayout();
            // Rounding up keeps fractional edges, so a 120.4 by 80.2 drop-down gives a 121 by 81
            // bitmap.
            var width = (int)Math.Ceiling(drop.Bounds.Width);
            var height = (int)Math.Ceiling(drop.Bounds.Height);
            if (width <= 0 || height <= 0)
                throw new InvalidOperationException("the menu's drop-down has no size yet");
            // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the
            // measured bounds.
            using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
            using (var g = bitmap.CreateDrawingContext())
            {
                // The background is painted first because the drop-down may be partly transparent,
                // and the PNG would keep those gaps.
                g.FillRectangle(Res<IBrush>("Bg"), new Rect(0, 0, width, height));
                g.FillRectangle(new VisualBrush(drop)
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top,
                }, new Rect(0, 0, width, height));
            }
            // The folder is created before saving, and the full path makes a bare file name
            // resolve to the current folder rather than an empty directory name.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            bitmap.Save(file, PngBitmapEncoderOptions.Default);
            return new { File = file, Width = width, Height = height };
        }
        finally
        {
            // Runs on success and on every throw above, so a failed snapshot never leaves the menu
            // open or highlighted.
            menu.IsSubMenuOpen = false;
            menu.IsSelected = false;
        }
    }

    /// <summary>The converters the window's layout declares as resources.</summary>
    private static object CreateEnumToBool() => new EnumToBool();

    private static object CreatePercent() => new Percent();

    /// <summary>List item: a name with a smaller line of detail beneath it.</summary>
    private static Control BuildNameInfoItem() => new StackPanel
    {
        Margin = new Thickness(2, 3, 2, 3),
        Children =
        {
            new TextBlock
            {
                // Reflection bindings resolve Name and Info on whatever item the list supplies,
                // with no compile-time type.
                [!TextBlock.TextProperty] = new ReflectionBinding("Name"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("Info"),
                FontSize = 11,
                Foreground = Res<IBrush>("Ink3"),
            },
        },
    };

    /// <summary>Indented list item: a title with its time on the right.</summary>
    private static Control BuildIndentedTimeItem() => new DockPanel
    {
        [!MarginProperty] = new ReflectionBinding("Indent") { Converter = IndentConverter.Instance },
        Children =
        {
            new TextBlock
            {
                // Docking the time to the right before the title lets the title take the rest of
                // the width and trim with an ellipsis instead of pushing the time out.
                [DockPanel.DockProperty] = Dock.Right,
                [!TextBlock.TextProperty] = new ReflectionBinding("Time"),
                Foreground = Res<IBrush>("Ink3"),
                FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0),
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("Title"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        },
    };
}
