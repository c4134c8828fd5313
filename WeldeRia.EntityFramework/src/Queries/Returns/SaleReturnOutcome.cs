using WeldeRia.Domain.Models;

namespace WeldeRia.EntityFramework.Queries.Returns;

/// <summary>
/// Refusal is always set; only a non-null Return marks success.
/// </summary>
public sealed record SaleReturnOutcome(
    SaleReturn? Return,
    SaleReturnRefusal Refusal)
{
    //
    // A return with Return not null succeeded; a refusal leaves it
    // null.
    //
    public bool Succeeded => Return is not null;
}
