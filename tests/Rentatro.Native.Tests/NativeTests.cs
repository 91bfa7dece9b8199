/*
 * Runs the program's switches and its local pieces under xUnit. A fixture starts the gateway
 * server inside the test process, and SwitchTests shares that single instance through
 * IClassFixture, so the cloud tests reach it over loopback. The self-test and cloud-test switches
 * are judged by the JSON reports they write to a fresh temp file. LocalTests need no server.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Rentatro.Native.Tests;

// The gateway stand-in, started in the test process on a free loopback port.
public sealed class GatewayFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets Kestrel choose a free port, so runs don't clash. Url is read after
    /// InitializeAsync has started the app, when it carries the bound port.
    /// </summary>
    readonly Microsoft.AspNetCore.Builder.WebApplication app = Rentatro.Gateway.Server.Build(["--urls", "http://127.0.0.1:0"]);
    public string Url => app.Urls.First();
    public Task InitializeAsync() => app.StartAsync();
    public async Task DisposeAsync() => await app.DisposeAsync();
}

public class SwitchTests(GatewayFixture gateway) : IClassFixture<GatewayFixture>
{
    static string OutputPath() => Path.Combine(Path.GetTempPath(), "rentatro-test-" + Guid.NewGuid() + ".json");

    [Fact]
    public void SelfTestSwitchScoresEveryVectorAndWritesItsReport()
    {
        var output = OutputPath();
        NativeTests.Run(["--self-test", output]);
        var result = JsonNode.Parse(File.ReadAllText(output))!;
        Assert.True(result["passed"]!.GetValue<bool>());
        // The report's counts must match the local catalog and the vectors resource, so a run that
        // skipped items or vectors fails here even if it reports passed.
        Assert.Equal(new LocalCore().Catalog.Count, result["catalog"]!.GetValue<int>());
        Assert.Equal(JsonNode.Parse(Data.Resource("vectors.json"))!.AsArray().Count, result["webNativeScoringParity"]!.GetValue<int>());
    }

    [Fact]
    public async Task CloudTestSwitchPassesAgainstTheGateway()
    {
        var output = OutputPath();
        await NativeTests.Cloud(["--cloud-test", gateway.Url, output]);
        Assert.True(JsonNode.Parse(File.ReadAllText(output))!["passed"]!.GetValue<bool>());
    }

    [Fact]
    public async Task CloudClientRefusesOtherHostsAndPathsAndShowsTheServersError()
    {
        Assert.Throws<ArgumentException>(() => new CloudClient(new Uri("http://gateway.example:5080")));
        using var client = new CloudClient(new Uri(gateway.Url));
        // The client refuses both a path outside /api and one whose query points at another host,
        // throwing ArgumentException for each.
        await Assert.ThrowsAsync<ArgumentException>(() => client.Call("/auth/login", new { }));
        await Assert.ThrowsAsync<ArgumentException>(() => client.Call("/api/redirect?to=http://example.com"));
        // The gateway answers a wrong password with a 401 and an error field. The client surfaces
        // that text as the IOException's message and leaves User null.
        var refused = await Assert.ThrowsAsync<IOException>(() => client.Call("/api/auth/login", new { username = "native_a", password = "wrong" }));
        Assert.Equal("用户名或密码错误", refused.Message);
        Assert.Null(client.User);
    }
}

public class LocalTests
{
    [Fact]
    public void ScoringRefusesUnknownItemsAndAnswersOutsideTheOptions()
    {
        var core = new LocalCore();
        Assert.ThrowsAny<Exception>(() => core.Score("unknown", [0]));
        // AUDIT questions 9 and 10 have three options, so index 3 is out of range there only.
        Assert.Equal("8 / 40", Data.Text(core.Score("audit", [0, 0, 0, 0, 0, 0, 0, 0, 2, 2]), "score"));
        Assert.ThrowsAny<Exception>(() => core.Score("audit", [0, 0, 0, 0, 0, 0, 0, 0, 3, 0]));
    }

    [Fact]
    public void StoreDeletesARecord()
    {
        var store = new LocalStore(Path.Combine(Path.GetTempPath(), "rentatro-store-" + Guid.NewGuid()));
        store.Write("draft:local:phq9", new JsonObject { ["index"] = 2 });
        store.Delete("draft:local:phq9");
        Assert.Null(store.Read("draft:local:phq9"));
        // Delete must remove the record's file from the store directory, not only make Read return
        // null.
        Assert.Empty(Directory.GetFiles(store.DirectoryPath));
    }
}
