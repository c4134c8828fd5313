using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// Reglas de la selección del carrito que no dependen de la UI.
/// </summary>
public static class CartSelection
{
    /// <summary>
    /// La selección del editor contra la lista de personas actual.
    /// </summary>
    /// <remarks>
    /// Por <c>Id</c>, no por referencia: ante dos filas con el mismo <c>Id</c> se queda
    /// con la primera.
    /// </remarks>
    public static Customer? Reselect(IReadOnlyList<Customer> customers, int? selectedId)
    {
        // No prior selection means nothing to restore, even if the list has customers.
        if (selectedId is null)
            return null;
        foreach (Customer customer in customers)
            if (customer.Id == selectedId.Value)
                return customer;
        // The selected customer is no longer in the list, so the selection is cleared.
        return null;
    }
}
