using WeldeRia.Domain;
using WeldeRia.Domain.Updates;

namespace WeldeRia.Tests.Domain.Updates;

public class ReleaseNotesAddressTests
{
    // Job 13: the release notes open on the app's one page, at the release's heading when it has one.
    [Theory]
    [InlineData("3.5.0", AppIdentity.ReleaseNotesUrl + "#v3.5.0")]
    [InlineData("3.5.0-beta", AppIdentity.ReleaseNotesUrl)]
    [InlineData(null, AppIdentity.ReleaseNotesUrl)]
    public void The_link_opens_the_release_notes_page(string? version, string address)
        => Assert.Equal(address, ReleaseNotesAddress.For(version));
}
