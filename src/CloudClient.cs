/*
 * Wraps one cookie-keeping HttpClient for JSON calls to the fixed gateway or a loopback test
 * server, and tracks the signed-in user from the replies. Call sends a GET when there is no body
 * and a JSON POST otherwise. It adds the account header once a user is known, and turns bad or
 * non-success replies into IOException. Any reply with a "user" key replaces User, so login and
 * logout both flow through Call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Rentatro.Native;

public sealed class CloudClient : IDisposable
{
    public static readonly Uri Origin = new("https://gw.example");
    private readonly HttpClient http;
    public JsonNode? User { get; private set; }
    public string Scope => Data.Text(User, "id", "local");

    public CloudClient(Uri? testingOrigin = null)
    {
        var baseUri = testingOrigin ?? Origin;
        // Any base other than Origin must be loopback, so a localhost test server passes and
        // another public host throws.
        if (baseUri != Origin && !baseUri.IsLoopback) throw new ArgumentException("测试服务仅允许本机地址");
        // With redirects off, a 3xx reply counts as a non-success status and becomes an error in
        // Call instead of being followed.
        http = new(new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false })
        { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(25) };
        http.DefaultRequestHeaders.Add("User-Agent", "Rentatro-Native/3.2.0");
        http.DefaultRequestHeaders.Add("Origin", baseUri.GetLeftPart(UriPartial.Authority));
    }

    public async Task<JsonNode> Call(string path, object? body = null, CancellationToken cancel = default)
    {
        // Only relative paths under /api/ are allowed, so requests cannot leave BaseAddress.
        if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.Contains("://")) throw new ArgumentException("接口地址无效");
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (User is not null) request.Headers.Add("X-Rentatro-Account", Data.Text(User, "id"));
        using var response = await http.SendAsync(request, cancel);
        var text = await response.Content.ReadAsStringAsync(cancel);
        JsonNode node;
        // A literal JSON null becomes an empty object. An empty or malformed body throws and is
        // replaced by a generic IOException.
        try { node = JsonNode.Parse(text) ?? new JsonObject(); }
        catch { throw new IOException("云端返回了无法识别的内容，请稍后再试。"); }
        // The body's "error" text is used when present; otherwise the fallback includes the
        // numeric status, such as 503.
        if (!response.IsSuccessStatusCode) throw new IOException(Data.Text(node, "error", "服务暂不可用（" + (int)response.StatusCode + "）"));
        // DeepClone detaches the user from the reply tree. A "user": null clears User, which also
        // drops the account header.
        if (node.AsObject().ContainsKey("user")) User = node["user"]?.DeepClone();
        return node;
    }

    public async Task Logout()
    {
        // The finally clears User even when the request fails, so the client always ends signed
        // out.
        try { await Call("/api/auth/logout", new { }); }
        finally { User = null; }
    }

    public void Dispose() => http.Dispose();
}
