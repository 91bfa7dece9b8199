/*
 * Builds the whole desktop window in code. A left navigation column switches sections, and each
 * section clears the shared body panel and draws itself. Questionnaires come from LocalCore, are
 * answered in memory through answers and questionIndex, are scored by core.Score, and can be saved
 * through LocalStore under keys that carry sessionScope. CloudClient serves login, AI help and the
 * chat rooms. Async handlers capture pageEpoch or roomEpoch before awaiting and drop their result
 * if that counter moved, so a late response is not drawn into a page the user has left; a
 * five-second timer polls the open chat room.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Rentatro.Native;

/// <summary>
/// Every page is rebuilt from scratch into body on each change, so what a page shows depends on the
/// fields below rather than on controls that survive between pages.
/// </summary>
public class MainWindow : System.Windows.Window
{
    readonly LocalCore core = new LocalCore();
    /// <summary>
    /// The data directory comes from an environment variable that may be unset, in which case
    /// LocalStore receives null.
    /// </summary>
    readonly LocalStore store = new LocalStore(Environment.GetEnvironmentVariable("RENTATRO_NATIVE_DATA_DIRECTORY"));
    /// <summary>
    /// A gateway address is used only when the environment variable is non-empty; otherwise
    /// CloudClient receives null.
    /// </summary>
    readonly CloudClient cloud = new CloudClient(Environment.GetEnvironmentVariable("RENTATRO_NATIVE_GATEWAY") is { Length: > 0 } gateway ? new Uri(gateway) : null);
    readonly System.Windows.Controls.StackPanel body = new System.Windows.Controls.StackPanel();
    readonly System.Windows.Controls.TextBlock status = new System.Windows.Controls.TextBlock();
    readonly System.Windows.Controls.ScrollViewer scroll;
    readonly System.Windows.Controls.TextBlock heading = new System.Windows.Controls.TextBlock();
    readonly System.Windows.Controls.Grid outer = new System.Windows.Controls.Grid();
    readonly System.Windows.Controls.StackPanel navigation = new System.Windows.Controls.StackPanel();
    /// <summary>
    /// Polls the open chat room every five seconds. OpenRoom starts it, and it is stopped on every
    /// page change and when the window closes.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
    JsonObject prefs;
    /// <summary>
    /// The questionnaire JSON in progress or last opened.
    /// </summary>
    JsonNode current;
    JsonNode report;
    /// <summary>
    /// One entry per question, holding the chosen option index or -1 while unanswered; Begin and
    /// draft restore replace the whole array.
    /// </summary>
    int[] answers = Array.Empty<int>();
    int questionIndex;
    /// <summary>
    /// True whenever no questionnaire is in progress, so CanLeave and the answering shortcuts treat
    /// the window as idle at start.
    /// </summary>
    bool finished = true;
    bool saved;
    string section = "explore";
    /// <summary>
    /// Prefix for every draft, chat draft and history key, which keeps the guest's records apart
    /// from each signed-in account's.
    /// </summary>
    string sessionScope = "local";   // local | account id
    /// <summary>
    /// Set once AI preselection has filled an answer in this run; it is stored with drafts and adds
    /// a note to the scored report.
    /// </summary>
    bool aiEnabled;
    /// <summary>
    /// Only the catalog page sets it, so Ctrl+F can focus it; Navigate clears it.
    /// </summary>
    System.Windows.Controls.TextBox search;
    /// <summary>
    /// Incremented on every page change, question move and new test. Async work captures it before
    /// awaiting and discards its result when the value no longer matches.
    /// </summary>
    int pageEpoch;

    const string AiNotice = "AI 是可选辅助，可能误解题意或预测错误。题意解释会发送题目、选项与回顾范围；结果解读会发送量表名称和汇总分数。预选会将本次已确认答案与下一题发送到金织服务器，由服务器选取相关答案转交模型服务商（硅基流动等）。这些请求需要联网，不能称为数据不出本机。AI 不会自动提交答案；请以自己的真实感受为准。";

    string roomId;
    System.Windows.Controls.StackPanel messages;
    System.Windows.Controls.TextBox composer;
    string replyTo;
    /// <summary>
    /// Id of the oldest loaded message, used as the before cursor when paging back; an empty value
    /// means there is nothing more to request.
    /// </summary>
    string oldestMessage;
    System.Windows.Controls.TextBlock replyLabel;
    System.Windows.Controls.ComboBox intent;
    /// <summary>
    /// Serialized JSON of the last message list drawn, so a poll that returns the same list does
    /// not rebuild the room.
    /// </summary>
    string lastMessages;
    /// <summary>
    /// Room counterpart of pageEpoch, bumped whenever a room is opened or left.
    /// </summary>
    int roomEpoch;
    /// <summary>
    /// Idempotency pair for SendMessage: the id stays the same while a send with the same text is
    /// retried, and both are cleared once a call returns.
    /// </summary>
    string pendingMessageId, pendingMessageText;
    /// <summary>
    /// Keeps the timer and the refresh button from running two polls at once.
    /// </summary>
    bool refreshing;

    public MainWindow()
    {
        SetResourceReference(StyleProperty, typeof(System.Windows.Window));
        Title = "金织 · 本地版";
        Width = 1280; Height = 860; MinWidth = 900; MinHeight = 640;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        // Settings are read before ApplyTheme and before any page renders, because both the
        // palette and FontSize come from them; a missing or non-object entry falls back to an
        // empty object.
        prefs = store.Read("settings") as JsonObject ?? new JsonObject();
        outer.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(192) });
        outer.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        navigation.Margin = new System.Windows.Thickness(16, 24, 12, 16);
        outer.Children.Add(navigation);
        navigation.Children.Add(Text("∞ 金织", 30));
        navigation.Children.Add(Note("WINDOWS 本地版 · 3.2"));
        // Each navigation button gets the automation id nav- plus its key, which Navigate later
        // compares to highlight the active section.
        foreach (var (label, key) in new[] { ("✧  金织探索", "explore"), ("✳  金织心绪", "xinxu"), ("◌  金织同频", "social"), ("▤  本地历史", "history"), ("◎  云端账号", "account"), ("⚙  桌面设置", "settings") })
            navigation.Children.Add(Button(label, () => Navigate(key), "nav-" + key));
        navigation.Children.Add(Note("测评在本机完成\nAI 与同频按需联网\n\n你的感受，由你作答。"));

        var main = new System.Windows.Controls.Grid();
        main.Margin = new System.Windows.Thickness(24, 20, 32, 16);
        main.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        main.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        main.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        System.Windows.Controls.Grid.SetColumn(main, 1);
        outer.Children.Add(main);

        heading.FontSize = 24; heading.FontWeight = System.Windows.FontWeights.SemiBold;
        heading.Margin = new System.Windows.Thickness(0, 0, 0, 16);
        main.Children.Add(heading);
        scroll = new System.Windows.Controls.ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            Padding = new System.Windows.Thickness(0, 0, 12, 0)
        };
        System.Windows.Controls.Grid.SetRow(scroll, 1); main.Children.Add(scroll);
        status.Text = "本地就绪 · 不需要登录即可测评"; status.FontSize = 12;
        status.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
        System.Windows.Controls.Grid.SetRow(status, 2); main.Children.Add(status);

        Content = outer;
        // ApplyTheme must run before the first Navigate, since Navigate and Card look up the Page
        // and Card brushes that it installs.
        ApplyTheme();
        Navigate("explore");
        PreviewKeyDown += Keys;
        // Closing asks the same questions as leaving a page and cancels the close if the user
        // declines.
        Closing += (_, e) => { if (!CanLeave()) e.Cancel = true; };
        Closed += (_, _) => { refresh.Stop(); cloud.Dispose(); };
        // The tick polls only while the chat section has an open room and no earlier poll is still
        // running, so a tick that arrives after navigation does nothing.
        refresh.Tick += async (_, _) => { if (section == "social" && roomId != null && !refreshing) await RefreshMessages(); };
    }

    /// <summary>
    /// Text goes through Data.Clean. A size of 16 maps to the window's FontSize, so default-size
    /// text follows the font setting while explicit sizes such as 14 or 24 stay fixed; passing 16
    /// explicitly behaves the same as leaving it out.
    /// </summary>
    System.Windows.Controls.TextBlock Text(string value, double size = 16) => new System.Windows.Controls.TextBlock { Text = Data.Clean(value), FontSize = size == 16 ? FontSize : size };
    System.Windows.Controls.TextBlock Note(string value)
    {
        var text = Text(value, 14);
        text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
        return text;
    }
    /// <summary>
    /// Wraps a synchronous action so that any exception it throws is shown in the status bar
    /// instead of escaping the click handler.
    /// </summary>
    System.Windows.Controls.Button Button(string label, Action action, string id = null)
    {
        var button = new System.Windows.Controls.Button { Content = label };
        if (id != null) System.Windows.Automation.AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { Error(ex); } };
        return button;
    }
    /// <summary>
    /// The button stays disabled while its task runs, which blocks repeated clicks during a network
    /// call, and finally enables it again whatever the outcome.
    /// </summary>
    System.Windows.Controls.Button AsyncButton(string label, Func<System.Threading.Tasks.Task> action, string id = null)
    {
        var button = new System.Windows.Controls.Button { Content = label };
        if (id != null) System.Windows.Automation.AutomationProperties.SetAutomationId(button, id);
        button.Click += async (_, _) => { button.IsEnabled = false; try { await action(); } catch (Exception ex) { Error(ex); } finally { button.IsEnabled = true; } };
        return button;
    }
    /// <summary>
    /// Adds a muted label and a length-limited text box to parent, and returns the box so the
    /// caller can read it later.
    /// </summary>
    System.Windows.Controls.TextBox Input(System.Windows.Controls.Panel parent, string label, string id, string value = "", int max = 100)
    {
        parent.Children.Add(Note(label)); var text = new System.Windows.Controls.TextBox { Text = value, MaxLength = max };
        System.Windows.Automation.AutomationProperties.SetAutomationId(text, id);
        parent.Children.Add(text); return text;
    }
    /// <summary>
    /// Card colours are fetched with FindResource when the card is created, so existing cards keep
    /// their brushes after a theme change until the page is rebuilt.
    /// </summary>
    System.Windows.Controls.Border Card(System.Windows.UIElement child)
    {
        var border = new System.Windows.Controls.Border { Background = FindResource("Card") as System.Windows.Media.Brush, BorderBrush = FindResource("Line") as System.Windows.Media.Brush, BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(12), Padding = new System.Windows.Thickness(24), Margin = new System.Windows.Thickness(0, 0, 0, 16) };
        border.Child = child; return border;
    }
    System.Windows.Controls.WrapPanel Row(params System.Windows.UIElement[] children)
    {
        var panel = new System.Windows.Controls.WrapPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
    /// <summary>
    /// A TaskCanceledException, which HttpClient raises on timeout, is reported as a connection
    /// timeout; any other error shows its own message.
    /// </summary>
    void Error(Exception ex)
    {
        status.Text = "操作未完成 · " + (ex is TaskCanceledException ? "连接超时，可继续使用本地测评。" : ex.Message);
    }
    /// <summary>
    /// Both prompts default to No. An unfinished test is checked first, then unsent text in an open
    /// chat room; returning true lets the caller discard both.
    /// </summary>
    bool CanLeave()
    {
        if (!finished && System.Windows.MessageBox.Show(this, "当前回答尚未保存。选择“否”继续答题，或先使用“保存答题草稿”。\n是否放弃未保存的回答？",
            "离开本次测评", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return false;
        if (roomId != null && !string.IsNullOrWhiteSpace(composer?.Text) && System.Windows.MessageBox.Show(this,
            "聊天输入框里还有未发送的内容。是否放弃这段草稿？可先取消并保存加密草稿。",
            "离开聊天室", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return false;
        return true;
    }

    void Navigate(string key)
    {
        if (!CanLeave()) return;
        // Once the user has agreed, the in-memory test is abandoned; marking it finished also
        // turns off the answering shortcuts and further leave prompts.
        finished = true;
        // Leaving also closes any room and bumps both epochs, so pending chat polls and page
        // requests drop their results.
        roomId = null; roomEpoch++; refresh.Stop(); section = key; pageEpoch++; body.Children.Clear(); scroll.ScrollToTop(); search = null;
        // The button whose automation id matches nav- plus the key gets the Page brush; all others
        // get the Card brush.
        foreach (var button in navigation.Children.OfType<System.Windows.Controls.Button>())
            button.Background = FindResource(System.Windows.Automation.AutomationProperties.GetAutomationId(button) == "nav-" + key ? "Page" : "Card") as System.Windows.Media.Brush;
        // Any key not listed, in practice social, falls to the last heading.
        heading.Text = key switch {
            "explore" => "金织探索 / 认识自己的更多可能",
            "xinxu" => "金织心绪 / 温柔地了解此刻",
            "history" => "本地历史 / 留下愿意收藏的片刻",
            "account" => "云端账号 / 按需连接",
            "settings" => "桌面设置 / 让金织更合你的习惯",
            _ => "金织同频 / 接上彼此的频率"
        };
        // explore and xinxu share Catalog, which reads section to choose which questionnaires to
        // list.
        if (key is "explore" or "xinxu") Catalog(); else if (key == "history") History(); else if (key == "settings") Settings(); else if (key == "account") Account(); else if (key == "social") Social();
    }

    void Catalog()
    {
        body.Children.Add(Text(section == "xinxu" ? "给此刻，一个安放的地方。" : "从好奇开始，慢慢认识自己。", 30));
        body.Children.Add(Note("题库、计分与基础报告均在本机运行。无需联网，也无需先注册。"));
        search = Input(body, "搜索测评名称、编号或介绍", "catalog-search");
        var filter = new System.Windows.Controls.ComboBox { ItemsSource = new[] { "全部长度", "短问卷 · 20 题及以下", "长问卷 · 21 题及以上" }, SelectedIndex = 0 };
        body.Children.Add(filter);
        var list = new System.Windows.Controls.StackPanel(); body.Children.Add(list);
        search.TextChanged += (_, _) => Render(); filter.SelectionChanged += (_, _) => Render();
        Render();
        // A local function that runs again on every keystroke and filter change, rebuilding the
        // list from core.Catalog each time rather than hiding cards.
        void Render()
        {
            list.Children.Clear();
            string query = search.Text.Trim();
            // The first filter keeps professional entries only on the xinxu page and all other
            // entries on explore. The second matches the query case-insensitively anywhere in the
            // joined name, full name, code and description, so an empty query matches everything.
            // The third applies the length choice: index 1 keeps 20 questions or fewer and index 2
            // keeps more, so a 20-question test appears only under the short option.
            var items = core.Catalog.Where(n => n != null && (Data.Text(n, "kind", "") == "professional") == (section == "xinxu"))
                .Where(n => (Data.Text(n, "name", "") + Data.Text(n, "fullName", "") + Data.Text(n, "code", "") + Data.Text(n, "description", "")).Contains(query, StringComparison.OrdinalIgnoreCase))
                .Where(n => filter.SelectedIndex == 0 || (Data.Array(n, "questions").Count <= 20) == (filter.SelectedIndex == 1)).ToList();
            list.Children.Add(Note(items.Count + " 份本地测评 · 不用分数定义自己"));
            foreach (var item in items)
            {
                var stack = new System.Windows.Controls.StackPanel();
                stack.Children.Add(Note(Data.Text(item, "code") + "  ·  " + Data.Array(item, "questions").Count + " 题  ·  " + Data.Text(item, "duration")));
                stack.Children.Add(Text(Data.Text(item, "name"), 24)); stack.Children.Add(Text(Data.Text(item, "description"), 16));
                stack.Children.Add(Button("了解并开始 →", () => Intro(item), "start-" + Data.Text(item, "id")));
                list.Children.Add(Card(stack));
            }
        }
    }

    /// <summary>
    /// Shows the instructions, source and licence before any answering starts, and offers to resume
    /// when a draft exists for this scope and questionnaire id.
    /// </summary>
    void Intro(JsonNode item)
    {
        current = item; body.Children.Clear(); scroll.ScrollToTop();
        body.Children.Add(Text(Data.Text(item, "name"), 30));
        body.Children.Add(Note(Data.Text(item, "fullName") + " · " + Data.Array(item, "questions").Count + " 题"));
        body.Children.Add(Text(Data.Text(item, "instruction")));
        if (Data.Text(item, "timeWindow") != "") body.Children.Add(Text("回顾范围：" + Data.Text(item, "timeWindow")));
        if (Data.Text(item, "eligibility") != "") body.Children.Add(Text(Data.Text(item, "eligibility")));
        body.Children.Add(Note(Data.Text(item, "versionNote")));
        body.Children.Add(Text("这是一份自我了解或评定练习记录，不能代替专业访谈，也不构成诊断或判定依据。回答暂存于内存；仅在主动保存草稿时加密保存在本机，收藏报告不保存逐题答案。"));
        body.Children.Add(Note("来源：" + Data.Text(item, "sourceName") + "\n" + Data.Text(item, "sourceUrl") + "\n" + Data.Text(item, "license")));
        body.Children.Add(Button("我已了解，开始本地测评", () => Begin(item), "confirm-start"));
        var draft = store.Read("draft:" + sessionScope + ":" + Data.Text(item, "id"));
        if (draft != null) body.Children.Add(Button("恢复这份测评的加密草稿", () =>
        {
            // The draft is accepted only if its fingerprint matches the current question list, it
            // has one answer per question, and every answer is -1 or a valid option index for its
            // question. Otherwise an IOException reaches the button's error handler and the status
            // bar.
            var restored = Data.Array(draft, "answers").Select(n => n.GetValue<int>()).ToArray();
            if (Data.Text(draft, "fingerprint") != Fingerprint(item) || restored.Length != Data.Array(item, "questions").Count ||
                !restored.Select((v, i) => v >= -1 && v < Data.Array(Data.Array(item, "questions")[i], "options").Count).All(v => v)) throw new IOException("草稿与当前题库版本不一致，请重新开始。");
            // Begin resets the state and draws question one; the restored answers, AI flag and
            // position then replace that state, and the saved index is clamped into the question
            // range before the page is drawn again.
            Begin(item); answers = restored; aiEnabled = Data.Flag(draft, "aiUsed"); questionIndex = Math.Clamp(draft["index"].GetValue<int>(), 0, answers.Length - 1); Question();
        }, "resume-draft"));
    }

    /// <summary>
    /// Starts a fresh run with every answer at -1, the first question, no report, nothing saved and
    /// no AI; bumping pageEpoch drops any late AI response from an earlier run.
    /// </summary>
    void Begin(JsonNode item)
    {
        current = item; answers = Enumerable.Repeat(-1, Data.Array(item, "questions").Count).ToArray(); questionIndex = 0;
        finished = false; report = null; saved = false; aiEnabled = false; pageEpoch++; Question();
    }

    /// <summary>
    /// Redraws the whole question page from current, questionIndex and answers; every answer change
    /// calls it again instead of updating controls in place.
    /// </summary>
    void Question()
    {
        body.Children.Clear(); scroll.ScrollToTop();
        var item = current; var q = Data.Array(item, "questions")[questionIndex];
        body.Children.Add(Note(Data.Text(item, "name") + "  /  本机答题"));
        body.Children.Add(Text($"第 {questionIndex + 1} 题 / 共 {answers.Length} 题", 24));
        // Progress counts answered questions, not the position, so stepping back does not shrink
        // the bar.
        body.Children.Add(new System.Windows.Controls.ProgressBar { Minimum = 0, Maximum = answers.Length, Value = answers.Count(v => v >= 0), Height = 6, Margin = new System.Windows.Thickness(0, 0, 0, 24) });
        body.Children.Add(Text(Data.Text(item, "instruction")));
        body.Children.Add(Text(Data.Text(q, "text"), 30));
        body.Children.Add(AsyncButton("？", async () =>
        {
            // Without an account, the help button only shows the local instruction and recall
            // window.
            if (cloud.User == null) { System.Windows.MessageBox.Show(this, "这份题目的回顾范围和说明：\n\n" + Data.Text(item, "instruction") + "\n" + Data.Text(item, "timeWindow") + "\n\nAI 题意解释需要先连接云端账号。", "题意说明"); return; }
            if (!ConsentAi("question")) return;
            // The index and epoch are captured so that an explanation arriving after the user has
            // moved to another question is dropped.
            int epoch = pageEpoch, index = questionIndex;
            var result = await cloud.Call("/api/explain", new { assessmentId = Data.Text(item, "id"), questionIndex = index, mode = "question" });
            if (epoch != pageEpoch || questionIndex != index) return;
            System.Windows.MessageBox.Show(this, Data.Text(result, "explanation"), "题意解释 · AI 生成");
        }, "question-help"));
        var options = Data.Array(q, "options");
        for (var i = 0; i < options.Count; i++)
        {
            var index = i;
            // Clicking an option records it and redraws to highlight the choice; it does not
            // advance, which is left to Enter or the next button.
            var button = Button(i + 1 + ".  " + options[i], () => { answers[questionIndex] = index; Question(); }, "option-" + i);
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            if (answers[questionIndex] == i) { button.Background = FindResource("Page") as System.Windows.Media.Brush; button.BorderBrush = FindResource("Accent") as System.Windows.Media.Brush; button.BorderThickness = new System.Windows.Thickness(2); }
            body.Children.Add(button);
        }
        body.Children.Add(Note(answers[questionIndex] < 0 ? "按数字键选择，按 Enter 继续；AI 不会自动提交答案。" : "已选择，可随时修改。按 Enter 继续。"));
        // Moving back also bumps pageEpoch, so a pending help or preselection response for the
        // question just left is ignored.
        var previous = Button("← 上一题", () => { questionIndex--; pageEpoch++; Question(); }, "previous"); previous.IsEnabled = questionIndex > 0;
        // Stays disabled until this question has an answer; on the last question it leads to the
        // report.
        var next = Button(questionIndex == answers.Length - 1 ? "查看本地报告 →" : "下一题 →", Next, "next"); next.IsEnabled = answers[questionIndex] >= 0;
        body.Children.Add(Row(previous, next, Button("保存答题草稿", SaveDraft, "save-draft")));
        // AI preselection is offered only for questionnaires flagged deep or longForm that are not
        // marked as evaluation practice or as excluding prediction.
        if ((Data.Flag(item, "deep") || Data.Flag(item, "longForm")) && !Data.Flag(item, "evaluationPractice") && !Data.Flag(item, "noAiPrediction"))
            body.Children.Add(AsyncButton("AI 辅助预选 · 联网", Predict, "predict"));
    }

    /// <summary>
    /// Advances one question, or scores the run once the last question is answered.
    /// </summary>
    void Next()
    {
        if (current == null || answers[questionIndex] < 0) return;
        var id = Data.Text(current, "id");
        // For three questionnaire ids, choosing the first option on question one fills the
        // following answers with 0 and jumps ahead. For audit, auto is 8: indices 1 to 7 become 0,
        // questionIndex becomes 7, and the step below moves on to index 8 if it exists. For
        // auditc, indices 1 and 2 become 0. For pcptsd5, auto is the question count, so every
        // answer becomes 0 and scoring follows at once.
        if (questionIndex == 0 && answers[0] == 0 && id is "pcptsd5" or "audit" or "auditc")
        {
            int auto = id == "audit" ? 8 : id == "auditc" ? 3 : answers.Length;
            Array.Fill(answers, 0, 1, auto - 1); questionIndex = auto - 1;
        }
        if (questionIndex < answers.Length - 1) { questionIndex++; pageEpoch++; Question(); return; }
        // Scoring marks the run finished, so leaving no longer prompts; a run that used AI has a
        // note appended to the result description.
        report = core.Score(id, answers); finished = true; if (aiEnabled) report["description"] = Data.Text(report, "description") + " 本次有 AI 参与预选，仅作为辅助探索记录。";
        pageEpoch++; ShowReport(current, report);
    }
    /// <summary>
    /// SHA-256 of the serialized question list, as hex. Any change to the questions, their options
    /// or their order gives a different value, and older drafts then refuse to load.
    /// </summary>
    static string Fingerprint(JsonNode item) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        Encoding.UTF8.GetBytes(Data.Array(item, "questions").ToJsonString())));

    /// <summary>
    /// Stores the position, all answers, the current time in round-trip format, the fingerprint and
    /// the AI flag under a key built from scope and questionnaire id, replacing any earlier draft
    /// for that pair.
    /// </summary>
    void SaveDraft()
    {
        if (current == null) return;
        store.Write("draft:" + sessionScope + ":" + Data.Text(current, "id"), new JsonObject
        {
            ["index"] = questionIndex,
            ["answers"] = new JsonArray(answers.Select(v => JsonValue.Create(v)).ToArray()),
            ["at"] = DateTimeOffset.Now.ToString("O"),
            ["fingerprint"] = Fingerprint(current),
            ["aiUsed"] = aiEnabled
        });
        status.Text = "答题草稿已用当前 Windows 用户密钥加密保存。";
    }

    /// <summary>
    /// Draws a scored result. It is used after finishing, after saving and from history; in the
    /// history case fromHistory puts an empty placeholder where the save button would be.
    /// </summary>
    void ShowReport(JsonNode item, JsonNode result, bool fromHistory = false)
    {
        body.Children.Clear(); scroll.ScrollToTop();
        body.Children.Add(Note(Data.Text(item, "name") + " · 本地规则报告"));
        body.Children.Add(Text(Data.Text(result, "title"), 30));
        body.Children.Add(Text(Data.Text(result, "score"), 34)); body.Children.Add(Note(Data.Text(result, "scoreLabel")));
        var meaning = result["meaning"]; var meaningStack = new System.Windows.Controls.StackPanel();
        meaningStack.Children.Add(Text("这份结果怎么读", 24));
        meaningStack.Children.Add(Text(Data.Text(meaning, "summary"), 16)); meaningStack.Children.Add(Text(Data.Text(meaning, "score"), 16)); meaningStack.Children.Add(Note(Data.Text(meaning, "cue")));
        body.Children.Add(Card(meaningStack));
        if (Data.Text(result, "alert") != "") body.Children.Add(Text(Data.Text(result, "alert")));
        body.Children.Add(Text(Data.Text(result, "description")));
        if (Data.Array(result, "breakdown").Count > 0)
        {
            body.Children.Add(Text(Data.Text(result, "breakdownTitle", "分别看看这些维度"), 24));
            body.Children.Add(Note(Data.Text(result, "breakdownNote")));
            foreach (var dim in Data.Array(result, "breakdown"))
            {
                // The range is shown only when the dimension has a min entry, giving for example
                // "label · 7 (0–12)".
                body.Children.Add(Text(Data.Text(dim, "label") + "  ·  " + Data.Text(dim, "value") + (dim?["min"] == null ? "" : $"  （{Data.Text(dim, "min")}–{Data.Text(dim, "max")}）")));
                if (Data.Text(dim, "description") != "") body.Children.Add(Note(Data.Text(dim, "description")));
            }
        }
        // Each detail must be an array of at least two elements, a heading and a body; entries of
        // any other shape are skipped.
        foreach (var detail in Data.Array(result, "details")) if (detail is JsonArray row && row.Count >= 2) { body.Children.Add(Text(row[0].ToString(), 24)); body.Children.Add(Text(row[1].ToString())); }
        body.Children.Add(Text("提示与建议", 24)); body.Children.Add(Text(Data.Text(result, "advice")));
        body.Children.Add(Note("一次测评是当下的快照，不是给你贴上的标签。结果不构成诊断、用药或治疗建议。"));
        var save = Button(saved ? "本次报告已收藏" : "收藏到本地历史", () =>
        {
            if (saved) return;
            // SaveReport receives 50 when the signed-in user's pro object is active and 20
            // otherwise.
            bool professional = Data.Flag(cloud.User?["pro"], "active");
            // Only the compact report is stored. The questionIndex/answers draft used
            // for resume is deleted after save, so completing a test does not leave
            // an encrypted per-question answer record on disk.
            store.SaveReport(sessionScope, item, result, professional ? 50 : 20);
            // After saving, the page is redrawn so the button shows the saved label and stays
            // disabled.
            saved = true; store.Delete("draft:" + sessionScope + ":" + Data.Text(item, "id")); status.Text = "已加密收藏汇总报告，未保存逐题答案。"; ShowReport(item, result);
        }, "save-report"); save.IsEnabled = !saved;
        // The back button returns to the section that matches the questionnaire's kind.
        body.Children.Add(Row(fromHistory ? new System.Windows.Controls.TextBlock() : save, Button("导出可读报告", () => Export(item, result), "export-report"), Button("返回测评", () => Navigate(Data.Text(item, "kind") == "professional" ? "xinxu" : "explore"))));
        // AI insight is offered only for professional questionnaires that are not flagged to
        // exclude it or marked as evaluation practice.
        if (Data.Text(item, "kind") == "professional" && !Data.Flag(item, "noAiInsight") && !Data.Flag(item, "evaluationPractice")) body.Children.Add(AsyncButton("AI 补充解读 · 联网", async () =>
        {
            if (!RequireLogin() || !ConsentAi("result")) return;
            int epoch = pageEpoch;
            // Only a summary is sent: the result's aggregate if present, else the breakdown values
            // in order, else a total parsed from the text before the first slash of the score. A
            // score of "12/27" gives 12, and text that does not parse gives 0.
            var summary = result["aggregate"] ?? (Data.Array(result, "breakdown").Count > 0
                ? new JsonObject { ["dimensions"] = new JsonArray(Data.Array(result, "breakdown").Select(d => d?["value"]?.DeepClone()).ToArray()) }
                : new JsonObject { ["total"] = int.TryParse(Data.Clean(Data.Text(result, "score")).Split('/')[0], out var total) ? total : 0 });
            var insight = await cloud.Call("/api/result-insight", new { assessmentId = Data.Text(item, "id"), summary });
            // Dropped if pageEpoch changed during the call, for example because the user navigated
            // away.
            if (epoch != pageEpoch) return;
            body.Children.Add(Text("AI 补充解读", 24)); body.Children.Add(Text(Data.Text(insight, "insight"))); status.Text = "解读已生成 · 可能存在错误，请自行判断。";
        }, "result-ai"));
    }

    /// <summary>
    /// Writes a plain-text copy of the report to a path the user picks; cancelling the dialog
    /// writes nothing.
    /// </summary>
    void Export(JsonNode item, JsonNode result)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "导出报告（导出文件不加密，请自行保管）", Filter = "文本文档 (*.txt)|*.txt", FileName = "金织报告-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt" };
        if (dialog.ShowDialog(this) != true) return;
        var text = new StringBuilder("金织 · 本地测评报告\r\n" + Data.Text(item, "name") + "\r\n" + DateTimeOffset.Now + "\r\n\r\n");
        // The listed fields are written in this order, each one only when it is non-empty.
        foreach (var key in new[] { "title", "score", "scoreLabel", "description", "alert", "breakdownNote" }) if (Data.Text(result, key) != "") text.AppendLine(Data.Clean(Data.Text(result, key)));
        foreach (var dim in Data.Array(result, "breakdown")) text.AppendLine(Data.Text(dim, "label") + "：" + Data.Text(dim, "value"));
        foreach (var detail in Data.Array(result, "details")) if (detail is JsonArray row) text.AppendLine("\r\n" + Data.Clean(row[0]?.ToString()) + "\r\n" + Data.Clean(row[1]?.ToString()));
        text.AppendLine("\r\n提示与建议\r\n" + Data.Clean(Data.Text(result, "advice")) + "\r\n结果不构成任何诊断建议或判定依据。\r\n来源：" + Data.Text(item, "sourceName") + "\r\n" + Data.Text(item, "sourceUrl"));
        // UTF8Encoding(true) writes a byte order mark, so text editors detect the Chinese text as
        // UTF-8.
        File.WriteAllText(dialog.FileName, text.ToString(), new UTF8Encoding(true)); status.Text = "已导出报告；导出的文本文件未加密。";
    }

    /// <summary>
    /// Lists saved reports for the current scope only, so guest and account records are kept apart
    /// on screen.
    /// </summary>
    void History()
    {
        body.Children.Add(Note(sessionScope == "local" ? "本机访客的收藏 · 不上传云端" : "当前账号在这台电脑上的收藏 · 与本机访客分开保存"));
        var history = store.History(sessionScope);
        if (history.Count == 0) body.Children.Add(Text("还没有收藏。完成测评后，可以选择留下这一刻的记录。", 24));
        foreach (var entry in history)
        {
            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(Text(Data.Text(entry, "name"), 24)); stack.Children.Add(Note(Data.Text(entry, "time"))); stack.Children.Add(Text(entry == null ? null : Data.Text(entry["result"], "title")));
            // A report opens with its catalog entry when that id still exists; otherwise the
            // history entry itself stands in as the item for the name and source fields.
            stack.Children.Add(Row(Button("阅读报告", () => { var item = core.Catalog.FirstOrDefault(n => Data.Text(n, "id") == Data.Text(entry, "assessmentId")) ?? entry; ShowReport(item, entry["result"], true); }, "history-open"),
                Button("删除", () => { if (System.Windows.MessageBox.Show(this, "删除这份本地收藏？", "删除报告", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return; history.Remove(entry); store.Write("history:" + sessionScope, history); Navigate("history"); })));
            body.Children.Add(Card(stack));
        }
    }

    /// <summary>
    /// Each preference change writes the whole prefs object to the store and applies the theme
    /// again.
    /// </summary>
    void Settings()
    {
        body.Children.Add(Text("舒适，也要清晰。", 30));
        body.Children.Add(Note("这里的设置仅影响原生本地版，不更改网页或其他设备的设置。"));
        var theme = new System.Windows.Controls.ComboBox { ItemsSource = new[] { "温暖日间", "静谧夜间" }, SelectedIndex = Data.Flag(prefs, "dark") ? 1 : 0 };
        body.Children.Add(Text("界面主题", 24)); body.Children.Add(theme);
        // Navigating again rebuilds the page, so controls that were created with the old brushes
        // take up the new palette.
        theme.SelectionChanged += (_, _) => { prefs["dark"] = theme.SelectedIndex == 1; store.Write("settings", prefs); ApplyTheme(); Navigate("settings"); };
        body.Children.Add(Text("文字大小", 24));
        // The font size is stored as text; a missing or unknown value selects the standard size.
        var font = new System.Windows.Controls.ComboBox { ItemsSource = new[] { "标准 · 16", "大字 · 18", "更大 · 20" }, SelectedIndex = Data.Text(prefs, "font", "16") switch { "18" => 1, "20" => 2, _ => 0 } };
        body.Children.Add(font);
        font.SelectionChanged += (_, _) => { prefs["font"] = new[] { "16", "18", "20" }[font.SelectedIndex]; store.Write("settings", prefs); ApplyTheme(); Navigate("settings"); };
        body.Children.Add(Text("本地数据", 24));
        body.Children.Add(Text("收藏报告与主动保存的草稿使用 Windows 数据保护加密，密钥由当前 Windows 用户管理。其他 Windows 账户无法直接解密；复制加密文件到另一台电脑通常不能恢复。请使用报告导出保留需要携带的内容。"));
        body.Children.Add(Button("打开本地数据文件夹", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", store.DirectoryPath) { UseShellExecute = true })));
        body.Children.Add(Button("删除当前身份的答题草稿", () =>
        {
            if (System.Windows.MessageBox.Show(this, "删除当前身份所有主动保存的答题草稿？收藏报告保留。", "清除草稿", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return;
            // Deletes the draft key of every catalog questionnaire for the current scope; drafts
            // of other scopes and chat drafts are left in place.
            foreach (var item in core.Catalog) store.Delete("draft:" + sessionScope + ":" + Data.Text(item, "id"));
            status.Text = "当前身份的草稿已删除。";
        }));
        body.Children.Add(Text("原生应用与联网范围", 24));
        body.Children.Add(Text("界面由 WPF / Windows 原生控件绘制，无 Electron、Chromium、WebView 或本地网页服务器。测评与报告在本机执行；只有你主动使用云端账号、AI 或同频时才连接金织云端。登录会话仅在本次运行内保留，不保存密码。"));
        body.Children.Add(Note("快捷键：Ctrl+F 搜索测评 · Alt+1 探索 · Alt+2 心绪 · Alt+3 同频 · Alt+4 历史 · Ctrl+, 设置\n答题：数字键选择 · Enter 下一题 · Alt+← 上一题 · Ctrl+S 保存草稿"));
    }

    /// <summary>
    /// Writes six named brushes, light or dark, into the application resources and sets the window
    /// font size from prefs.
    /// </summary>
    void ApplyTheme()
    {
        var dark = Data.Flag(prefs, "dark");
        // Controls bound with SetResourceReference follow these brushes at once; those built with
        // FindResource keep the old brushes until they are rebuilt.
        foreach (var pair in new[] { ("Page", "#F7F3EC", "#202A29"), ("Card", "#FFFFFF", "#2B3634"), ("Ink", "#3A332C", "#F3EBDD"), ("Muted", "#75685A", "#C6BDAF"), ("Line", "#E4DACC", "#50605A"), ("Accent", "#8C7454", "#D4B886") })
            System.Windows.Application.Current.Resources[pair.Item1] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? pair.Item3 : pair.Item2));
        // Parses the stored text; Settings only ever writes 16, 18 or 20.
        FontSize = double.Parse(Data.Text(prefs, "font", "16"));
    }

    /// <summary>
    /// Window-wide key handler. Some shortcuts work everywhere, while the answering shortcuts work
    /// only during a test and outside text input.
    /// </summary>
    void Keys(object sender, System.Windows.Input.KeyEventArgs e)
    {
        bool alt = System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt;
        bool ctrl = System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control;
        // While Alt is held, WPF reports the key as System and puts the real key in SystemKey, so
        // that key is unwrapped first.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (ctrl && key == System.Windows.Input.Key.F) { search?.Focus(); e.Handled = true; return; }
        if (ctrl && key == System.Windows.Input.Key.OemComma) { Navigate("settings"); e.Handled = true; return; }
        // Preserve ordinary typing in text boxes; global digits and arrows are
        // navigation shortcuts only outside editable controls.
        if (alt && key >= System.Windows.Input.Key.D1 && key <= System.Windows.Input.Key.D4) { Navigate(new[] { "explore", "xinxu", "social", "history" }[key - System.Windows.Input.Key.D1]); e.Handled = true; return; }
        // From here on, a finished test or a focused text or password box ends handling, so
        // ordinary typing reaches the control.
        if (finished || System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox) return;
        if (ctrl && key == System.Windows.Input.Key.S) { SaveDraft(); e.Handled = true; return; }
        if (alt && key == System.Windows.Input.Key.Left && questionIndex > 0) { questionIndex--; pageEpoch++; Question(); e.Handled = true; return; }
        // Plain digits 1 to 9 pick options 0 to 8. A digit beyond the question's option count is
        // ignored and is not marked handled.
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None && key >= System.Windows.Input.Key.D1 && key <= System.Windows.Input.Key.D9)
        {
            int option = key - System.Windows.Input.Key.D1;
            if (option < Data.Array(Data.Array(current, "questions")[questionIndex], "options").Count) { answers[questionIndex] = option; Question(); e.Handled = true; }
        }
        else if (key == System.Windows.Input.Key.Enter) { Next(); e.Handled = true; }
    }

    /// <summary>
    /// Shows a prompt and returns false when no account is connected.
    /// </summary>
    bool RequireLogin()
    {
        if (cloud.User != null) return true;
        System.Windows.MessageBox.Show(this, "此功能需要连接云端账号。请先到左侧“云端账号”登录；本地测评始终可以直接使用。", "需要云端连接");
        return false;
    }

    /// <summary>
    /// Shows the AI notice with a question for the given mode. The default is No, and only Yes
    /// returns true; it is asked again on every AI request.
    /// </summary>
    bool ConsentAi(string mode)
    {
        return System.Windows.MessageBox.Show(this, AiNotice + "\n\n是否同意本次" + (mode == "question" ? "题意解释" : mode == "result" ? "汇总结果解读" : "答题预选") + "使用上述信息？",
            "AI 辅助与数据说明", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>
    /// Draws either the signed-in account page or the login form, depending on cloud.User; an
    /// account that is not yet onboarded is sent to Onboarding instead of the profile fields.
    /// </summary>
    void Account()
    {
        body.Children.Clear();
        if (cloud.User != null)
        {
            body.Children.Add(Text("你好，" + Data.Text(cloud.User, "displayName", Data.Text(cloud.User, "username")), 30));
            body.Children.Add(Note("云端账号已连接 · 本机收藏与其他账号隔离"));
            body.Children.Add(Text("登录会话只在本次程序运行中保留，关闭程序后需要重新登录。登录不会自动上传本机测评、历史或草稿。"));
            if (!Data.Flag(cloud.User, "onboarded")) { Onboarding(); return; }
            var name = Input(body, "公开名字", "account-name", Data.Text(cloud.User, "displayName"), 20);
            body.Children.Add(AsyncButton("保存名字", async () => { await cloud.Call("/api/account/profile", new { displayName = name.Text }); status.Text = "名字已保存到云端账号。"; }));
            // Logging out returns sessionScope to local, so history and drafts switch back to the
            // guest's keys.
            body.Children.Add(AsyncButton("退出云端账号", async () => { await cloud.Logout(); sessionScope = "local"; Navigate("account"); status.Text = "已退出 · 返回本机访客身份"; }, "logout"));
            return;
        }
        body.Children.Add(Text("按需连接，随时回到本地。", 30));
        body.Children.Add(Note("账号、AI 与同频连接现有金织服务；本地测评不受网络影响。"));
        var stack = new System.Windows.Controls.StackPanel { MaxWidth = 560, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 400 };
        var username = Input(stack, "用户名（注册后用于登录）", "login-username");
        stack.Children.Add(Note("密码")); var password = new System.Windows.Controls.PasswordBox { MaxLength = 128 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(password, "login-password");
        stack.Children.Add(password);
        // After a successful login the scope switches to cloud.Scope and the page redraws as
        // signed in; a failed call throws before these steps and leaves the guest scope in place.
        stack.Children.Add(AsyncButton("登录云端账号", async () => { await cloud.Call("/api/auth/login", new { username = username.Text, password = password.Password }); password.Clear(); sessionScope = cloud.Scope; Navigate("account"); status.Text = "已连接云端账号。"; }, "login"));
        stack.Children.Add(Button("新用户注册", Register, "register-page"));
        stack.Children.Add(Button("用邮箱重置密码", ResetPassword));
        body.Children.Add(Card(stack));
    }

    /// <summary>
    /// The user requests a code for the email first, then submits all fields together; success
    /// switches the scope as login does.
    /// </summary>
    void Register()
    {
        body.Children.Clear(); body.Children.Add(Text("欢迎来到金织。", 30)); body.Children.Add(Note("邮箱用于接收注册验证码，之后用用户名和密码登录。"));
        var email = Input(body, "邮箱", "register-email", "", 254); var code = Input(body, "邮箱验证码", "register-code", "", 8);
        body.Children.Add(AsyncButton("发送验证码", async () => { await cloud.Call("/api/auth/send-code", new { email = email.Text, purpose = "register" }); status.Text = "验证码已请求发送，请查看邮箱；请勿重复点击。"; }, "send-code"));
        var username = Input(body, "用户名", "register-username", "", 24); var displayName = Input(body, "显示名字", "register-name", "", 20);
        body.Children.Add(Note("密码 · 至少 8 位")); var password = new System.Windows.Controls.PasswordBox { MaxLength = 128 }; body.Children.Add(password);
        var invite = Input(body, "邀请码（可不填）", "register-invite", "", 40);
        body.Children.Add(AsyncButton("验证并注册", async () => { await cloud.Call("/api/auth/register", new { email = email.Text, code = code.Text, username = username.Text, displayName = displayName.Text, password = password.Password, inviteCode = invite.Text }); password.Clear(); sessionScope = cloud.Scope; Navigate("account"); }, "register"));
    }

    /// <summary>
    /// Resets the password with an emailed code; on success the scope is set from cloud.Scope, as
    /// after login.
    /// </summary>
    void ResetPassword()
    {
        body.Children.Clear(); body.Children.Add(Text("通过邮箱找回账号。", 30));
        var email = Input(body, "注册邮箱", "reset-email", "", 254); var code = Input(body, "验证码", "reset-code", "", 8);
        body.Children.Add(AsyncButton("发送重置验证码", async () => { await cloud.Call("/api/auth/send-code", new { email = email.Text, purpose = "reset" }); status.Text = "已请求发送重置验证码。"; }));
        body.Children.Add(Note("新密码")); var password = new System.Windows.Controls.PasswordBox { MaxLength = 128 }; body.Children.Add(password);
        body.Children.Add(AsyncButton("重置密码", async () => { await cloud.Call("/api/auth/reset-password", new { email = email.Text, code = code.Text, password = password.Password }); password.Clear(); sessionScope = cloud.Scope; Navigate("account"); }));
    }

    /// <summary>
    /// Two steps in order: the confidentiality agreement until the user record holds an agreement
    /// time, then the AI choice. Each step navigates to account again so the next state is read
    /// from cloud.User.
    /// </summary>
    void Onboarding()
    {
        body.Children.Add(Text("先约定好彼此的边界。", 24));
        if (Data.Text(cloud.User, "ndaAgreedAt") == "")
        {
            body.Children.Add(Text(Data.Resource("nda.txt")));
            var agree = new System.Windows.Controls.CheckBox { Content = "我已阅读并同意金织内部测试保密约定" };
            body.Children.Add(agree);
            // The checkbox is enforced by throwing, which the async button shows in the status
            // bar.
            body.Children.Add(AsyncButton("同意并继续", async () => { if (agree.IsChecked != true) throw new IOException("请先阅读并勾选保密约定。"); await cloud.Call("/api/account/nda", new { agreed = true }); Navigate("account"); }, "agree-nda"));
            return;
        }
        body.Children.Add(Text(AiNotice));
        body.Children.Add(Note("这里只记录你对 AI 服务的知情选择。每次从本地版发送题意、结果或答案时仍会提示。你可以选择暂不开启。"));
        body.Children.Add(AsyncButton("我已了解，暂不开启 AI", async () => { await cloud.Call("/api/account/onboarding", new { aiAllowed = false }); Navigate("account"); }, "ai-skip"));
        body.Children.Add(AsyncButton("同意并允许 AI 辅助", async () => { await cloud.Call("/api/account/onboarding", new { aiAllowed = true }); Navigate("account"); }, "ai-allow"));
    }

    /// <summary>
    /// Asks the server to preselect the current unanswered question, sending the answers given so
    /// far.
    /// </summary>
    async System.Threading.Tasks.Task Predict()
    {
        if (!RequireLogin() || current == null || !ConsentAi("predict")) return;
        // The item, index, epoch, scope and a copy of the answers are captured, so later edits do
        // not change what is sent and stale results can be detected.
        var item = current; int index = questionIndex, epoch = pageEpoch; var id = Data.Text(item, "id"); var snapshot = answers.ToArray(); var scope = sessionScope;
        // aiWarmup wins when present; otherwise the dimension count is used, or 5 when there are
        // no dimensions. With 4 dimensions, the user must first answer at least 4 of the questions
        // before this one.
        int warmup = item?["aiWarmup"]?.GetValue<int>() ?? (Data.Array(item, "dimensions").Count > 0 ? Data.Array(item, "dimensions").Count : 5);
        if (snapshot.Take(index).Count(v => v >= 0) < warmup) throw new IOException($"先独立回答至少 {warmup} 题，再使用 AI 预选。");
        // An answer the user has already chosen is not replaced by a prediction.
        if (answers[index] >= 0) throw new IOException("这一题已有你的选择，将保留你的真实回答。");
        if (!Data.Flag(cloud.User, "onboarded")) throw new IOException("请到云端账号完成首次使用说明。");
        if (!Data.Flag(cloud.User, "aiAllowed")) await cloud.Call("/api/account/ai-preference", new { allowed = true });
        // Rechecked after each await: signing out, changing page or starting another test ends the
        // request without a message.
        if (scope != sessionScope || epoch != pageEpoch || !ReferenceEquals(current, item)) return;
        // Unanswered slots are sent as JSON null and answered ones as their option index.
        var payload = new JsonObject
        {
            ["assessmentId"] = id, ["questionIndex"] = index,
            ["answers"] = new JsonArray(snapshot.Select(v => v >= 0 ? JsonValue.Create(v) : null).ToArray())
        };
        // Clinical questionnaires obtain a consent token first; all others register a participant
        // run and send its ids instead.
        if (Data.Flag(item, "clinical"))
        {
            var consent = await cloud.Call("/api/prediction-consent", new { assessmentId = id, consent = true });
            payload["consentToken"] = Data.Text(consent, "consentToken");
        }
        else
        {
            var resume = await cloud.Call("/api/participants/resume", new { assessmentId = id, answeredCount = snapshot.Count(v => v >= 0) });
            payload["participantId"] = Data.Text(resume, "participantId"); payload["runId"] = Data.Text(resume, "runId");
        }
        if (scope != sessionScope || epoch != pageEpoch || !ReferenceEquals(current, item)) return;
        status.Text = "正在请求 AI；你可以继续独立作答。";
        var result = await cloud.Call("/api/predict", payload);
        // The user may have moved, switched tests or answered meanwhile, and in any of those cases
        // the prediction is thrown away.
        if (epoch != pageEpoch || index != questionIndex || !ReferenceEquals(current, item) || answers[index] >= 0) return;
        // A null optionIndex means the server declined to predict.
        if (result["optionIndex"] == null) { status.Text = "现有答案不足以提供预选，请按自己的感受回答。"; return; }
        int option = result["optionIndex"].GetValue<int>();
        // An option outside the question's range is rejected before anything is written.
        if (option < 0 || option >= Data.Array(Data.Array(item, "questions")[index], "options").Count) throw new IOException("AI 返回了无效选项，请手动作答。");
        // The preselection only fills the answer; the user still has to press Next, and aiEnabled
        // marks the run as assisted.
        answers[index] = option; aiEnabled = true; Question();
        status.Text = "AI 已预选，尚未提交。请检查是否符合自己，随时可以改选。";
    }

    /// <summary>
    /// Entry page for chat; without an account it only offers a link to the account page.
    /// </summary>
    void Social()
    {
        body.Children.Add(Text("一句话，也能慢慢接上频率。", 30));
        body.Children.Add(Note("同频需要联网。原生版支持文字聊天、好友申请与私聊；小站创建管理、留言板活动、语音和支付页面尚未迁移，旧客户端与网页版仍可使用这些功能。"));
        if (cloud.User == null) { body.Children.Add(Button("连接账号后进入", () => Navigate("account"))); return; }
        body.Children.Add(AsyncButton("连接同频", LoadSocial, "social-connect"));
    }

    /// <summary>
    /// Loads lobbies and stations; it also serves as the back target from rooms and as the refresh
    /// action.
    /// </summary>
    async System.Threading.Tasks.Task LoadSocial()
    {
        // CanLeave is asked only when a room is open, since that is where a chat draft can be
        // lost.
        if (roomId != null && !CanLeave()) return;
        roomId = null; roomEpoch++; refresh.Stop();
        int epoch = pageEpoch;
        var overview = await cloud.Call("/api/social/overview", null);
        // Dropped if the page changed while loading.
        if (epoch != pageEpoch) return;
        // Until the profile records consent, only the consent notice is shown; agreeing calls
        // LoadSocial again.
        if (Data.Text(overview["profile"], "consentAt") == "")
        {
            body.Children.Add(Text("发布内容会发送至金织服务器，并交由 AI 模型审核后决定是否公开。匿名大厅对其他用户隐藏账号资料；后台仍可以处理举报与违规。请勿发布隐私信息或攻击他人。"));
            body.Children.Add(AsyncButton("我已了解并进入同频", async () => { await cloud.Call("/api/social/consent", new { agreed = true }); await LoadSocial(); }, "social-consent")); return;
        }
        body.Children.Clear(); body.Children.Add(Row(AsyncButton("刷新小站", LoadSocial), AsyncButton("好友与申请", Friends, "friends"), AsyncButton("通知中心", Notifications, "notifications")));
        body.Children.Add(Text("匿名大厅", 24));
        foreach (var lobby in Data.Array(overview, "lobbies")) body.Children.Add(AsyncButton(Data.Text(lobby, "name"), () => OpenRoom(Data.Text(lobby, "id"))));
        body.Children.Add(Text("公开小站", 24));
        foreach (var station in Data.Array(overview, "stations"))
        {
            var stack = new System.Windows.Controls.StackPanel(); stack.Children.Add(Text(Data.Text(station, "name"), 24)); stack.Children.Add(Note(Data.Text(station, "description")));
            // Only rooms of type text get buttons.
            foreach (var room in Data.Array(station, "rooms").Where(r => Data.Text(r, "type") == "text")) stack.Children.Add(AsyncButton(Data.Text(room, "name"), () => OpenRoom(Data.Text(room, "id"))));
            // Joining reloads the overview so the joined state and the room list are refreshed.
            if (!Data.Flag(station, "joined")) stack.Children.Add(AsyncButton("申请加入 / 加入小站", async () => { await cloud.Call("/api/social/stations/" + Data.Text(station, "id") + "/join", new { }); await LoadSocial(); }));
            body.Children.Add(Card(stack));
        }
    }

    /// <summary>
    /// Builds the room view, restores any saved chat draft for this scope and room, loads messages,
    /// and then starts polling.
    /// </summary>
    async System.Threading.Tasks.Task OpenRoom(string id)
    {
        if (roomId != null && !CanLeave()) return;
        // roomEpoch and lastMessages are reset first, so responses for the previous room are
        // dropped and the first poll always draws.
        roomId = id; roomEpoch++; lastMessages = null; refresh.Stop(); body.Children.Clear();
        body.Children.Add(Row(AsyncButton("← 聊天室列表", LoadSocial), AsyncButton("刷新消息", RefreshMessages)));
        messages = new System.Windows.Controls.StackPanel();
        // The message area's height follows the window: at 860 pixels high it is 450, and below
        // 670 it stays at the 260 minimum.
        var viewport = new System.Windows.Controls.ScrollViewer { Content = messages, Height = Math.Max(260, ActualHeight - 410), VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        body.Children.Add(viewport);
        replyTo = null; replyLabel = Note(""); body.Children.Add(replyLabel);
        composer = new System.Windows.Controls.TextBox { AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, Height = 96, MaxLength = 1600, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        System.Windows.Automation.AutomationProperties.SetAutomationId(composer, "message-text"); body.Children.Add(composer);
        var draft = store.Read("chat-draft:" + sessionScope + ":" + id); if (draft != null) composer.Text = Data.Text(draft, "text");
        intent = new System.Windows.Controls.ComboBox { ItemsSource = new[] { "轻松聊聊", "只想倾诉", "欢迎建议", "想找共鸣" }, SelectedIndex = 0 };
        body.Children.Add(Row(intent, AsyncButton("发送 · 先审后发", SendMessage, "message-send"), Button("保存加密草稿", () => { store.Write("chat-draft:" + sessionScope + ":" + id, new JsonObject { ["text"] = composer.Text }); status.Text = "聊天草稿已在本机加密保存。"; }), Button("取消引用", () => { replyTo = null; replyLabel.Text = ""; })));
        // The first load completes before the view scrolls to the newest message and before the
        // timer starts.
        await RefreshMessages(); viewport.ScrollToBottom(); refresh.Start();
    }

    /// <summary>
    /// Fetches the latest page of messages and redraws only when the list differs from the one
    /// drawn last.
    /// </summary>
    async System.Threading.Tasks.Task RefreshMessages()
    {
        var room = roomId; if (room == null || refreshing) return;
        int epoch = roomEpoch; refreshing = true;
        try
        {
            var result = await cloud.Call("/api/social/rooms/" + room + "/messages");
            // The response is discarded if the user left or switched rooms during the call.
            if (room != roomId || epoch != roomEpoch || messages == null) return;
            var rendered = result["messages"].ToJsonString();
            // An unchanged list is skipped, which keeps the scroll position and any older pages
            // loaded into the view. A changed list rebuilds the view from this page alone.
            if (rendered == lastMessages) return; lastMessages = rendered;
            messages.Children.Clear(); heading.Text = "同频 / " + Data.Text(result["room"], "name");
            // The first message is taken as the oldest and gives OlderMessages its cursor; an
            // empty list leaves the cursor empty.
            oldestMessage = Data.Text(Data.Array(result, "messages").FirstOrDefault(), "id");
            // When present, this button is child 0 of messages, which AddMessage relies on when it
            // inserts older items.
            if (Data.Flag(result, "hasMore")) messages.Children.Add(AsyncButton("加载更早消息", OlderMessages));
            foreach (var message in Data.Array(result, "messages")) AddMessage(message);
            status.Text = Data.Flag(result, "canSpeak") ? "已连接同频 · 每 5 秒更新消息 · 待审消息不会公开显示" : "当前不可发言 · " + Data.Text(result, "restriction");
        }
        catch (Exception ex) { Error(ex); } finally { refreshing = false; }
    }

    /// <summary>
    /// Appends a message card, or, with first set, inserts it at position 1 just under the
    /// load-earlier button.
    /// </summary>
    void AddMessage(JsonNode message, bool first = false)
    {
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(Note(Data.Text(message["author"], "name") + "  ·  " + Data.Text(message, "createdAt")));
        // The quoted reply is shown above the text when the message has one.
        if (message["reply"] != null) stack.Children.Add(Note("↳ " + Data.Text(message["reply"], "name") + "：" + Data.Text(message["reply"], "text")));
        stack.Children.Add(Text(Data.Text(message, "text")));
        // Deleted messages get no reply or reaction buttons.
        if (!Data.Flag(message, "deleted"))
        {
            // Reply stores the target id for the next send and shows who is being quoted.
            stack.Children.Add(Row(Button("回复", () => { replyTo = Data.Text(message, "id"); if (replyLabel != null) replyLabel.Text = "回复 " + Data.Text(message["author"], "name") + "：" + Data.Text(message, "text"); composer?.Focus(); }),
                AsyncButton("我在听", () => React(message, "listen")), AsyncButton("有共鸣", () => React(message, "resonate"))));
        }
        var border = Card(stack);
        if (first) messages.Children.Insert(1, border); else messages.Children.Add(border);
    }

    async System.Threading.Tasks.Task React(JsonNode message, string reaction)
    {
        await cloud.Call("/api/social/messages/" + Data.Text(message, "id") + "/action", new { action = "reaction", reaction });
        status.Text = "回应已送达。";
    }

    /// <summary>
    /// Fetches the page before the oldest loaded message and places it above the messages already
    /// shown.
    /// </summary>
    async System.Threading.Tasks.Task OlderMessages()
    {
        if (roomId == null || string.IsNullOrEmpty(oldestMessage)) return;
        var room = roomId; int epoch = roomEpoch;
        var result = await cloud.Call("/api/social/rooms/" + room + "/messages?before=" + Uri.EscapeDataString(oldestMessage));
        if (room != roomId || epoch != roomEpoch) return;
        // Inserting each message at position 1 in reverse keeps the order: a batch a, b, c ends up
        // as a, b, c just under the button, above everything loaded before.
        foreach (var message in Data.Array(result, "messages").Reverse()) AddMessage(message, true);
        // The cursor moves to the oldest id in this batch. An empty batch makes it "", as returned
        // by Data.Text, which the guard above treats as no cursor, so loading stops there.
        oldestMessage = Data.Text(Data.Array(result, "messages").FirstOrDefault(), "id");
        status.Text = "已加载更早的消息。";
    }

    /// <summary>
    /// Sends the composer text with the chosen intent and reply target, then refreshes the room.
    /// </summary>
    async System.Threading.Tasks.Task SendMessage()
    {
        if (roomId == null || composer == null || string.IsNullOrWhiteSpace(composer.Text)) return;
        var room = roomId; var input = composer; var text = input.Text; int epoch = roomEpoch;
        // A new client id is made only when the text differs from the pending text. If an earlier
        // send of the same text threw, the retry reuses its id so the server can recognise the
        // duplicate.
        if (pendingMessageText != text) { pendingMessageId = Guid.NewGuid().ToString(); pendingMessageText = text; }
        // The order of the intent list must match the combo box items.
        var result = await cloud.Call("/api/social/messages", new { roomId = room, clientMessageId = pendingMessageId, text, intent = new[] { "casual", "vent", "advice", "resonate" }[intent?.SelectedIndex ?? 0], replyTo });
        pendingMessageId = pendingMessageText = null;
        if (epoch != roomEpoch || room != roomId) return;
        // The box is cleared only if the user has not edited it during the call.
        if (input.Text == text) input.Clear();
        // A successful send removes the saved chat draft for this room.
        replyTo = null; if (replyLabel != null) replyLabel.Text = ""; store.Delete("chat-draft:" + sessionScope + ":" + room);
        await RefreshMessages();
        // Any status other than published or blocked is reported as pending review.
        status.Text = Data.Text(result["submission"], "status") switch
        {
            "published" => "消息已发布",
            "blocked" => "消息未通过审核 · " + Data.Text(result["submission"], "reason"),
            _ => "消息已提交，等待审核；审核通过后才会公开。"
        };
    }

    /// <summary>
    /// Fetches friends first and only then leaves the current page, so a failed load keeps the user
    /// where they were.
    /// </summary>
    async System.Threading.Tasks.Task Friends()
    {
        if (roomId != null && !CanLeave()) return; int epoch = pageEpoch;
        var overview = await cloud.Call("/api/social/friends"); if (epoch != pageEpoch) return;
        roomId = null; roomEpoch++; refresh.Stop(); body.Children.Clear();
        body.Children.Add(Text("好友与申请", 30));
        var query = Input(body, "查找公开名字（至少两个字）", "friend-search", "", 20);
        var results = new System.Windows.Controls.StackPanel();
        body.Children.Add(AsyncButton("搜索用户", async () =>
        {
            var result = await cloud.Call("/api/social/friends/search?name=" + Uri.EscapeDataString(query.Text));
            results.Children.Clear();
            // The request sends the profile's id in the username field.
            foreach (var candidate in Data.Array(result, "profiles")) results.Children.Add(AsyncButton("申请添加 " + Data.Text(candidate, "name"), async () => { await cloud.Call("/api/social/friends/request", new { username = Data.Text(candidate, "id"), note = "希望和你成为好友" }); status.Text = "好友申请已发送。"; }));
        }));
        body.Children.Add(results);
        foreach (var f in Data.Array(overview, "items"))
        {
            var stack = new System.Windows.Controls.StackPanel(); stack.Children.Add(Text(Data.Text(f?["profile"], "name"), 24)); stack.Children.Add(Note(Data.Text(f, "status") + " · " + Data.Text(f, "note")));
            // Accepted friends open their private room, and incoming pending requests get accept
            // and reject buttons; any other state shows only the status.
            if (Data.Text(f, "status") == "accepted") stack.Children.Add(AsyncButton("进入私聊", () => OpenRoom(Data.Text(f, "roomId"))));
            else if (Data.Text(f, "status") == "pending" && Data.Flag(f, "incoming"))
                foreach (var (label, action) in new[] { ("接受", "accept"), ("拒绝", "reject") })
                    stack.Children.Add(AsyncButton(label, async () => { await cloud.Call("/api/social/friends/" + Data.Text(f, "id") + "/action", new { action }); await Friends(); }));
            body.Children.Add(Card(stack));
        }
    }

    /// <summary>
    /// Lists notifications, each with a link to its room when it names one.
    /// </summary>
    async System.Threading.Tasks.Task Notifications()
    {
        // As in Friends, a response that arrives after the user navigated away is discarded.
        if (roomId != null && !CanLeave()) return; int epoch = pageEpoch;
        var result = await cloud.Call("/api/social/notifications"); if (epoch != pageEpoch) return;
        roomId = null; roomEpoch++; refresh.Stop(); body.Children.Clear();
        body.Children.Add(Text("通知中心", 30));
        foreach (var n in Data.Array(result, "items"))
        {
            // The title falls back to the type and the text falls back to the body.
            body.Children.Add(Text(Data.Text(n, "title", Data.Text(n, "type")), 24)); body.Children.Add(Text(Data.Text(n, "text", Data.Text(n, "body"))));
            if (Data.Text(n, "roomId") != "") body.Children.Add(AsyncButton("前往聊天室", () => OpenRoom(Data.Text(n, "roomId"))));
        }
        // An empty list gets a short note instead of a blank page.
        if (Data.Array(result, "items").Count == 0) body.Children.Add(Note("暂时没有新的通知。"));
    }
}
