/*
 * A one-way WPF value converter that shows numeric byte counts as formatted size text in bindings.
 */
using System.Globalization;
using System.Windows.Data;
using RenvaDor.Core.Formatting;

namespace RenvaDor.App.Converters;

public sealed class ByteSizeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // An int is widened to long so it reaches the long overload. Other types, including null,
        // show a dash.
        return value switch
        {
            ulong v => SizeFormatter.Format(v),
            long v => SizeFormatter.Format(v),
            int v => SizeFormatter.Format((long)v),
            double v => SizeFormatter.Format(v),
            _ => "-"
        };
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
