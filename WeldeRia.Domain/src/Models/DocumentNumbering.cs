namespace WeldeRia.Domain.Models;

/// <summary>
/// Where the next document number comes from.
/// <see cref="MinimumNext"/> is the lowest number a new document may take.
/// </summary>
public class DocumentNumbering
{
    /// <summary>Document name for sales.</summary>
    public const string Sale = "Sale";

    /// <summary>
    /// Names the document, such as Sale, whose numbering this row controls.
    /// </summary>
    public required string Document { get; set; }

    /// <summary>
    /// The lowest number the next new document may take.
    /// </summary>
    public int MinimumNext { get; set; }
}
