namespace WeldeRia.WPF.ViewModels.License;

/// <summary>
/// The tone of the trial notice dialog.
/// </summary>
public enum TrialNoticeKind
{
    /// <summary>The trial has just begun.</summary>
    Welcome,

    /// <summary>The trial ends soon.</summary>
    Reminder,

    /// <summary>The trial has run out.</summary>
    Expired,
}
