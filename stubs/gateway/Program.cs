// Stand-in for the 金织 cloud gateway: a minimal API on loopback serving only the endpoints that
// NativeTests.Cloud calls, keeping its state in memory, with the fixture accounts of accounts.json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rentatro.Gateway;

public static class Server
{
    sealed record Account(string Id, string Username, string DisplayName, string Password) { public string NdaAgreedAt, ConsentAt; public bool Onboarded, AiAllowed; }
    sealed record Friendship(string Id, Account From, Account To, string Note) { public string Status = "pending"; public Room Room; }
    sealed record Room(string Id, string Name, Account[] Members);
    sealed record Message(string Id, Room Room, Account Author, string ClientMessageId, string Text, string Intent, Message Reply, string CreatedAt);

    const string SessionCookie = "rentatro_session";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
        if (!new Uri(url).IsLoopback) throw new ArgumentException("The gateway stand-in listens on loopback only.");
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        var accounts = JsonSerializer.Deserialize<Account[]>(Resource("accounts.json"), JsonSerializerOptions.Web)!;
        var catalog = JsonNode.Parse(Resource("catalog.json"))!.AsArray();
        var sessions = new Dictionary<string, Account>();
        var friendships = new List<Friendship>();
        var rooms = new List<Room>();
        var messages = new List<Message>();
        var reactions = new Dictionary<(string Message, string User), string>();
        var reads = new Dictionary<(string Room, string User), string>();
        var gate = new object();

        object UserJson(Account a) => new { id = a.Id, username = a.Username, displayName = a.DisplayName, ndaAgreedAt = a.NdaAgreedAt, onboarded = a.Onboarded, aiAllowed = a.AiAllowed };
        object MessageJson(Message m) => new
        {
            id = m.Id, text = m.Text, createdAt = m.CreatedAt, author = new { name = m.Author.DisplayName },
            reply = m.Reply == null ? null : new { name = m.Reply.Author.DisplayName, text = m.Reply.Text }
        };

        // Every endpoint but login and logout needs a live session, and the account header, when
        // sent, must name that session's user.
        void Handle(string method, string path, Func<Account, JsonObject, HttpContext, IResult> handler) =>
            app.MapMethods(path, [method], async (HttpContext context) =>
            {
                var body = method == "POST" ? await context.Request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject() : new JsonObject();
                lock (gate)
                {
                    if (!sessions.TryGetValue(context.Request.Cookies[SessionCookie] ?? "", out var user)) return Error(401, "请先登录云端账号");
                    var header = context.Request.Headers["X-Rentatro-Account"].ToString();
                    if (header != "" && header != user.Id) return Error(403, "账号与登录会话不一致");
                    return handler(user, body, context);
                }
            });

        app.MapPost("/api/auth/login", async (HttpContext context) =>
        {
            var body = await context.Request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
            var user = accounts.FirstOrDefault(a => a.Username == body.Text("username") && a.Password == body.Text("password"));
            if (user == null) return Error(401, "用户名或密码错误");
            var token = Guid.NewGuid().ToString("N");
            lock (gate) sessions[token] = user;
            context.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict });
            return Results.Json(new { user = UserJson(user) });
        });
        app.MapPost("/api/auth/logout", (HttpContext context) =>
        {
            lock (gate) sessions.Remove(context.Request.Cookies[SessionCookie] ?? "");
            context.Response.Cookies.Delete(SessionCookie);
            return Results.Json(new { user = (object)null });
        });

        Handle("POST", "/api/account/nda", (user, body, _) =>
        {
            if (!body.Flag("agreed")) return Error(400, "请先同意保密约定");
            user.NdaAgreedAt ??= DateTimeOffset.Now.ToString("O");
            return Results.Json(new { user = UserJson(user) });
        });
        Handle("POST", "/api/account/onboarding", (user, body, _) =>
        {
            user.Onboarded = true; user.AiAllowed = body.Flag("aiAllowed");
            return Results.Json(new { user = UserJson(user) });
        });
        Handle("POST", "/api/social/consent", (user, body, _) =>
        {
            if (!body.Flag("agreed")) return Error(400, "请先同意同频须知");
            user.ConsentAt ??= DateTimeOffset.Now.ToString("O");
            return Results.Json(new { user = UserJson(user) });
        });

        // Stands in for the model: the explanation is composed from the question and its time window.
        Handle("POST", "/api/explain", (_, body, _) =>
        {
            var item = catalog.FirstOrDefault(n => n.Text("id") == body.Text("assessmentId"));
            var questions = item?["questions"]?.AsArray();
            var index = body["questionIndex"]?.GetValue<int>() ?? -1;
            if (questions == null || index < 0 || index >= questions.Count) return Error(400, "找不到这道题");
            var window = item.Text("timeWindow") is { Length: > 0 } time ? "请回想" + time + "的情况" : "请按平时的自己";
            return Results.Json(new { explanation = $"第 {index + 1} 题：{questions[index].Text("text")}\n{window}，选出最贴近的一项。" });
        });

        Handle("GET", "/api/social/overview", (user, _, _) => Results.Json(new { profile = new { id = user.Id, name = user.DisplayName, consentAt = user.ConsentAt } }));

        // "username" carries the target's profile id, as the window sends it.
        Handle("POST", "/api/social/friends/request", (user, body, _) =>
        {
            var target = accounts.FirstOrDefault(a => a.Id == body.Text("username"));
            if (target == null) return Error(404, "找不到这位用户");
            var friendship = new Friendship(Guid.NewGuid().ToString("N"), user, target, body.Text("note"));
            friendships.Add(friendship);
            return Results.Json(new { friendship = new { id = friendship.Id, status = friendship.Status } });
        });
        Handle("POST", "/api/social/friends/{id}/action", (user, body, context) =>
        {
            var friendship = friendships.FirstOrDefault(f => f.Id == (string)context.Request.RouteValues["id"]);
            if (friendship == null) return Error(404, "好友申请不存在");
            if (friendship.To != user) return Error(403, "只有收到申请的人可以处理这条申请");
            if (friendship.Status != "pending") return Error(409, "这条申请已经处理过了");
            var action = body.Text("action");
            if (action is not ("accept" or "reject")) return Error(400, "无效的操作");
            friendship.Status = action == "accept" ? "accepted" : "rejected";
            // Accepting opens a private room for the two.
            if (action == "accept") rooms.Add(friendship.Room = new Room(Guid.NewGuid().ToString("N"), "私聊", [friendship.From, friendship.To]));
            return Results.Json(new { friendship = new { id = friendship.Id, status = friendship.Status } });
        });
        Handle("GET", "/api/social/friends", (user, _, _) => Results.Json(new
        {
            items = friendships.Where(f => f.From == user || f.To == user).Select(f =>
            {
                var other = f.From == user ? f.To : f.From;
                return new { id = f.Id, status = f.Status, note = f.Note, incoming = f.To == user, roomId = f.Room?.Id, profile = new { id = other.Id, name = other.DisplayName } };
            })
        }));

        Handle("POST", "/api/social/messages", (user, body, _) =>
        {
            var room = rooms.FirstOrDefault(r => r.Id == body.Text("roomId"));
            if (room == null || !room.Members.Contains(user)) return Error(403, "你不在这个聊天室中");
            var clientId = body.Text("clientMessageId");
            // A repeated client message id returns the first message instead of a second one.
            var message = messages.FirstOrDefault(m => clientId != "" && m.Author == user && m.ClientMessageId == clientId);
            if (message == null)
            {
                if (string.IsNullOrWhiteSpace(body.Text("text"))) return Error(400, "消息不能为空");
                var reply = messages.FirstOrDefault(m => m.Room == room && m.Id == body.Text("replyTo"));
                messages.Add(message = new Message(Guid.NewGuid().ToString("N"), room, user, clientId, body.Text("text"), body.Text("intent"), reply, DateTimeOffset.Now.ToString("O")));
            }
            return Results.Json(new { submission = new { status = "published" }, message = MessageJson(message) });
        });
        Handle("GET", "/api/social/rooms/{id}/messages", (user, _, context) =>
        {
            var room = rooms.FirstOrDefault(r => r.Id == (string)context.Request.RouteValues["id"]);
            if (room == null || !room.Members.Contains(user)) return Error(403, "你不在这个聊天室中");
            var list = messages.Where(m => m.Room == room).ToList();
            var before = context.Request.Query["before"].ToString();
            if (before != "")
            {
                var index = list.FindIndex(m => m.Id == before);
                if (index < 0) return Error(404, "消息不存在");
                list = list[..index];
            }
            // A page holds the newest 30 messages before the cursor, oldest first.
            return Results.Json(new { room = new { id = room.Id, name = room.Name }, messages = list.TakeLast(30).Select(MessageJson), hasMore = list.Count > 30, canSpeak = true });
        });
        Handle("POST", "/api/social/messages/{id}/action", (user, body, context) =>
        {
            var message = messages.FirstOrDefault(m => m.Id == (string)context.Request.RouteValues["id"] && m.Room.Members.Contains(user));
            if (message == null) return Error(404, "消息不存在");
            if (body.Text("action") != "reaction" || body.Text("reaction") == "") return Error(400, "无效的操作");
            reactions[(message.Id, user.Id)] = body.Text("reaction");
            return Results.Json(new { ok = true });
        });
        Handle("POST", "/api/social/rooms/{id}/read", (user, body, context) =>
        {
            var message = messages.FirstOrDefault(m => m.Room.Id == (string)context.Request.RouteValues["id"] && m.Id == body.Text("lastMessageId") && m.Room.Members.Contains(user));
            if (message == null) return Error(404, "消息不存在");
            reads[(message.Room.Id, user.Id)] = message.Id;
            return Results.Json(new { ok = true });
        });
        return app;
    }

    static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
    static string Text(this JsonNode node, string key) => node?[key]?.ToString() ?? "";
    static bool Flag(this JsonNode node, string key) => node?[key]?.ToString() == "true";

    static string Resource(string name)
    {
        using var reader = new StreamReader(typeof(Server).Assembly.GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }
}
