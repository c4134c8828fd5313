namespace WeldeRia.Domain.Licensing;

/// <summary>
/// Current purchasable Pro offer. Timed launch or Black Friday pricing takes precedence over the standard
/// lifetime price.
/// </summary>
public sealed record ProOffer(
    ProPromotion Promotion,
    decimal Price,
    decimal RegularPrice,
    bool LifetimeUpdates,
    DateOnly? LastDay)
{
    /// <summary>WeldeRia Pro's standard price prior to promotions.</summary>
    public const decimal StandardPrice = 30.00m;

    /// <summary>Short-lived market-entry promotion price.</summary>
    public const decimal LaunchPrice = 15.00m;

    /// <summary>Annual global Black Friday price.</summary>
    public const decimal BlackFridayPrice = 20.00m;

    /// <summary>Final local date of the WeldeRia launch promotion.</summary>
    public static readonly DateOnly LaunchLastDay = new(2026, 10, 31);

    /// <summary>Final local date of the Black Friday promotion.</summary>
    public static readonly DateOnly BlackFridayLastDay = new(2026, 11, 30);

    /// <summary>True while the WeldeRia launch promotion is active.</summary>
    public bool IsLaunch => Promotion is ProPromotion.MesDeLocura;

    /// <summary>True while the Black Friday promotion is active.</summary>
    public bool IsBlackFriday => Promotion is ProPromotion.BlackFriday;

    /// <summary>Whole-number discount percentage.</summary>
    public int DiscountPercent =>
        (int)Math.Round((RegularPrice - Price) / RegularPrice * 100m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns the active offer for the supplied date. Local dates are used so a promotion never ends
    /// mid-day for the customer.
    /// </summary>
    public static ProOffer At(DateTime localNow)
    {
        // Only the calendar date is kept, so the time of day never matters and a promotion's last
        // day stays on offer until local midnight.
        var today = DateOnly.FromDateTime(localNow);

        // The launch window ends first, so it must be checked first; otherwise the Black Friday
        // test would also match launch dates. The inclusive <= keeps the last day at the launch
        // price.
        if (today <= LaunchLastDay)
        {
            // DiscountPercent gives 50 here (15 against 30). The Black Friday branch gives 33 (20
            // against 30 is 33.33, rounded).
            return new ProOffer(
                ProPromotion.MesDeLocura,
                LaunchPrice,
                StandardPrice,
                LifetimeUpdates: true,
                LaunchLastDay);
        }

        // Reached only after the launch window closes, so this covers the day after LaunchLastDay
        // through BlackFridayLastDay inclusive.
        if (today <= BlackFridayLastDay)
        {
            return new ProOffer(
                ProPromotion.BlackFriday,
                BlackFridayPrice,
                StandardPrice,
                LifetimeUpdates: false,
                BlackFridayLastDay);
        }

        // Price equals RegularPrice here, so DiscountPercent is 0. A null LastDay means the offer
        // has no end date.
        return new ProOffer(ProPromotion.None, StandardPrice, StandardPrice, false, null);
    }
}
