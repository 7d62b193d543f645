using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrameMex.Teleprompter.Infrastructure;

/// <summary>
/// Attached properties for menu items: a vector icon and the shortcut keys text.
/// </summary>
/// <remarks>
/// On macOS, "Ctrl+" in the key text is shown as "Cmd+".
/// </remarks>
public abstract class MenuIcon
{
	/// <summary>
	/// The tag marks an icon as one this class built, so a hand-set icon is never replaced or
	/// cleared.
	/// </summary>
	private const string GlyphTag = "MenuIcon.Glyph";

	/// <summary>The vector outline shown as the item's icon.</summary>
	public static readonly AttachedProperty<Geometry?> GlyphProperty =
		AvaloniaProperty.RegisterAttached<MenuItem, Geometry?>
			("Glyph", typeof(MenuIcon));

	/// <summary>The colour the outline is filled with. Set this from the theme.</summary>
	public static readonly AttachedProperty<IBrush?> GlyphBrushProperty =
		AvaloniaProperty.RegisterAttached<MenuItem, IBrush?>
			("GlyphBrush", typeof(MenuIcon));

	/// <summary>The shortcut to show, such as "Ctrl+S". Empty shows none.</summary>
	public static readonly AttachedProperty<string?> KeysProperty =
		AvaloniaProperty.RegisterAttached<MenuItem, string?>
			("Keys", typeof(MenuIcon));

	/// <summary>
	/// Converts key text to the text shown on this system.
	/// </summary>
	public static readonly IValueConverter KeysText = new FuncValueConverter<string?, string>(Shown);

	static MenuIcon()
	{
		// Registered once per type, so every menu item reacts when its glyph changes, whether set
		// in markup or in code.
		GlyphProperty.Changed.AddClassHandler<MenuItem>((item, e) => ShowGlyph(item, e.NewValue as Geometry));
	}

	public static Geometry? GetGlyph(MenuItem d)
	{
		return d.GetValue(GlyphProperty);
	}

	public static void SetGlyph(MenuItem d, Geometry? value)
	{
		d.SetValue(GlyphProperty, value);
	}

	public static IBrush? GetGlyphBrush(MenuItem d)
	{
		return d.GetValue(GlyphBrushProperty);
	}

	public static void SetGlyphBrush(MenuItem d, IBrush? value)
	{
		d.SetValue(GlyphBrushProperty, value);
	}

	public static string? GetKeys(MenuItem d)
	{
		return d.GetValue(KeysProperty);
	}

	public static void SetKeys(MenuItem d, string? value)
	{
		d.SetValue(KeysProperty, value);
	}

	public static string Shown(string? keys)
	{
		if (keys is null) return "";
		// Only the exact, case-sensitive "Ctrl+" changes; "Ctrl+Shift+S" becomes "Cmd+Shift+S" on
		// macOS and stays as it is elsewhere.
		return OperatingSystem.IsMacOS() ? keys.Replace("Ctrl+", "Cmd+", StringComparison.Ordinal) : keys;
	}

	private static void ShowGlyph(MenuItem item, Geometry? glyph)
	{
		if (glyph is null)
		{
			// A null glyph removes only an icon this class built; any other icon stays.
			if (item.Icon is Path built && built.Tag as string == GlyphTag) item.Icon = null;
			return;
		}
		if (item.Icon is Path existing && existing.Tag as string == GlyphTag)
		{
			// Reuses the built path so its brush binding is kept.
			existing.Data = glyph;
			return;
		}
		// Another icon is already set, so the glyph is not shown.
		if (item.Icon is not null) return;
		Path path = new() { Data = glyph, Width = 15, Height = 15, Stretch = Stretch.Uniform, Tag = GlyphTag };
		// Bound rather than copied, so a theme change to the brush recolours the icon.
		path.Bind(Shape.FillProperty, item.GetObservable(GlyphBrushProperty));
		item.Icon = path;
	}
}
