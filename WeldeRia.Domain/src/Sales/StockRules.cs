/*
 * Combines two product flags into a StockRule. allowSellingWithoutStock counts only when stock is
 * tracked.
 */
namespace WeldeRia.Domain.Sales;

public static class StockRules
{
    public static StockRule For(bool tracksStock, bool allowSellingWithoutStock) => tracksStock
        ? allowSellingWithoutStock ? StockRule.MayGoNegative : StockRule.Enforced
        : StockRule.Untracked;
}
