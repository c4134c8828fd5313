using CommunityToolkit.Mvvm.ComponentModel;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// One ticket as the tab strip sees it: its place, its name, whether it is the one on screen and
/// whether it carries anything in.
/// </summary>
public partial class SaleTabViewModel : ObservableObject
{
    /// <summary>Whether the tab offers its delete arrow.</summary>
    [ObservableProperty]
    private bool canClose;

    /// <summary>Which ticket this is.</summary>
    public int TicketId { get; init; }

    /// <summary>The name as it is written on the tab.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Whether this is the ticket whose lines are on screen.</summary>
    public bool IsCurrent { get; init; }

    /// <summary>How many lines the ticket has in it.</summary>
    public int LineCount { get; init; }

    /// <summary>What hovering over the tab shows.</summary>
    public string? ToolTip { get; init; }
}
