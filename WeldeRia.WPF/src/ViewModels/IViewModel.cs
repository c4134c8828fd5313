namespace WeldeRia.WPF.ViewModels;

/// <summary>
/// A section's screen whose data is loaded again when its view comes up.
/// </summary>
public interface IViewModel
{
    /// <summary>Reloads the screen's data.</summary>
    Task RefreshViewModelAsync();
}
