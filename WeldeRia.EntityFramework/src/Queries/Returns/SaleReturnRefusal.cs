namespace WeldeRia.EntityFramework.Queries.Returns;

/// <summary>Why a return was not registered; <see cref="None"/> when it was.</summary>
public enum SaleReturnRefusal
{
    None = 0,
    /// <summary>A cash refund needs an open cash session.</summary>
    NoOpenSession,
    /// <summary>The sale or its refund changed since the return was prepared.</summary>
    Changed,
}
