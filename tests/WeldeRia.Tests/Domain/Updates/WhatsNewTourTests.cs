using WeldeRia.Domain.Updates;

namespace WeldeRia.Tests.Domain.Updates;

public class WhatsNewTourTests
{
    // Job 7: the what's-new tour shows once on this edition or a later one.
    [Theory]
    [InlineData("3.5.0", "", true)]
    [InlineData("3.6.1-beta+7", "3.4.9", true)]
    [InlineData("3.5.0", "3.5.0", false)]
    [InlineData("3.4.9", "", false)]
    [InlineData("3.5", "", false)]
    public void The_tour_is_due_until_this_edition_is_seen(string installed, string seen, bool due)
        => Assert.Equal(due, WhatsNewTour.IsDue(installed, seen));
}
