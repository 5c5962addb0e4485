using Shared.Client.App.Interfaces;
using Xunit;

namespace Security.Tests.Session;

public class WebSecureStorageTests
{
    [Fact]
    public void UnreadableBlobKeepsTheEntriesAndReloadsNothing()
    {
        var storage = new WebSecureStorage();
        storage.StoreProfile("p1", "{}");
        var reloads = 0;
        storage.OnReload += () => reloads++;

        storage.SaveFromBlob("not a blob");
        storage.SaveFromBlob(Convert.ToBase64String("[1]"u8));

        Assert.Equal(["p1"], storage.FetchProfileIds());
        Assert.Equal(0, reloads);
    }

    [Fact]
    public void NextCaMigrationMovesTheCertificateAndRenamesTheCookiesInTheHandedBlob()
    {
        var storage = new WebSecureStorage();
        storage.StoreNextCaCertificate("vpn.example.com", "next");
        storage.StoreOnBoardingCookie("old:user", "cookie");
        string? blob = null;
        storage.OnChanged += changed => blob = changed;

        storage.MigrateNextCaCertificate("vpn.example.com", "old:", "new:");
        var restored = new WebSecureStorage();
        restored.SaveFromBlob(blob!);

        Assert.Equal("next", restored.FetchCaCertificate("vpn.example.com", false));
        Assert.Null(restored.FetchNextCaCertificate("vpn.example.com"));
        Assert.Equal("cookie", restored.FetchOnBoardingCookie("new:user"));
        Assert.Null(restored.FetchOnBoardingCookie("old:user"));
    }
}
