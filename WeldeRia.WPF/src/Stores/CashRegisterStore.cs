/*
 * Holds the current cash session; IsOpen is true whenever one is set.
 */
using System;
using WeldeRia.Domain.Models;

namespace WeldeRia.WPF.Stores;

public class CashRegisterStore
{
    public CashSession? CurrentSession { get; private set; }
    public bool IsOpen => CurrentSession != null;

    public event Action? SessionChanged;

    public void SetSession(CashSession? session)
    {
        CurrentSession = session;
        // Raised on every call, even when the same session is set again.
        SessionChanged?.Invoke();
    }
}
