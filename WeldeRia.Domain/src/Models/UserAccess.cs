namespace WeldeRia.Domain.Models;

/// <summary>
/// Access recovery settings. There is a single row, identified by
/// <see cref="SingleId"/>.
/// </summary>
public class UserAccess
{
    /// <summary>The one row there is.</summary>
    public const int SingleId = 1;

    /// <summary>
    /// Maximum length of <see cref="RecoveryWhatsApp"/>.
    /// </summary>
    public const int RecoveryWhatsAppMaxLength = 30;

    /// <summary>Always <see cref="SingleId"/>.</summary>
    public int Id { get; set; }

    /// <summary>
    /// Salt used when hashing the recovery key.
    /// </summary>
    public required string PinSalt { get; set; }

    /// <summary>
    /// Hash of the recovery key; null until a key has been made.
    /// </summary>
    public string? RecoveryKeyHash { get; set; }

    /// <summary>
    /// When the recovery key was made. Null exactly where <see cref="RecoveryKeyHash"/> is.
    /// </summary>
    public DateTime? RecoveryKeyCreatedUtc { get; set; }

    /// <summary>
    /// The contact number to message when the recovery key is lost, stored as
    /// typed. Null when not configured.
    /// </summary>
    public string? RecoveryWhatsApp { get; set; }
}
