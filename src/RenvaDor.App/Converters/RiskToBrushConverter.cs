/*
 * Maps cleanup or startup risk levels to theme brushes found by resource key, for one-way
 * bindings. Both enums use the same three tiers: success, warning and danger.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RenvaDor.Core.Models.Cleanup;
using RenvaDor.Core.Models.Startup;

namespace RenvaDor.App.Converters;

public sealed class RiskToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Undefined enum values and any other input, including null, fall back to the muted text
        // brush key.
        var key = value switch
        {
            CleanupRiskLevel r => r switch
            {
                CleanupRiskLevel.Safe => "SuccessBrush",
                CleanupRiskLevel.Cautious => "WarningBrush",
                CleanupRiskLevel.High => "DangerBrush",
                _ => "TextMutedBrush"
            },
            StartupRiskLevel r => r switch
            {
                StartupRiskLevel.Low => "SuccessBrush",
                StartupRiskLevel.Medium => "WarningBrush",
                StartupRiskLevel.High => "DangerBrush",
                _ => "TextMutedBrush"
            },
            _ => "TextMutedBrush"
        };

        // If no application is running, or the key does not resolve to a Brush, plain gray is
        // returned.
        return Application.Current?.TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }

    /// <summary>
    /// One-way only; any attempt to convert back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
