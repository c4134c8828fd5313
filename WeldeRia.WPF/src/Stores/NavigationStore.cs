/*
 * Passes each requested view model to the ViewChanged subscribers and stores nothing itself.
 */
using System;

namespace WeldeRia.WPF.Stores;

public class NavigationStore
{
    public event Action<object>? ViewChanged;

    public void NavigateTo(object viewModel)
    {
        ViewChanged?.Invoke(viewModel);
    }
}
