using System.Text.Json.Nodes;
using Xunit;

namespace Rentatro.Native.Tests;

public class SwitchTests
{
    static string OutputPath() => Path.Combine(Path.GetTempPath(), "rentatro-test-" + Guid.NewGuid() + ".json");

    [Fact]
    public void SelfTestSwitchScoresEveryVectorAndWritesItsReport()
    {
        var output = OutputPath();
        NativeTests.Run(["--self-test", output]);
        var result = JsonNode.Parse(File.ReadAllText(output))!;
        Assert.True(result["passed"]!.GetValue<bool>());
        Assert.Equal(new LocalCore().Catalog.Count, result["catalog"]!.GetValue<int>());
        Assert.Equal(JsonNode.Parse(Data.Resource("vectors.json"))!.AsArray().Count, result["webNativeScoringParity"]!.GetValue<int>());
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
        Assert.Empty(Directory.GetFiles(store.DirectoryPath));
    }
}
