/*
 * Edits a colour string shown in two ways: a swatch filled with the colour and a text box holding
 * its hex. Left-clicking the swatch opens a popup grid of preset colours. All state lives in the
 * Color styled property. Picking a preset or committing valid hex sets Color, and every change of
 * Color runs Refresh, which repaints the swatch and rewrites the text box unless focus is inside
 * it. The constructor builds the child controls into one horizontal panel, and the control
 * measures and arranges that panel itself.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BrameMex.Teleprompter.Rendering;

namespace BrameMex.Teleprompter.Views;

// The colour input: a swatch plus the hex, the swatch opening a little grid of
// preset colours.
//
// Built in code rather than as an .axaml control.
public sealed class ColorBox : Control
{
    readonly Border _swatch;
    readonly TextBox _hex;
    readonly Popup _popup;
    readonly StackPanel _panel;

    public string Color
    {
        get => GetValue (ColorProperty);
        set => SetValue (ColorProperty, value);
    }

    public ColorBox()
    {
        Focusable = false;

        _swatch = new Border
        {
            Width = 26, Height = 22, CornerRadius = new CornerRadius (4), BorderThickness = new Thickness (1),
            Cursor = Hand, BorderBrush = DialogLook.Brush ("Line"), Margin = new Thickness (0, 0, 6, 0),
        };
        ToolTip.SetTip (_swatch, "Choose a colour");

        _hex = new TextBox { Width = 78, FontFamily = DialogLook.Font ("MonoFont"), FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center };
        // Hex is committed both on losing focus and on Enter. TakeHex either stores it in Color or
        // restores the box from Color.
        _hex.LostFocus += (_, _) => TakeHex();
        // The handler is registered for the tunnelling phase, so it sees Enter on its way down to
        // the text box, ahead of bubbling handlers.
        _hex.AddHandler (InputElement.KeyDownEvent,
            (object? _, KeyEventArgs e) => { if (e.Key == Key.Enter) { TakeHex(); e.Handled = true; } },
            RoutingStrategies.Tunnel, handledEventsToo: false);

        // With six columns, the 24 presets fill four rows.
        var grid = new UniformGrid { Columns = 6, Margin = new Thickness (8) };
        foreach (var hex in Palette)
        {
            var cell = new Border
            {
                Width = 24, Height = 24, Margin = new Thickness (2), CornerRadius = new CornerRadius (4),
                Cursor = Hand, Background = new SolidColorBrush (PrompterLayout.ParseColor (hex)),
                BorderBrush = DialogLook.Brush ("Line"), BorderThickness = new Thickness (1),
            };
            ToolTip.SetTip (cell, hex);
            // Each cell's handler captures that cell's own hex.
            cell.PointerReleased += (_, e) =>
            {
                // Only a left-button release picks the colour and closes the popup.
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                Color = hex;
                _popup.IsOpen = false;
            };
            grid.Children.Add (cell);
        }

        // With light dismiss on, clicking outside the popup closes it without changing Color.
        _popup = new Popup
        {
            PlacementTarget = _swatch, Placement = PlacementMode.Bottom, IsLightDismissEnabled = true,
            Child = new Border
            {
                Child = grid, Background = DialogLook.Brush ("Surface"), BorderBrush = DialogLook.Brush ("Line"),
                BorderThickness = new Thickness (1), CornerRadius = new CornerRadius (8),
            },
        };
        _swatch.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) _popup.IsOpen = true; };

        _panel = new StackPanel { Orientation = Orientation.Horizontal };
        _panel.Children.Add (_swatch);
        _panel.Children.Add (_hex);
        _panel.Children.Add (_popup);
        // The control has no template, so the panel is added to both trees by hand and sized by
        // the two overrides below.
        LogicalChildren.Add (_panel);
        VisualChildren.Add (_panel);

        // This first call shows the default "#FFFFFF" before anything sets Color.
        Refresh();
    }

    protected override Size MeasureOverride (Size availableSize)
    {
        _panel.Measure (availableSize);
        // The control asks for exactly what the panel wants.
        return _panel.DesiredSize;
    }

    protected override Size ArrangeOverride (Size finalSize)
    {
        _panel.Arrange (new Rect (finalSize));
        return finalSize;
    }

    protected override void OnPropertyChanged (AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged (change);
        if (change.Property == ColorProperty) Refresh();
    }

    void TakeHex()
    {
        var text = (_hex.Text ?? "").Trim();
        // For example, "ff8800" becomes "#ff8800", matches the pattern and is stored as "#FF8800".
        // "#abc" or an empty box fails and falls through to Refresh.
        if (!text.StartsWith ('#')) text = "#" + text;
        if (Regex.IsMatch (text, "^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"))
        {
            Color = text.ToUpperInvariant();
            return;
        }
        Refresh();
    }

    void Refresh()
    {
        // This guards against a Color change arriving before the constructor has built the swatch.
        if (_swatch == null) return;
        // A null Color paints the swatch white.
        _swatch.Background = new SolidColorBrush (PrompterLayout.ParseColor (Color ?? "#FFFFFF"));
        // Leaving the text alone while focus is inside the box keeps a Color change from
        // overwriting what is being typed.
        if (!_hex.IsKeyboardFocusWithin) _hex.Text = Color;
    }

    /// <summary>
    /// The default binding mode is TwoWay, so a bound source receives picked colours unless its
    /// binding says otherwise.
    /// </summary>
    public static readonly StyledProperty<string> ColorProperty =
        AvaloniaProperty.Register<ColorBox, string> (nameof (Color), "#FFFFFF", defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// One hand cursor is shared by the swatch and every palette cell.
    /// </summary>
    static readonly Cursor Hand = new Cursor (StandardCursorType.Hand);

    static readonly string[] Palette =
    {
        // Greys, white to black.
        "#FFFFFF", "#E7ECF3", "#ADB5BD", "#6F7B8C", "#343A40", "#000000",
        // Yellows and oranges.
        "#FFD43B", "#FFE066", "#FFF3BF", "#F0A23B", "#FF9F43",
        // Reds and pinks.
        "#FF8787", "#E5484D", "#F783AC",
        // Violets and the blues.
        "#B197FC", "#7FB2FF", "#4DA3FF", "#2B54F6",
        // Teals, greens, limes.
        "#3BC9DB", "#3DD68C", "#51CF66", "#94D82D", "#C0EB75",
        // A pale green.
        "#8CE99A",
    };
}
