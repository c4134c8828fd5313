using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Users;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// One checkbox for the page, standing for one permission option.
/// </summary>
public sealed partial class PermissionChoice : ObservableObject
{
    [ObservableProperty]
    private Boolean isChecked;

    /// <summary>
    /// The option this checkbox stands for; only IsChecked changes afterwards.
    /// </summary>
    public UserPermissionOption Option { get; }

    /// <summary>
    /// Whether the option carries help text.
    /// </summary>
    public Boolean HasHelp => Option.Help is not null;

    /// <summary>
    /// The starting tick state is passed in, so a page can show permissions already granted.
    /// </summary>
    public PermissionChoice(UserPermissionOption option, Boolean isChecked)
    {
        Option = option;
        IsChecked = isChecked;
    }
}

/// <summary>
/// A named group of permission checkboxes.
/// </summary>
public sealed record PermissionChoiceGroup(String Title, IReadOnlyList<PermissionChoice> Choices);
