/*
 * Avalonia value converters that turn bound view-model values into booleans for visibility, star
 * grid sizes, margins and percentage text. Most read an optional string parameter ("invert",
 * "inverse" or a leading "!") that flips the result. All but one never write back: ConvertBack
 * returns BindingOperations.DoNothing, and only EnumToBool parses the parameter into the target
 * enum.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace BrameMex.Teleprompter.Infrastructure;

public sealed class BoolToVisibility : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true counts as on; null, false or any non-bool value is off, so with
        // "invert" the element shows for them.
        var on = value is true;
        return parameter as string == "invert" ? !on : on;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class FractionToStar : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything not a double, and NaN, becomes 0, and other values are clamped into 0..1.
        // Example: 0.3 gives 0.3*, and with "inverse" it gives 0.7*, so two grid cells bound to
        // the same value split the space 3 to 7.
        var f = value is double d && !double.IsNaN(d) ? Math.Clamp(d, 0, 1) : 0;
        if (parameter as string == "inverse") f = 1 - f;
        return new GridLength(f, GridUnitType.Star);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class ZeroToVisibility : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // An int is shown only when it is 0; null also counts as shown, while any other type, such
        // as a long 0, counts as hidden.
        var shown = value is int n ? n == 0 : value is null;
        return parameter as string == "invert" ? !shown : shown;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class TextToVisibility : IValueConverter
{
    /// <summary>
    /// Whitespace-only text counts as empty here, so "  " gives false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.IsNullOrWhiteSpace(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class NullToVisibility : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var shown = value is not null;
        return parameter as string == "invert" ? !shown : shown;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class EmptyToVisibility : IValueConverter
{
    /// <summary>
    /// True for null, "" or any non-string value; a string of spaces gives false, unlike
    /// TextToVisibility's check.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.IsNullOrEmpty(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class EnumToBool : IValueConverter
{
    /// <summary>
    /// Compares value.ToString() with the parameter ignoring case, so the parameter must be the
    /// member name; a null value or parameter gives false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && string.Equals(value.ToString(), parameter as string, StringComparison.OrdinalIgnoreCase);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A nullable enum target is unwrapped so Enum.Parse gets the enum type itself.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        // Only true writes back; false leaves the source alone, so unchecking one option does not
        // clear the value. A parameter naming no member makes Enum.Parse throw.
        return value is true && parameter is string s && type.IsEnum ? Enum.Parse(type, s, ignoreCase: true) : BindingOperations.DoNothing;
    }
}

public sealed class EnumToVisibility : IValueConverter
{
    /// <summary>
    /// A name is compared to the value; with a leading ! it is the opposite -
    /// visible unless it is that value.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var set = parameter as string ?? "";
        var invert = set.StartsWith('!');
        // Example: parameter "!Idle" with value Running compares against "Idle", so on is false,
        // invert is true, and the result is true.
        var on = value is not null && string.Equals(value.ToString(), invert ? set[1..] : set, StringComparison.OrdinalIgnoreCase);
        return on != invert;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class Percent : IValueConverter
{
    /// <summary>
    /// Format "0" rounds with the binding culture: 0.256 gives "26%"; non-doubles give empty text.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double d ? (d * 100).ToString("0", culture) + "%" : "";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

public sealed class IndentConverter : IValueConverter
{
    public static readonly IndentConverter Instance = new();
    /// <summary>
    /// The double becomes the left margin, with 2 above and below; other values give no indent.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => new Thickness(value is double d ? d : 0, 2, 0, 2);
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
