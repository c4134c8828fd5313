/*
 * Records one cash movement in a cash session, linked by CashSessionId, with its type, amount,
 * optional currency, time, reason and the users involved.
 */
namespace WeldeRia.Domain.Models;

public class CashMovement
{
    public int Id { get; set; }
    public int CashSessionId { get; set; }
    public CashMovementType MovementType { get; set; }
    public decimal Amount { get; set; }
    public string? CurrencyCode { get; set; }
    public DateTime MovementDateTime { get; set; }
    public string? Reason { get; set; }
    public int? UserId { get; set; }
    public int? AuthorizedById { get; set; }
}
