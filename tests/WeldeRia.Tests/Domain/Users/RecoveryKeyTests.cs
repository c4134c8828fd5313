using WeldeRia.Domain.Users;

namespace WeldeRia.Tests.Domain.Users;

public class RecoveryKeyTests
{
    // Job 3: the printed recovery key opens the account again, however it is typed.
    [Fact]
    public void The_printed_key_matches_its_hash_however_it_is_typed()
    {
        var key = RecoveryKey.Generate();
        var stored = RecoveryKey.Hash(key);
        var typed = key.Replace("-", " ").ToLowerInvariant().Replace('1', 'l').Replace('0', 'o');

        Assert.Equal(34, key.Length);
        Assert.True(RecoveryKey.Matches(stored, typed));
        Assert.False(RecoveryKey.Matches(stored, RecoveryKey.Generate()));
        Assert.False(RecoveryKey.Matches(stored, "no es una clave"));
    }

    [Theory]
    [InlineData("ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-2345", "ABCDEFGHJKMNPQRSTVWXYZ012345")]
    [InlineData("abcd efgh jkmn pqrs tvwx yzil 2345", "ABCDEFGHJKMNPQRSTVWXYZ112345")]
    [InlineData("ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-234U", null)]
    [InlineData("ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-234", null)]
    [InlineData(null, null)]
    public void A_typed_key_folds_lookalikes_and_refuses_what_cannot_be_a_key(string? typed, string? body)
        => Assert.Equal(body, RecoveryKey.Normalize(typed));
}
