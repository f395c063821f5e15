/*
 * Runs device-code sign-in, token refresh and the account store against the served account data.
 * The "data" collection is shared with SkinAndUpdateTests, so xUnit runs these tests one after
 * another, and both classes write files under the app data folder.
 */
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

/// <summary>Microsoft sign-in through the stand-in (account "Steve" in stubs/StandIn/data/microsoft/accounts.json).</summary>
[Collection("data")]
public class MicrosoftAuthTests
{
    [Fact]
    public async Task SignInThenRefresh()
    {
        var steps = new List<string>();
        var code = await MicrosoftAuth.RequestDeviceCodeAsync(default);
        // SyncProgress records each step as it is reported, so steps is complete by the time the
        // call returns.
        var account = await MicrosoftAuth.WaitForLoginAsync(code, new SyncProgress(steps.Add), default);

        Assert.Equal(("Steve", "8667ba71b85a4004af54457a9734eed7", "http://textures.minecraft.net/texture/31f477eb1a7beee631c2ca64d06f8f68fa93a3386d04452ab27f43acdf1b60cb"),
            (account.Name, account.Uuid, account.SkinUrl));
        Assert.Contains("正在读取 Minecraft 档案…", steps);
        Assert.False(account.IsExpired);

        // Set before the refresh to show that RefreshAsync carries PreferOnline over to the new
        // account.
        account.PreferOnline = true;
        var fresh = await MicrosoftAuth.RefreshAsync(account, default);
        Assert.Equal(account.Uuid, fresh.Uuid);
        Assert.NotEqual(account.AccessToken, fresh.AccessToken);
        Assert.NotEqual(account.RefreshToken, fresh.RefreshToken);
        Assert.True(fresh.PreferOnline);
    }

    [Fact]
    public async Task ExpiredCodeFails()
    {
        var code = await MicrosoftAuth.RequestDeviceCodeAsync(default);
        // Polling only after the stand-in's lifetime of the code has run out.
        var ex = await Assert.ThrowsAsync<TimeoutException>(() =>
            MicrosoftAuth.WaitForLoginAsync(code with { Interval = (int)(code.ExpiresAt - DateTime.UtcNow).TotalSeconds + 1 }, new Progress<string>(), default));
        Assert.Equal("登录代码已过期，请重新打开登录窗口", ex.Message);
    }

    [Fact]
    public void StoreRoundTripAndCorruptFile()
    {
        // This is the store's real file, and finally deletes it so that other tests start without
        // a saved account.
        var path = AppPaths.DataFile("microsoft-account.json");
        try
        {
            // ExpiresAt is an hour ahead, so IsExpired is still false after loading.
            MicrosoftAccountStore.Save(new MsaAccount { Name = "Alex", Uuid = "u1", RefreshToken = "r", ExpiresAt = DateTime.UtcNow.AddHours(1), PreferOnline = true });
            var loaded = MicrosoftAccountStore.Load()!;
            Assert.Equal(("Alex", "u1", "r", true, false), (loaded.Name, loaded.Uuid, loaded.RefreshToken, loaded.PreferOnline, loaded.IsExpired));

            // When the file is not valid JSON, Load returns null instead of throwing.
            File.WriteAllText(path, "{ not json");
            Assert.Null(MicrosoftAccountStore.Load());
        }
        finally { File.Delete(path); }
    }

    /// <summary>Reports at once, unlike Progress&lt;T&gt;, which posts to the thread pool.</summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
