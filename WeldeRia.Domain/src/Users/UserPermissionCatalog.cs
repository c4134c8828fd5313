/*
 * Holds the permission choices a user-settings screen can offer and the checks that decide access.
 * The catalog pairs each UserPermissions value with a Spanish label and optional help text, sorted
 * into titled groups. The access rules turn a role plus its granted permissions into a yes or no
 * for a given need.
 */
namespace WeldeRia.Domain.Users;

/// <summary>
/// Help is null when the label needs no explanation beneath it.
/// </summary>
public sealed record UserPermissionOption(UserPermissions Permission, string Label, string? Help = null);

public sealed record UserPermissionGroup(string Title, IReadOnlyList<UserPermissionOption> Options);

public static class UserPermissionCatalog
{
    /// <summary>
    /// Built once, when the class is first used, so every read returns the same list, with groups
    /// and options in the order written here.
    /// </summary>
    public static IReadOnlyList<UserPermissionGroup> Groups { get; } =
    [
        new UserPermissionGroup(
            "Ventas",
            [
                new UserPermissionOption(
                    UserPermissions.ApplyDiscounts,
                    "Aplicar descuentos"),
                new UserPermissionOption(
                    UserPermissions.ChangePrices,
                    "Cambiar precios"),
                new UserPermissionOption(
                    UserPermissions.AnnulAndReturn,
                    "Anular ventas y devolver productos"),
                new UserPermissionOption(
                    UserPermissions.ViewOthersSales,
                    "Ver las ventas de otros usuarios")
            ]),
        new UserPermissionGroup(
            "Caja",
            [
                new UserPermissionOption(
                    UserPermissions.CashRegister,
                    "Abrir y cerrar caja, ingresos y retiros"),
                new UserPermissionOption(
                    UserPermissions.ViewExpectedCash,
                    "Ver el efectivo esperado al cerrar caja",
                    "Sin este permiso, el cajero cuenta el efectivo sin ver cuánto debería haber. La diferencia la ves tú en el historial de cajas."),
                new UserPermissionOption(
                    UserPermissions.OpenDrawer,
                    "Abrir el cajón sin una venta",
                    "Incluye \"Probar cajón\" en Ajustes.")
            ]),
        new UserPermissionGroup(
            "Productos y clientes",
            [
                new UserPermissionOption(
                    UserPermissions.Products,
                    "Productos, stock y categorías"),
                new UserPermissionOption(
                    UserPermissions.ViewCost,
                    "Ver el costo de los productos"),
                new UserPermissionOption(
                    UserPermissions.Customers,
                    "Clientes, crédito y abonos")
            ]),
        new UserPermissionGroup(
            "Reportes",
            [
                new UserPermissionOption(
                    UserPermissions.ViewReports,
                    "Ver los reportes",
                    "Muestra las ventas de todo el negocio. La ganancia y el margen se ven solo con \"Ver el costo de los productos\".")
            ]),
        new UserPermissionGroup(
            "Ajustes",
            [
                new UserPermissionOption(
                    UserPermissions.Settings,
                    "Ajustes y copias de seguridad"),
                new UserPermissionOption(
                    UserPermissions.UpdateExchangeRate,
                    "Actualizar el tipo de cambio al abrir la aplicación")
            ])
    ];
}

public static class UserAccessRules
{
    /// <summary>
    /// User accounts are in force only on a Pro install with at least one active cashier. Zero or
    /// fewer cashiers leave them off, even when Pro.
    /// </summary>
    public static bool AreUsersOn(bool isPro, int activeCashiers) =>
        isPro && activeCashiers > 0;

    /// <summary>
    /// The owner passes every check, whatever was granted. Any other role must hold every bit of
    /// needed. For example, needing ApplyDiscounts and ChangePrices while holding only
    /// ApplyDiscounts leaves the AND as ApplyDiscounts alone, so the result is false. A needed
    /// value with no bits set passes for any role.
    /// </summary>
    public static bool Allows(UserRole role, UserPermissions granted, UserPermissions needed) =>
        role == UserRole.Owner || (granted & needed) == needed;
}
