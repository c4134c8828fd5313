using WeldeRia.Domain.Licensing;

namespace WeldeRia.Tests.Domain.Licensing;

public class ActivationInputTests
{
    // Job 9: what is pasted is sorted before any verification; a key with a typo never gets that far.
    [Theory]
    [InlineData("   ", ActivationInputKind.Unrecognised)]
    [InlineData("ZRN-BACD-EFGH-JKMC", ActivationInputKind.Unrecognised)] // two characters swapped
    [InlineData("ZRN-ABCD-EFGH-JKUC", ActivationInputKind.Unrecognised)]
    [InlineData("ZRN-ABCD-EFGH-JK", ActivationInputKind.Unrecognised)]
    [InlineData("eyJhbGciOi.short", ActivationInputKind.Unrecognised)]
    public void Pasted_text_that_is_no_key_is_not_taken_for_one(string? pasted, ActivationInputKind kind)
    {
        var input = ActivationInput.Read(pasted);

        Assert.Equal(kind, input.Kind);
        Assert.Equal(string.Empty, input.Value);
    }

    [Fact]
    public void A_long_dotted_text_goes_on_to_token_verification_trimmed()
    {
        var token = new string('a', 60) + "." + new string('b', 60);

        Assert.Equal(new ActivationInput(ActivationInputKind.LicenseToken, token), ActivationInput.Read("  " + token + "\n"));
    }
}
