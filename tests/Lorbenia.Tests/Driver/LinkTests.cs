using Lorbenia.Core.Text;
using Lorbenia.Driver.Services;
using Lorbenia.Driver.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Driver;

[Collection("driver")]
public sealed class LinkTests(DriverFixture f)
{
    [Fact]
    public async Task HomePairsRechecksAndUnpairs()
    {
        // Starts unpaired whatever earlier tests in the collection left behind.
        Hub.Link.Unpair();
        var home = new HomeViewModel { Code = "WRONG123" };
        await home.PairCommand.ExecuteAsync(null);
        Assert.Equal(L.T("driver.pair.invalid_code"), home.Error);
        Assert.False(home.Paired);

        // The same code in lower case pairs.
        home.Code = "drv23456";
        await home.PairCommand.ExecuteAsync(null);
        Assert.True(home.Paired);
        Assert.True(home.LinkOk);
        Assert.Equal("Toko Sinar Jaya", home.Tenant);

        var driver = f.Api.Drivers.Last();
        lock (f.Api.Gate) driver.Blocked = true;
        await home.RecheckCommand.ExecuteAsync(null);
        Assert.Equal(LinkState.Rejected, Hub.Link.State);
        Assert.Equal("rejected", Hub.Print.Blocked());
        // Unblocked but with the driver switched off for the tenant, printing reports
        // plugin_inactive.
        lock (f.Api.Gate) (driver.Blocked, f.Api.Tenant.DriverActive) = (false, false);
        await Hub.Link.Check(CancellationToken.None);
        Assert.Equal("plugin_inactive", Hub.Print.Blocked());
        lock (f.Api.Gate) (driver.Revoked, f.Api.Tenant.DriverActive) = (true, true);
        await Hub.Link.Check(CancellationToken.None);
        Assert.Equal(LinkState.Revoked, Hub.Link.State);
        Assert.True(home.Paired, "a failed check never unpairs by itself");

        home.UnpairCommand.Execute(null);
        Assert.True(Hub.Link.Paired, "the first tap only asks");
        home.UnpairCommand.Execute(null);
        Assert.False(home.Paired);
        Assert.Equal("not_paired", Hub.Print.Blocked());
        // Unpairing also removes the saved pairing file.
        Assert.False(File.Exists(Path.Combine(Store.Directory, "pairing.bin")));
    }

    [Fact]
    public void PairingIsKeptForThisApiOnly()
    {
        var file = Path.Combine(f.Folder, "store-test.bin");
        var store = new PairingStore(file);
        store.Save(new Pairing("tok", "Toko", "pc", "", DateTime.UtcNow));
        Assert.Equal("tok", store.Read()!.Token);

        // A pairing kept for another API reads as none, and that is not an error.
        File.WriteAllText(file, File.ReadAllText(file).Replace(Lorbenia.Core.Net.Endpoint.Origin, "https://api.other.example"));
        Assert.Null(store.Read());
        Assert.Null(store.Error);

        // An unreadable file also reads as none, but sets Error.
        File.WriteAllText(file, "{broken");
        Assert.Null(store.Read());
        Assert.NotNull(store.Error);
        store.Clear();
        Assert.False(File.Exists(file));
    }
}
