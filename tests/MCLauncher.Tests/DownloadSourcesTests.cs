using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

public class DownloadSourcesTests
{
    private const string Mirror = "https://bmclapi2.bangbang93.com";

    [Theory]
    // 0 automatic: official first, BMCLAPI as fallback
    [InlineData(0, "https://libraries.minecraft.net/a/b.jar", "https://libraries.minecraft.net/a/b.jar", Mirror + "/maven/a/b.jar")]
    [InlineData(0, Mirror + "/assets/ab/abcd", "https://resources.download.minecraft.net/ab/abcd", Mirror + "/assets/ab/abcd")]
    // 1 BMCLAPI first, official as fallback
    [InlineData(1, "https://maven.neoforged.net/releases/net/neoforged/x.jar", Mirror + "/maven/net/neoforged/x.jar", "https://maven.neoforged.net/releases/net/neoforged/x.jar")]
    [InlineData(1, Mirror + "/maven/org/lwjgl/x.jar", Mirror + "/maven/org/lwjgl/x.jar", "https://libraries.minecraft.net/org/lwjgl/x.jar")]
    [InlineData(1, Mirror + "/v1/packages/x/1.20.1.json", Mirror + "/v1/packages/x/1.20.1.json", "https://piston-meta.mojang.com/v1/packages/x/1.20.1.json")]
    // 2 official only: no fallback
    [InlineData(2, Mirror + "/maven/a.jar", "https://libraries.minecraft.net/a.jar", null)]
    // a host not in the table, or one that only starts like a listed host, stays as it is
    [InlineData(1, "https://launcher.mojang.com.example.org/x", "https://launcher.mojang.com.example.org/x", "https://launcher.mojang.com.example.org/x")]
    public void PrimaryAndSecondaryFollowTheSource(int source, string url, string primary, string? secondary)
    {
        Assert.Equal(primary, DownloadSources.Primary(url, source));
        Assert.Equal(secondary, DownloadSources.Secondary(url, source));
    }
}
