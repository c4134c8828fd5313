namespace WeldeRia.Domain.Products;

/// <summary>
/// A reason the import cannot run as it stands.
/// </summary>
public sealed record ImportProblem(int? RowNumber, string Message)
{
    /// <summary>
    /// How a problem is listed: "Fila {n}: {message}", or the message alone
    /// when no row is known.
    /// </summary>
    public override string ToString() =>
        RowNumber is { } r
            ? $"Fila {r}: {Message}"
            : Message;
}
