using RenvaDor.Core.Models.Startup;

namespace RenvaDor.App.ViewModels;

/// <summary>
/// Display wrapper over one startup item. Every property reads the wrapped item, and after each
/// reload the view model builds new rows instead of updating old ones.
/// </summary>
public sealed class StartupItemRow
{
    public StartupItemRow(StartupItem item)
    {
        Item = item;
    }

    public StartupItem Item { get; }

    public string Name => Item.Name;

    public string Command => Item.Command;

    public string SourceText => Item.SourceText;

    public string RiskText => Item.RiskText;

    public StartupRiskLevel Risk => Item.Risk;

    public string DetailText
    {
        get
        {
            var publisher = string.IsNullOrWhiteSpace(Item.Publisher) ? "未知发布者" : Item.Publisher;
            var location = string.IsNullOrWhiteSpace(Item.Location) ? "未知位置" : Item.Location;
            return $"{publisher} · {location}";
        }
    }

    public bool IsDisabled => Item.IsDisabled;

    /// <summary>
    /// CanDisable and CanEnable are always opposites, so exactly one of the two actions applies to
    /// a row.
    /// </summary>
    public bool CanDisable => !Item.IsDisabled;

    public bool CanEnable => Item.IsDisabled;

    public bool RequiresAdministrator => Item.RequiresAdministrator;

    /// <summary>
    /// Disabled rows stay listed but are dimmed to 0.55 opacity.
    /// </summary>
    public double RowOpacity => Item.IsDisabled ? 0.55 : 1.0;
}
