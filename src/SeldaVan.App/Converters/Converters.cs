using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace SeldaVan.App.Converters;

/// <summary>Shows an enum member's [Description], else its name.</summary>
public class EnumDescriptionConverter : IValueConverter
{
    /// <summary>
    /// The field is looked up by the value's name. A value that is not a single named member, such
    /// as combined flags or an undefined number, finds no field and falls back to ToString().
    /// </summary>
    public static string GetDescription(Enum value) =>
        value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description
        ?? value.ToString();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum e ? GetDescription(e) : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>PNG/JPEG bytes → Bitmap (null when there are none).</summary>
public class ByteArrayToBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-byte-array and empty-array inputs give null, so no Bitmap is built from
        // nothing. Undecodable bytes still throw from the Bitmap constructor.
        if (value is not byte[] { Length: > 0 } bytes) return null;
        using var ms = new MemoryStream(bytes);
        return new Bitmap(ms);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything other than exactly true, including null, converts to true.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not true;

    /// <summary>
    /// ConvertBack applies the same inversion, so a two-way binding round-trips.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not true;
}

/// <summary>True when an int is more than one (e.g. a page count worth paging).</summary>
public class GreaterThanOneConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int qualifies. A long, a string or null gives false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int n && n > 1;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A card slot's IsDimmed → its opacity: dimmed slots (not matching the search) fade.</summary>
public class DimConverter : IValueConverter
{
    /// <summary>
    /// Gives 0.25 for true and 1.0 for anything else, so null counts as not dimmed.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? 0.25 : 1.0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
