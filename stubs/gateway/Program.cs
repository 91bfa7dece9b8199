// Stand-in for the 金织 cloud gateway: a minimal API on loopback serving the endpoints that the
// window and NativeTests.Cloud call (sign-in, register and reset by e-mail code, the account,
// the AI explanation, insight and pre-selection, lobbies, stations, friends, rooms and
// notifications), keeping its state in memory, with the fixture accounts of accounts.json and the
// lobby and station of social.json. The mail and the model are stood in for: codes are written
// to the console, and the AI answers are composed from the catalog and the request.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rentatro.Gateway;

/// <summary>
/// Build reads the accounts, catalog and social fixtures from embedded resources and keeps all
/// state in local collections that the route lambdas capture, so that state lasts only as long as
/// the returned application, which Build hands back unstarted for Main to run. Handle reads a POST
/// body as a JSON object, using an empty one when it reads as null, and runs each handler under one
/// shared lock. Sign-in stores a fresh token in the session table and sets it as an HttpOnly,
/// SameSite-strict cookie. Lobbies and station rooms join the room list at startup, and private
/// rooms join it when a friend request is accepted.
/// </summary>
public static class Server
{
    sealed record Account(string Id, string Username, string Email)
    {
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public string NdaAgreedAt, ConsentAt; public bool Onboarded, AiAllowed;
    }
    sealed record Friendship(string Id, Account From, Account To, string Note) { public string Status = "pending"; public Room Room; }
    // A lobby is open to every account, a station's rooms to the station's members, a private
    // room to its two members.
    sealed record Room(string Id, string Name, string Type) { public Account[] Members = []; public Station Station; public bool Lobby; }
    sealed record Station(string Id, string Name, string Description, Room[] Rooms) { public readonly List<Account> Members = []; }
    sealed record Social(Room[] Lobbies, Station[] Stations);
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

        var accounts = JsonSerializer.Deserialize<List<Account>>(Resource("accounts.json"), JsonSerializerOptions.Web)!;
        var catalog = JsonNode.Parse(Resource("catalog.json"))!.AsArray();
        var social = JsonSerializer.Deserialize<Social>(Resource("social.json"), JsonSerializerOptions.Web)!;
        var sessions = new Dictionary<string, Account>();
        var codes = new Dictionary<(string Email, string Purpose), string>();
        var participants = new Dictionary<string, string>();
        var runs = new Dictionary<(string User, string Assessment), string>();
        var friendships = new List<Friendship>();
        var notifications = new List<(Account To, object Item)>();
        var rooms = new List<Room>();
        foreach (var lobby in social.Lobbies) { lobby.Lobby = true; rooms.Add(lobby); }
        foreach (var station in social.Stations) foreach (var room in station.Rooms) { room.Station = station; rooms.Add(room); }
        var messages = new List<Message>();
        var reactions = new Dictionary<(string Message, string User), string>();
        var reads = new Dictionary<(string Room, string User), string>();
        var gate = new object();

        object UserJson(Account a) => new { id = a.Id, username = a.Username, displayName = a.DisplayName, ndaAgreedAt = a.NdaAgreedAt, onboarded = a.Onboarded, aiAllowed = a.AiAllowed };
        // A lobby shows every author under one anonymous name.
        string AuthorName(Message m) => m.Room.Lobby ? "匿名同频者" : m.Author.DisplayName;
        object MessageJson(Message m) => new
        {
            id = m.Id, text = m.Text, createdAt = m.CreatedAt, author = new { name = AuthorName(m) },
            reply = m.Reply == null ? null : new { name = AuthorName(m.Reply), text = m.Reply.Text }
        };
        // The refusal for an account that may not use the room, or null.
        string Refusal(Room room, Account user) =>
            room == null ? "你不在这个聊天室中"
            : room.Lobby ? null
            : room.Station != null ? (room.Station.Members.Contains(user) ? null : "请先加入这个小站")
            : room.Members.Contains(user) ? null : "你不在这个聊天室中";
        // The catalog item and question that a body names; the question is null for an unknown one.
        (JsonNode Item, JsonNode Question) Find(JsonObject body)
        {
            var item = catalog.FirstOrDefault(n => n.Text("id") == body.Text("assessmentId"));
            var questions = item?["questions"]?.AsArray();
            var index = body["questionIndex"]?.GetValue<int>() ?? -1;
            return (item, questions == null || index < 0 || index >= questions.Count ? null : questions[index]);
        }
        IResult SignIn(HttpContext context, Account user)
        {
            var token = Guid.NewGuid().ToString("N");
            sessions[token] = user;
            context.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict });
            return Results.Json(new { user = UserJson(user) });
        }
        bool CodeMatches(JsonObject body, string purpose) => codes.TryGetValue((body.Text("email"), purpose), out var code) && code == body.Text("code");

        // Every endpoint but the open ones (login, send-code, register, reset) and logout needs a
        // live session, and the account header, when sent, must name that session's user.
        void Handle(string method, string path, Func<Account, JsonObject, HttpContext, IResult> handler, bool open = false) =>
            app.MapMethods(path, [method], async (HttpContext context) =>
            {
                var body = method == "POST" ? await context.Request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject() : new JsonObject();
                lock (gate)
                {
                    if (open) return handler(null, body, context);
                    if (!sessions.TryGetValue(context.Request.Cookies[SessionCookie] ?? "", out var user)) return Error(401, "请先登录云端账号");
                    var header = context.Request.Headers["X-Rentatro-Account"].ToString();
                    if (header != "" && header != user.Id) return Error(403, "账号与登录会话不一致");
                    return handler(user, body, context);
                }
            });

        Handle("POST", "/api/auth/login", (_, body, context) =>
        {
            var user = accounts.FirstOrDefault(a => a.Username == body.Text("username") && a.Password == body.Text("password"));
            return user == null ? Error(401, "用户名或密码错误") : SignIn(context, user);
        }, open: true);
        // The console stands in for the mail that carries the code.
        Handle("POST", "/api/auth/send-code", (_, body, _) =>
        {
            var email = body.Text("email"); var purpose = body.Text("purpose");
            if (!email.Contains('@') || purpose is not ("register" or "reset")) return Error(400, "请填写有效的邮箱");
            if (purpose == "reset" && !accounts.Any(a => a.Email == email)) return Error(404, "这个邮箱没有注册账号");
            var code = codes[(email, purpose)] = Random.Shared.Next(1_000_000).ToString("D6");
            Console.WriteLine($"验证码 · {purpose} · {email}：{code}");
            return Results.Json(new { ok = true });
        }, open: true);
        Handle("POST", "/api/auth/register", (_, body, context) =>
        {
            if (!CodeMatches(body, "register")) return Error(400, "验证码无效或已过期");
            var username = body.Text("username").Trim();
            if (username == "") return Error(400, "请填写用户名");
            if (accounts.Any(a => a.Username == username)) return Error(409, "这个用户名已被使用");
            if (body.Text("password").Length < 8) return Error(400, "密码至少 8 位");
            codes.Remove((body.Text("email"), "register"));
            var user = new Account("u-" + Guid.NewGuid().ToString("N")[..12], username, body.Text("email"))
            { DisplayName = body.Text("displayName").Trim() is { Length: > 0 } name ? name : username, Password = body.Text("password") };
            accounts.Add(user);
            return SignIn(context, user);
        }, open: true);
        Handle("POST", "/api/auth/reset-password", (_, body, context) =>
        {
            if (!CodeMatches(body, "reset")) return Error(400, "验证码无效或已过期");
            if (body.Text("password").Length < 8) return Error(400, "密码至少 8 位");
            codes.Remove((body.Text("email"), "reset"));
            var user = accounts.First(a => a.Email == body.Text("email"));
            user.Password = body.Text("password");
            return SignIn(context, user);
        }, open: true);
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
        Handle("POST", "/api/account/profile", (user, body, _) =>
        {
            var name = body.Text("displayName").Trim();
            if (name.Length is < 1 or > 20) return Error(400, "公开名字需要 1 到 20 个字");
            user.DisplayName = name;
            return Results.Json(new { user = UserJson(user) });
        });
        Handle("POST", "/api/account/ai-preference", (user, body, _) =>
        {
            user.AiAllowed = body.Flag("allowed");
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
            var (item, question) = Find(body);
            if (question == null) return Error(400, "找不到这道题");
            var window = item.Text("timeWindow") is { Length: > 0 } time ? "请回想" + time + "的情况" : "请按平时的自己";
            return Results.Json(new { explanation = $"第 {body["questionIndex"]!.GetValue<int>() + 1} 题：{question.Text("text")}\n{window}，选出最贴近的一项。" });
        });
        // Stands in for the model: the insight is composed from the item, its time window and the total.
        Handle("POST", "/api/result-insight", (_, body, _) =>
        {
            var (item, _) = Find(body);
            if (item == null) return Error(400, "找不到这份测评");
            var window = item.Text("timeWindow") is { Length: > 0 } time ? time : "最近";
            return Results.Json(new { insight = $"{item.Text("name")}的总分是 {body["summary"].Text("total")}，反映的是{window}的自评情况。分数会随状态变化，不构成诊断；如果困扰持续或加重，可以和专业人员聊聊。" });
        });
        // One participant per account and one run per account and item.
        Handle("POST", "/api/participants/resume", (user, body, _) =>
        {
            var participant = participants.TryGetValue(user.Id, out var id) ? id : participants[user.Id] = Guid.NewGuid().ToString("N");
            var key = (user.Id, body.Text("assessmentId"));
            var run = runs.TryGetValue(key, out var existing) ? existing : runs[key] = Guid.NewGuid().ToString("N");
            return Results.Json(new { participantId = participant, runId = run });
        });
        // Stands in for the model: the option chosen most often so far, ties to the lower index.
        Handle("POST", "/api/predict", (user, body, _) =>
        {
            if (!user.AiAllowed) return Error(403, "请先允许 AI 辅助");
            var (_, question) = Find(body);
            if (question == null) return Error(400, "找不到这道题");
            if (!participants.TryGetValue(user.Id, out var participant) || participant != body.Text("participantId")
                || !runs.TryGetValue((user.Id, body.Text("assessmentId")), out var run) || run != body.Text("runId")) return Error(400, "作答记录无效，请重新开始");
            var given = (body["answers"] as JsonArray ?? []).Where(a => a != null).Select(a => a.GetValue<int>()).ToList();
            int? option = given.Count == 0 ? null : Math.Min(given.GroupBy(a => a).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key, question["options"]!.AsArray().Count - 1);
            return Results.Json(new { optionIndex = option });
        });

        Handle("GET", "/api/social/overview", (user, _, _) => Results.Json(new
        {
            profile = new { id = user.Id, name = user.DisplayName, consentAt = user.ConsentAt },
            lobbies = social.Lobbies.Select(l => new { id = l.Id, name = l.Name }),
            stations = social.Stations.Select(s => new
            {
                id = s.Id, name = s.Name, description = s.Description, joined = s.Members.Contains(user),
                rooms = s.Rooms.Select(r => new { id = r.Id, name = r.Name, type = r.Type })
            })
        }));
        Handle("POST", "/api/social/stations/{id}/join", (user, _, context) =>
        {
            var station = social.Stations.FirstOrDefault(s => s.Id == (string)context.Request.RouteValues["id"]);
            if (station == null) return Error(404, "小站不存在");
            if (!station.Members.Contains(user)) station.Members.Add(user);
            return Results.Json(new { ok = true });
        });

        // "username" carries the target's profile id, as the window sends it.
        Handle("POST", "/api/social/friends/request", (user, body, _) =>
        {
            var target = accounts.FirstOrDefault(a => a.Id == body.Text("username"));
            if (target == null) return Error(404, "找不到这位用户");
            var friendship = new Friendship(Guid.NewGuid().ToString("N"), user, target, body.Text("note"));
            friendships.Add(friendship);
            notifications.Add((target, new { type = "friend-request", title = "新的好友申请", text = user.DisplayName + "：" + friendship.Note, roomId = (string)null }));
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
            if (action == "accept")
            {
                rooms.Add(friendship.Room = new Room(Guid.NewGuid().ToString("N"), "私聊", "text") { Members = [friendship.From, friendship.To] });
                notifications.Add((friendship.From, new { type = "friend-accepted", title = "好友申请已通过", text = user.DisplayName + " 接受了你的好友申请", roomId = friendship.Room.Id }));
            }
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
        Handle("GET", "/api/social/friends/search", (user, _, context) =>
        {
            var name = context.Request.Query["name"].ToString();
            if (name.Length < 2) return Error(400, "请至少输入两个字");
            return Results.Json(new { profiles = accounts.Where(a => a != user && a.DisplayName.Contains(name)).Select(a => new { id = a.Id, name = a.DisplayName }) });
        });
        // Newest first.
        Handle("GET", "/api/social/notifications", (user, _, _) => Results.Json(new { items = notifications.Where(n => n.To == user).Select(n => n.Item).Reverse() }));

        Handle("POST", "/api/social/messages", (user, body, _) =>
        {
            var room = rooms.FirstOrDefault(r => r.Id == body.Text("roomId"));
            if (Refusal(room, user) is { } refusal) return Error(403, refusal);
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
            if (Refusal(room, user) is { } refusal) return Error(403, refusal);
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
            var message = messages.FirstOrDefault(m => m.Id == (string)context.Request.RouteValues["id"] && Refusal(m.Room, user) == null);
            if (message == null) return Error(404, "消息不存在");
            if (body.Text("action") != "reaction" || body.Text("reaction") == "") return Error(400, "无效的操作");
            reactions[(message.Id, user.Id)] = body.Text("reaction");
            return Results.Json(new { ok = true });
        });
        Handle("POST", "/api/social/rooms/{id}/read", (user, body, context) =>
        {
            var message = messages.FirstOrDefault(m => m.Room.Id == (string)context.Request.RouteValues["id"] && m.Id == body.Text("lastMessageId") && Refusal(m.Room, user) == null);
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
