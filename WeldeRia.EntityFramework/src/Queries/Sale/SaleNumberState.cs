/*
 * Pairs a nullable last sale number with the next number.
 */
namespace WeldeRia.EntityFramework.Queries.Sale
{
    public sealed record SaleNumberState(int? LastNumber, int NextNumber);
}
