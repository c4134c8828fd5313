using CommunityToolkit.Mvvm.ComponentModel;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// One page shown in the users' panels (settings, sign-in, backup): a title and whatever the page edits.
/// </summary>
public abstract class UsersPage : ObservableObject
{
    /// <summary>The page's heading.</summary>
    public abstract string Title { get; }

    /// <summary>Called when the page leaves the screen, so it can stop its timers.</summary>
    public virtual void Close()
    {
    }
}
