namespace WeldeRia.Domain.Text;

/// <summary>
/// A count laid beside its noun, taking whichever form the language needs for it.
/// </summary>
public static class Plural
{
    /// <returns>
    /// The count and the right form of the noun, such as 1 actualización or
    /// 2 actualizaciones.
    /// </returns>
    public static string Count(int quantity, string singular, string plural) =>
        $"{quantity} {(quantity == 1 ? singular : plural)}";
}
