namespace WeldeRia.WPF.Stores;

/// <summary>The answer to a PIN typed to sign in or to approve an action.</summary>
public enum PinCheck
{
    /// <summary>The PIN belongs to an active user.</summary>
    Accepted,

    /// <summary>No user has this PIN, and another try is allowed at once.</summary>
    Wrong,

    /// <summary>No user has this PIN, and this failure started a wait before the next try.</summary>
    Locked,

    /// <summary>A wait was already running, so the PIN was not looked up.</summary>
    MustWait,
}
