/*
 * Holds one cash drawer session from opening to close: the opening amount and note, then the
 * counted, expected and difference amounts and closing note, plus who opened and closed it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace WeldeRia.Domain.Models;

public class CashSession
{
    public int Id { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    public decimal OpeningAmount { get; set; }
    public string? OpeningNote { get; set; }

    /// <summary>
    /// Stays null while the session is open, and IsOpen reads it.
    /// </summary>
    public DateTime? ClosedAtUtc { get; set; }
    public decimal? CountedAmount { get; set; }
    public decimal? ExpectedAmount { get; set; }
    public decimal? DifferenceAmount { get; set; }
    public string? ClosingNote { get; set; }

    public int? OpenedByUserId { get; set; }
    public int? OpenedAuthorizedById { get; set; }
    public int? ClosedByUserId { get; set; }
    public int? ClosedAuthorizedById { get; set; }

    /// <summary>
    /// Computed from ClosedAtUtc rather than stored, so NotMapped keeps Entity Framework from
    /// making it a column.
    /// </summary>
    [NotMapped]
    public bool IsOpen => ClosedAtUtc is null;

    /// <summary>
    /// The cash movements recorded during this session.
    /// </summary>
    public ICollection<CashMovement> Movements { get; } = new List<CashMovement>();
}
