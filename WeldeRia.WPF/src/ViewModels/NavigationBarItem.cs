/*
 * Holds a navigation entry's title and the icons it shows when selected or unselected.
 */
using MaterialDesignThemes.Wpf;

namespace WeldeRia.WPF.ViewModels;

public class NavigationBarItem
{
    public string Title { get; set; }

    public PackIconKind SelectedIcon { get; set; }

    public PackIconKind UnselectedIcon { get; set; }
}
