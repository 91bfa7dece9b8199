/*
 * Data holds JSON field readers with fallbacks and loads embedded resources. LocalCore scores
 * answers by running a bundled script in a resource-limited Jint engine, and exposes the bundled
 * catalog. LocalStore keeps JSON records encrypted with DPAPI for the current Windows user, one
 * file per record name, and builds per-scope report history on top of Read and Write.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jint;

namespace Rentatro.Native;

public static class Data
{
    /// <summary>
    /// A null node or missing key yields the fallback. Otherwise the value's ToString is returned.
    /// </summary>
    public static string Text(this JsonNode? n, string key, string fallback = "") => n?[key]?.ToString() ?? fallback;
    /// <summary>
    /// True only when the value's text is "true", whether it is JSON true or the string "true".
    /// Missing values are false.
    /// </summary>
    public static bool Flag(this JsonNode? n, string key) => n?[key]?.ToString() == "true";
    /// <summary>
    /// Tags are stripped before entities are decoded, so "&amp;lt;b&amp;gt;" survives as
    /// "&lt;b&gt;" while "&lt;b&gt;a &amp;amp; b&lt;/b&gt;" becomes "a &amp; b".
    /// </summary>
    public static string Clean(string? text) => System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", ""));
    public static string Resource(string name)
    {
        using var s = typeof(Data).Assembly.GetManifestResourceStream("Rentatro.Native.Resources." + name) ?? throw new IOException("本地资源缺失：" + name);
        using var r = new StreamReader(s); return r.ReadToEnd();
    }
    /// <summary>
    /// A missing or non-array value gives a fresh empty array that is not attached to n.
    /// </summary>
    public static JsonArray Array(this JsonNode? n, string key) => n?[key] as JsonArray ?? new JsonArray();
}

public sealed class LocalCore
{
    private readonly Engine engine;
    public JsonArray Catalog { get; }
    public LocalCore()
    {
        // These caps stop a runaway script at 15 seconds, about 96 MB, or 4 million statements.
        engine = new(o => o
            .TimeoutInterval(TimeSpan.FromSeconds(15))
            .LimitMemory(96_000_000)
            .MaxStatements(4_000_000));
        // The script runs once here, and Score relies on it having defined a global nativeScore.
        engine.Execute(Data.Resource("scoring.js"));
        Catalog = JsonNode.Parse(Data.Resource("catalog.json"))!.AsArray();
    }

    public JsonNode Score(string id, int[] answers)
    {
        var args = JsonSerializer.Serialize(new object[] { id, answers });
        // The arguments are sent as a serialized array and spread, so id "x" with answers [1,2]
        // becomes nativeScore("x",[1,2]). The id arrives as a string literal, not as code. The
        // result returns as JSON text and is parsed again.
        return JsonNode.Parse(engine.Evaluate("JSON.stringify(nativeScore(..." + args + "))").AsString())!;
    }
}

public sealed class LocalStore
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObleRen.Native.local.v1");
    public string DirectoryPath { get; }

    public LocalStore(string? directory = null)
    {
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleRen", "Native");
        Directory.CreateDirectory(DirectoryPath);
    }

    /// <summary>
    /// The file name is the SHA-256 hex of the record name, so any name maps to a fixed
    /// 64-character name plus ".bin".
    /// </summary>
    string FilePath(string name) => Path.Combine(DirectoryPath, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(name))) + ".bin");

    public JsonNode? Read(string name)
    {
        var path = FilePath(name);
        if (!File.Exists(path)) return null;
        try
        {
            // CurrentUser scope and the same Entropy as Write are both required to decrypt.
            var clear = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The decrypted buffer is zeroed once parsing finishes, whether or not it succeeds.
            try { return JsonNode.Parse(clear); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear); }
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException)
        { throw new IOException("本地加密记录无法读取。请保留原文件；它可能属于另一个 Windows 用户，或已损坏。", ex); }
    }

    public void Write(string name, JsonNode value)
    {
        var clear = Encoding.UTF8.GetBytes(value.ToJsonString());
        try
        {
            var protectedData = System.Security.Cryptography.ProtectedData.Protect(clear, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var path = FilePath(name);
            var temp = path + ".tmp";
            // The record is written to a temp file and then moved over the target, so an
            // interrupted write leaves the previous file rather than a partial one.
            File.WriteAllBytes(temp, protectedData);
            File.Move(temp, path, true);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear); }
    }

    public void Delete(string name) => File.Delete(FilePath(name));
    /// <summary>
    /// A missing record, or one that is not an array, reads as empty history.
    /// </summary>
    public JsonArray History(string scope) => Read("history:" + scope) as JsonArray ?? new JsonArray();
    public void SaveReport(string scope, JsonNode item, JsonNode result, int limit)
    {
        var list = History(scope);
        // New reports go first, so the list is newest-first. The result is cloned because a node
        // can have only one parent.
        list.Insert(0, new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["assessmentId"] = Data.Text(item, "id"), ["name"] = Data.Text(item, "name"),
            ["code"] = Data.Text(item, "code"), ["time"] = DateTimeOffset.Now.ToString("O"), ["result"] = result.DeepClone()
        });
        while (list.Count > limit) list.RemoveAt(list.Count - 1);
        // The loop above trimmed from the end, dropping the oldest entries. With limit 20 and 21
        // entries, the last one is removed.
        Write("history:" + scope, list);
    }
}
