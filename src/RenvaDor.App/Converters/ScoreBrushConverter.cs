/*
 * Colors an integer score by band and resolves the brush from application resources.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenvaDor.App.Converters;

public sealed class ScoreBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-int values, such as null or a boxed long, get gray without any resource lookup.
        if (value is not int score)
        {
            return System.Windows.Media.Brushes.Gray;
        }

        // Arms are checked top-down: 85 and up is success, 70–84 accent, 50–69 warning, below 50
        // danger. For example, 72 gives AccentBrush.
        var key = score switch
        {
            >= 85 => "SuccessBrush",
            >= 70 => "AccentBrush",
            >= 50 => "WarningBrush",
            _ => "DangerBrush"
        };

        return Application.Current?.TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
