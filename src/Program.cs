/*
 * Runs self-checks for a native client and writes each outcome as a JSON file. Cloud signs two
 * accounts into a server, takes them through onboarding, an explanation request, a friend request,
 * a message, a reaction and a read receipt, then checks that logout ends access. Run checks
 * offline scoring against bundled vectors, rejection of invalid answers, the encrypted local store
 * and report history. A failed check throws, so no pass record is written. Fail writes a failure
 * record to the path Output gives.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace Rentatro.Native;

public static class NativeTests
{
    public static async Task Cloud(string[] args)
    {
        // Two CloudClient instances, one per test account, both use the server URL in args[1];
        // Cloud writes its results to args[2].
        using var a = new CloudClient(new Uri(args[1]));
        using var b = new CloudClient(new Uri(args[1]));
        await a.Call("/api/auth/login", new { username = "native_a", password = "native-fixture-password-123" });
        await b.Call("/api/auth/login", new { username = "native_b", password = "native-fixture-password-123" });
        // Both accounts accept the agreement, onboarding and social consent before any explanation
        // or social call is made.
        foreach (var client in new[] { a, b })
        {
            await client.Call("/api/account/nda", new { agreed = true });
            await client.Call("/api/account/onboarding", new { aiAllowed = true });
            await client.Call("/api/social/consent", new { agreed = true });
        }

        // An empty explanation text counts as a failure.
        if (Data.Text(await a.Call("/api/explain", new { assessmentId = "phq9", questionIndex = 0, mode = "question" }), "explanation") == "")
            throw new Exception("No explanation");

        // The second account's profile id is sent as the username in the friend request.
        var peer = Data.Text((await b.Call("/api/social/overview"))["profile"], "id");
        var request = await a.Call("/api/social/friends/request", new { username = peer, note = "原生客户端接口验收" });
        var friendship = Data.Text(request["friendship"], "id");
        await b.Call($"/api/social/friends/{friendship}/action", new { action = "accept" });
        // First throws if no friend item carries the new friendship id, so an acceptance that did
        // not take effect fails the run here.
        var friend = Data.Array(await a.Call("/api/social/friends"), "items").First(n => Data.Text(n, "id") == friendship);
        var room = Data.Text(friend, "roomId");
        await a.Call("/api/social/messages", new { roomId = room, clientMessageId = Guid.NewGuid().ToString(), text = "本地原生客户端测试消息", intent = "casual" });
        var history = await b.Call($"/api/social/rooms/{room}/messages");
        // The sent message is taken to be the last one in the history; Last throws if the history
        // is empty.
        var message = Data.Array(history, "messages").Last();
        if (Data.Text(message, "text") != "本地原生客户端测试消息") throw new Exception("Message not received");
        await b.Call($"/api/social/messages/{Data.Text(message, "id")}/action", new { action = "reaction", reaction = "listen" });
        await b.Call($"/api/social/rooms/{room}/read", new { lastMessageId = Data.Text(message, "id") });
        await a.Logout();
        var refused = false;
        // Only an IOException counts as refusal; any other exception propagates and ends the run.
        try { await a.Call("/api/social/friends"); }
        catch (IOException) { refused = true; }
        if (!refused) throw new Exception("Logout did not revoke access");
        File.WriteAllText(args[2], new JsonObject
        {
            ["passed"] = true,
            ["cookieLogin"] = true,
            ["onboarding"] = true,
            ["explanationMockModel"] = true,
            ["friendRequestAndAcceptance"] = true,
            ["privateMessage"] = true,
            ["reaction"] = true,
            ["readReceipt"] = true,
            ["logoutRevokes"] = true,
            ["note"] = "Local fixture and synthetic accounts only; no production write or real model charge."
        }.ToJsonString(new() { WriteIndented = true }));
    }
    /// <summary>
    /// Run and Fail write to args[1] when given, otherwise to native-test-results.json in the
    /// application directory.
    /// </summary>
    static string Output(string[] args) => args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "native-test-results.json");
    public static void Fail(Exception error, string[] args) => File.WriteAllText(Output(args), new JsonObject { ["passed"] = false, ["error"] = error.ToString() }.ToJsonString());
    public static void Run(string[] args)
    {
        var core = new LocalCore();
        var vectors = JsonNode.Parse(Data.Resource("vectors.json"))!.AsArray();
        var parity = 0;
        foreach (var vector in vectors)
        {
            // Answers become an int array; the computed result must deep-equal the vector's stored
            // result. parity counts the matches, so in the error message it is the index of the
            // differing vector.
            var actual = core.Score(Data.Text(vector!, "id"), [.. Data.Array(vector!, "answers").Select(n => n!.GetValue<int>())]);
            if (!JsonNode.DeepEquals(actual, vector!["result"])) throw new InvalidOperationException("Scoring differs: " + Data.Text(vector!, "id") + " / " + parity + "\n" + actual.ToJsonString() + "\n" + vector!["result"]!.ToJsonString());
            parity++;
        }
        foreach (var scale in core.Catalog)
        {
            var rejected = false;
            // Each scale must reject a single answer of -1; any exception type counts as
            // rejection.
            try { core.Score(Data.Text(scale, "id"), [-1]); } catch { rejected = true; }
            if (!rejected) throw new Exception("Invalid answer accepted");
        }
        // A fresh temp directory per run keeps the single-file checks below from seeing earlier
        // runs.
        var directory = Path.Combine(Path.GetTempPath(), "rentatro-native-test-" + Guid.NewGuid());
        var store = new LocalStore(directory);
        var secret = "TEST-PRIVATE-" + Guid.NewGuid();
        JsonNode value = new JsonObject { ["text"] = secret };
        store.Write("test", value);
        if (Data.Text(store.Read("test"), "text") != secret) throw new Exception("DPAPI roundtrip failed");
        // Single throws unless the write produced exactly one file.
        var encrypted = Directory.GetFiles(directory).Single();
        if (System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(encrypted)).Contains(secret)) throw new Exception("Plaintext leaked");
        var bytes = File.ReadAllBytes(encrypted);
        // Inverting every bit of the last byte must make the next read throw an IOException.
        bytes[^1] ^= 255;
        File.WriteAllBytes(encrypted, bytes);
        var corruptRejected = false;
        try { store.Read("test"); } catch (IOException) { corruptRejected = true; }
        if (!corruptRejected) throw new Exception("Corrupt data accepted");
        File.Delete(encrypted);
        // Saving 23 reports with a limit of 20 must leave exactly 20 for guest and none for
        // another user.
        for (var index = 0; index < 23; index++) store.SaveReport("guest", core.Catalog[0], vectors[0]!["result"]!, 20);
        if (store.History("guest").Count != 20 || store.History("other-user").Count != 0) throw new Exception("History isolation/limit failed");
        // History entries must not contain an answers key.
        if (store.History("guest").Any(r => r!.AsObject().ContainsKey("answers"))) throw new Exception("Raw answers saved in history");
        File.WriteAllText(Output(args), new JsonObject
        {
            ["passed"] = true,
            ["catalog"] = core.Catalog.Count,
            ["questions"] = core.Catalog.Sum(n => Data.Array(n!, "questions").Count),
            ["webNativeScoringParity"] = parity,
            ["invalidAnswersRejected"] = core.Catalog.Count,
            ["encryptedRoundtrip"] = true,
            ["ciphertextIntegrity"] = true,
            ["historyIsolation"] = true,
            ["summaryOnlyHistory"] = true,
            ["historyLimit"] = 20,
            ["time"] = DateTimeOffset.Now.ToString("O")
        }.ToJsonString(new() { WriteIndented = true }));
    }
}
