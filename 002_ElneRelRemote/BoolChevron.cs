using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ElneRel.Remote;

/// <summary>Le chevron d'un dossier : vers la droite s'il est replié, vers le bas s'il est déplié.</summary>
public sealed class BoolChevron : IValueConverter
{
    private static readonly Geometry Plie = Geometry.Parse("M9 6 L15 12 L9 18");
    private static readonly Geometry Deplie = Geometry.Parse("M6 9 L12 15 L18 9");

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Plie : Deplie;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
