/*
 * Tests when a cash session left open closes by itself, and which closing time it gets: the end of
 * its opening day, its last operation, or now.
 */
using WeldeRia.Domain.Cash;

namespace WeldeRia.Tests.Domain.Cash;

public class CashRegisterGateTests
{
    /// <summary>
    /// Outside Pro, a session opened the day before closes by itself. A Pro session does not, and
    /// neither does one opened earlier the same day.
    /// </summary>
    [Theory]
    [InlineData(false, "2026-03-09 10:00", "2026-03-10 08:00", true)]
    [InlineData(true, "2026-03-09 10:00", "2026-03-10 08:00", false)]
    [InlineData(false, "2026-03-10 07:00", "2026-03-10 08:00", false)]
    public void A_session_left_open_past_its_day_closes_by_itself_outside_Pro(bool isPro, string opened, string now, bool closes)
        => Assert.Equal(closes, CashRegisterGate.ShouldAutoClose(isPro, DateTime.Parse(opened), DateTime.Parse(now)));

    /// <summary>
    /// With no operation, the close is the last tick of the opening day (23:59:59.9999999). A later
    /// operation after midnight, at 01:30, moves it there. A same-day session opened at 10:00
    /// closes at now, 12:00, because the day's end would lie in the future.
    /// </summary>
    [Theory]
    [InlineData("2026-03-09 10:00", null, "2026-03-10 08:00", "2026-03-09 23:59:59.9999999")]
    [InlineData("2026-03-09 10:00", "2026-03-10 01:30", "2026-03-10 08:00", "2026-03-10 01:30")]
    [InlineData("2026-03-10 10:00", null, "2026-03-10 12:00", "2026-03-10 12:00")]
    public void An_auto_closed_session_closes_at_its_day_end_or_last_operation_never_after_now(
        string opened, string? last, string now, string closing)
        => Assert.Equal(DateTime.Parse(closing), CashRegisterGate.ResolveClosingLocal(
            DateTime.Parse(opened), last is null ? null : DateTime.Parse(last), DateTime.Parse(now)));
}
