namespace WeldeRia.WPF.ViewModels.CashRegister;

/// <summary>What one <see cref="CashBreakdownItem" /> line stands for in a cash session's build-up.</summary>
public enum CashBreakdownKind
{
    /// <summary>The amount the session was opened with.</summary>
    Opening,

    /// <summary>Money that came into the drawer.</summary>
    In,

    /// <summary>Money that left the drawer.</summary>
    Out,

    /// <summary>The amount the drawer should hold.</summary>
    Expected
}
