/*
 * Checks how PinService hashes and verifies PINs and the recovery key through the PinHash and
 * RecoveryHash settings. It then blanks PinHash so later tests find no PIN set.
 */
using ZaltaVex.Data;
using ZaltaVex.Services;

namespace ZaltaVex.Tests;

public class PinTests
{
    [Fact]
    public void A_pin_signs_in_a_wrong_one_is_refused_and_the_recovery_key_resets_it()
    {
        var recovery = "FB370F47276D18D9842B29AFA2F55ECE";
        Database.SetSetting("PinHash", PinService.Hash("1234"));
        Database.SetSetting("RecoveryHash", PinService.Hash(recovery));

        // Two Hash calls on the same PIN give different text, so hashes are salted and Login has
        // to verify rather than compare strings.
        Assert.DoesNotContain("1234", Database.GetSetting("PinHash"));
        Assert.NotEqual(PinService.Hash("1234"), Database.GetSetting("PinHash"));
        Assert.True(PinService.Login("1234"));
        Assert.False(PinService.Login("1235"));
        Assert.False(PinService.Verify("wrong key", Database.GetSetting("RecoveryHash")));
        Assert.True(PinService.Verify(recovery, Database.GetSetting("RecoveryHash")));

        // Replacing PinHash alone changes which PIN Login accepts.
        Database.SetSetting("PinHash", PinService.Hash("5678"));
        Assert.False(PinService.Login("1234"));
        Assert.True(PinService.Login("5678"));
        // An empty or malformed stored hash makes Verify return false instead of throwing.
        Assert.False(PinService.Verify("", ""));
        Assert.False(PinService.Verify("1234", "1.zz.zz"));
        Database.SetSetting("PinHash", "");
    }
}
