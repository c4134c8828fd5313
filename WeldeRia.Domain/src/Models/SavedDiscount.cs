namespace WeldeRia.Domain.Models;

/// <summary>
/// A discount the business prepared in advance, so a cashier can pick it
/// instead of typing it.
/// </summary>
public class SavedDiscount
{
    /// <summary>
    /// Maximum length of <see cref="Name"/>.
    /// </summary>
    public const int NameMaxLength = 30;

    /// <summary>
    /// Name is limited to NameMaxLength.
    /// </summary>
    public int Id { get; set; }

    public required string Name { get; set; }

    public SavedDiscountKind Kind { get; set; }

    /// <summary>An amount or a percent, depending on <see cref="Kind"/>.</summary>
    public decimal Value { get; set; }
}
