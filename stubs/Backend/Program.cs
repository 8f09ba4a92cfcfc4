// Local stand-in for the servers FendaNo talks to, for running the program without them.
// This file: the backend API under /api/ (every route of src/Helper/APIHelper.cs and
// DictionaryStore.cs), the checkout session address (answers unpaid) and the update file that
// UpdateChecker reads. Speech.cs: speech to text, refinement and the realtime relay's /transcribe
// socket. SignIn.cs: Google's and Microsoft's sign-in. State.cs: what the server keeps in memory.
// Start: dotnet run --project stubs/Backend --urls http://127.0.0.1:PORT
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

// Each /api request either goes to the open group or passes the bearer filter, which resolves the
// account from the token through state.FromJwt and stores it in HttpContext.Items for Me to read,
// so only handlers in the filtered group have an account to read. Changes this file makes to an
// account's lists and profile are made under a lock on that account object. Every reply under /api
// except the 401 and refresh-token refusals goes through the Reply envelope.
var builder = WebApplication.CreateBuilder(args);
// The program reads the reply with System.Text.Json's default, case-sensitive options: names as written.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
app.UseWebSockets();
var state = new State();

// The envelope every backend reply has (Model/ResponseModel). Failures the program reads from the
// body come with HTTP 200; only a missing or expired token answers HTTP 401.
static IResult Reply(object? data, string message = "Success", int status = 200) =>
    Results.Json(new { StatusCode = status, Message = message, Result = status == 200 ? "OK" : "Failed", Data = data });

static async Task<string> Text(HttpRequest request) => await new StreamReader(request.Body).ReadToEndAsync();

static async Task<JsonNode?> Body(HttpRequest request)
{
    string text = await Text(request);
    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
}

static async Task<T?> BodyAs<T>(HttpRequest request) =>
    JsonSerializer.Deserialize<T>(await Text(request), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

Account? Caller(HttpContext ctx)
{
    string auth = ctx.Request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? state.FromJwt(auth[7..].Trim()) : null;
}

static Account Me(HttpContext ctx) => (Account)ctx.Items["account"]!;

// ── Routes without a token ──────────────────────────────────────────────────────────────────
var open = app.MapGroup("/api");

// The warm-up HEAD of APIHelper.WarmConnection.
open.MapMethods("/", new[] { "HEAD", "GET" }, () => Results.Ok());

open.MapPost("/User/Authenticate", async (HttpRequest request) =>
{
    var body = await Body(request);
    string email = body?["EmailId"]?.GetValue<string>() ?? "";
    if (string.IsNullOrWhiteSpace(email))
        return Reply(null, "The sign-in gave no email address.", 400);
    var account = state.SignUp(email.Trim(), body?["FirstName"]?.GetValue<string>() ?? "",
        body?["LastName"]?.GetValue<string>() ?? "", body?["AuthProviderImg"]?.GetValue<string>() ?? "");
    var (jwt, refresh) = state.Issue(account);
    return Reply(State.View(account, jwt, refresh), "Signed in.");
});

// The refresh token is the credential; a spent or unknown one is refused with 400, as the program expects.
open.MapPost("/User/RefreshToken", async (HttpRequest request) =>
{
    var body = await Body(request);
    var tokens = state.Rotate(body?["RefreshToken"]?.GetValue<string>() ?? "");
    return tokens is { } t
        ? Reply(new { ServerToken = t.Jwt, RefreshToken = t.Refresh }, "Token refreshed.")
        : Results.Json(new { StatusCode = 400, Message = "Invalid refresh token!" }, statusCode: 400);
});

// Error reports also come before sign-in, without a token.
open.MapPost("/Misc/ExceptionLogData", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state.ExceptionLogs) state.ExceptionLogs.Add(body);
    return Reply(null, "Logged.");
});

// ── Routes that need the bearer token ───────────────────────────────────────────────────────
var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var account = Caller(context.HttpContext);
    if (account == null)
        return Results.Json(new { StatusCode = 401, Message = "Unauthorized" }, statusCode: 401);
    context.HttpContext.Items["account"] = account;
    return await next(context);
});

api.MapPost("/User/Info", (HttpContext ctx) => Reply(State.View(Me(ctx))));

api.MapGet("/Subscription/SubscriptionInfo", (HttpContext ctx) => Reply(new[] { State.Plan(Me(ctx)) }));

// The program sends one record as a bare object and several as a list.
api.MapPost("/User/SaveUserAnalysis", async (HttpContext ctx) =>
{
    var me = Me(ctx);
    var body = await Body(ctx.Request);
    var list = body as JsonArray ?? new JsonArray(body);
    lock (me) me.Analyses.AddRange(list!.Select(n => n?.DeepClone()));
    return Reply(State.PlanCode(me), "Saved.");
});

// ── Prompts ─────────────────────────────────────────────────────────────────────────────────
api.MapGet("/Prompt/List", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me) return Reply(me.Prompts.OrderBy(p => p.OrdNo).ToList());
});

api.MapGet("/Prompt/ByID", (HttpContext ctx, int pId) =>
{
    var me = Me(ctx);
    lock (me)
    {
        if (pId == State.SystemPromptTemplate.Id) return Reply(State.SystemPromptTemplate);
        if (pId == me.Profile.UserSysPromptId)
            return Reply(new Prompt
            {
                Id = pId, SysPromptId = State.SystemPromptTemplate.Id, PromptTitle = "System Prompt",
                PromptText = me.Profile.UserSysPromptText, IsSystemGenerated = true,
            });
        var prompt = me.Prompts.FirstOrDefault(p => p.Id == pId);
        return prompt != null ? Reply(prompt) : Reply(null, "Prompt not found.", 404);
    }
});

api.MapPost("/Prompt/Save", async (HttpContext ctx) =>
{
    var me = Me(ctx);
    var sent = await BodyAs<Prompt>(ctx.Request);
    if (sent == null || string.IsNullOrWhiteSpace(sent.PromptTitle) || string.IsNullOrWhiteSpace(sent.PromptText))
        return Reply(null, "A prompt needs a title and a text.", 400);
    lock (me)
    {
        // The user's own copy of the system prompt.
        if (sent.Id != 0 && sent.Id == me.Profile.UserSysPromptId)
        {
            me.Profile.UserSysPromptText = sent.PromptText;
            return Reply(sent, "Prompt saved successfully.");
        }
        var prompt = sent.Id == 0 ? null : me.Prompts.FirstOrDefault(p => p.Id == sent.Id);
        if (sent.Id != 0 && prompt == null)
            return Reply(null, "Prompt not found.", 404);
        if (prompt == null)
        {
            prompt = new Prompt { Id = state.NextId(), SysPromptId = 0, IsSystemGenerated = false, IsActive = true };
            prompt.OrdNo = prompt.SeqNo = me.Prompts.Count + 1;
            me.Prompts.Add(prompt);
        }
        prompt.PromptTitle = sent.PromptTitle;
        prompt.PromptText = sent.PromptText;
        prompt.PromptDispText = string.IsNullOrEmpty(sent.PromptDispText) ? sent.PromptText : sent.PromptDispText;
        prompt.GPTModel = string.IsNullOrEmpty(sent.GPTModel) ? prompt.GPTModel : sent.GPTModel;
        prompt.LastModifyDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return Reply(prompt, "Prompt saved successfully.");
    }
});

api.MapDelete("/Prompt/DeleteByID", (HttpContext ctx, int pId) =>
{
    var me = Me(ctx);
    lock (me)
        return me.Prompts.RemoveAll(p => p.Id == pId) > 0 ? Reply(pId, "Prompt deleted.") : Reply(null, "Prompt not found.", 404);
});

api.MapPatch("/Prompt/MarkAsDefault", (HttpContext ctx, int pId) =>
{
    var me = Me(ctx);
    lock (me)
    {
        if (!me.Prompts.Any(p => p.Id == pId)) return Reply(null, "Prompt not found.", 404);
        foreach (var p in me.Prompts) p.IsDefaultPrompt = p.Id == pId;
        return Reply(pId, "is now your default prompt.");
    }
});

api.MapPatch("/Prompt/Status", (HttpContext ctx, int pId) =>
{
    var me = Me(ctx);
    lock (me)
    {
        var prompt = me.Prompts.FirstOrDefault(p => p.Id == pId);
        if (prompt == null) return Reply(null, "Prompt not found.", 404);
        prompt.IsActive = !prompt.IsActive;
        return Reply(prompt, prompt.IsActive ? "Prompt enabled." : "Prompt disabled.");
    }
});

api.MapPost("/Prompt/ResetOrder", async (HttpContext ctx) =>
{
    var me = Me(ctx);
    var ids = await BodyAs<List<int>>(ctx.Request) ?? new List<int>();
    lock (me)
    {
        // The prompts named come first, in the order sent; any others keep their order after them.
        var ordered = me.Prompts.OrderBy(p => ids.IndexOf(p.Id) is var i && i >= 0 ? i : ids.Count + p.OrdNo).ToList();
        for (int i = 0; i < ordered.Count; i++) ordered[i].OrdNo = ordered[i].SeqNo = i + 1;
        return Reply(ordered, "Prompt order saved.");
    }
});

// ── Settings ────────────────────────────────────────────────────────────────────────────────
// pType names the setting as LoginViewModel names it (CustomPromptToUse, DiscardAudioLessFiveSec, SpellingCheck).
api.MapPost("/Setup/SaveUserConfigV2", (HttpContext ctx, string? pSaveData, string pType) =>
{
    var me = Me(ctx);
    var property = typeof(Profile).GetProperty(pType);
    if (property == null || property.Name is "UserId" or "EmailId" or "ServerToken" or "RefreshToken" or "OtherInfo")
        return Reply(null, "Unknown setting " + pType + ".", 400);
    try
    {
        object value = Convert.ChangeType(pSaveData ?? "", property.PropertyType, CultureInfo.InvariantCulture);
        lock (me) property.SetValue(me.Profile, value);
        return Reply(value, "Setting saved.");
    }
    catch (FormatException)
    {
        return Reply(null, "Invalid value for " + pType + ".", 400);
    }
});

IResult Temperature(HttpContext ctx, string temperatureVal, Action<Profile, float> set)
{
    var me = Me(ctx);
    if (!float.TryParse(temperatureVal, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || value < 0 || value > 2)
        return Reply(null, "The temperature must be a number from 0 to 2.", 400);
    lock (me) set(me.Profile, value);
    return Reply(value, "Temperature saved.");
}

api.MapPatch("/Setup/SetWhisperTemperatureV2", (HttpContext ctx, string temperatureVal) =>
    Temperature(ctx, temperatureVal, (p, v) => p.WhisperTemperature = v));

api.MapPatch("/Setup/SetChatCompTemperatureV2", (HttpContext ctx, string temperatureVal) =>
    Temperature(ctx, temperatureVal, (p, v) => p.ChatCompTemperature = v));

api.MapPatch("/Setup/UpdateAudioTranscribeAPIToUse", (HttpContext ctx, string pAudioAPIUsagePreference) =>
{
    var me = Me(ctx);
    lock (me) me.Profile.AudioConvAPI = pAudioAPIUsagePreference;
    return Reply(pAudioAPIUsagePreference, "Saved.");
});

api.MapPatch("/Setup/ExpressModeStatus", (HttpContext ctx, string? pDeviceType, bool status) =>
{
    var me = Me(ctx);
    lock (me) me.Profile.ExpressMode = status;
    return Reply(status, "Saved.");
});

// ── Dictionary ──────────────────────────────────────────────────────────────────────────────
// The whole list as one comma list: words kept keep their misspellings.
api.MapPost("/Setup/SaveSpecialWordsV2", async (HttpContext ctx) =>
{
    var me = Me(ctx);
    var body = await Body(ctx.Request);
    var words = (body?["DictionaryWords"]?.GetValue<string>() ?? "").Split(',')
        .Select(w => w.Trim()).Where(w => w.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    lock (me)
    {
        var kept = words.Select(w => me.Words.FirstOrDefault(x => x.dictionaryWord.Equals(w, StringComparison.OrdinalIgnoreCase))
                                     ?? new DictionaryWord { dictionaryWord = w }).ToList();
        me.Words.Clear();
        me.Words.AddRange(kept);
        return Reply(me.Words.ToList(), "Dictionary saved.");
    }
});

// The bodies are the program's u<string>(word) and z<string, string[]>(word, misspellings): the
// word is the first text field and the misspellings the first list, whatever their names.
static (string Word, List<string>? Misspellings) WordBody(JsonNode? body)
{
    if (body is JsonValue single) return (single.GetValue<string>().Trim(), null);
    var fields = (body as JsonObject)?.Select(kv => kv.Value).ToList() ?? new List<JsonNode?>();
    string word = (body?["dictionaryWord"] ?? fields.FirstOrDefault(v => v?.GetValueKind() == JsonValueKind.String))?.GetValue<string>() ?? "";
    var list = (body?["misspellings"] ?? fields.FirstOrDefault(v => v is JsonArray)) as JsonArray;
    return (word.Trim(), list?.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList());
}

IResult Words(HttpContext ctx, Action<List<DictionaryWord>> change)
{
    var me = Me(ctx);
    lock (me)
    {
        change(me.Words);
        return Reply(me.Words.ToList());
    }
}

static DictionaryWord? Find(List<DictionaryWord> words, string word) =>
    words.FirstOrDefault(w => w.dictionaryWord.Equals(word, StringComparison.OrdinalIgnoreCase));

api.MapGet("/DictionaryWords/List", (HttpContext ctx) => Words(ctx, _ => { }));
api.MapDelete("/DictionaryWords/DeleteAll", (HttpContext ctx) => Words(ctx, words => words.Clear()));
api.MapDelete("/DictionaryWords/DeleteWord", async (HttpContext ctx) =>
{
    var (word, _) = WordBody(await Body(ctx.Request));
    return Words(ctx, words => words.RemoveAll(w => w.dictionaryWord.Equals(word, StringComparison.OrdinalIgnoreCase)));
});
api.MapPost("/DictionaryWords/AddWord", async (HttpContext ctx) =>
{
    var (word, _) = WordBody(await Body(ctx.Request));
    if (word.Length == 0) return Reply(null, "No word given.", 400);
    return Words(ctx, words => { if (Find(words, word) == null) words.Add(new DictionaryWord { dictionaryWord = word }); });
});
api.MapPatch("/DictionaryWords/UpdateWord", async (HttpContext ctx) =>
{
    var (word, misspellings) = WordBody(await Body(ctx.Request));
    return Words(ctx, words =>
    {
        if (Find(words, word) is { } entry)
            entry.misspellings = (misspellings ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    });
});

// ── Notes ───────────────────────────────────────────────────────────────────────────────────
api.MapGet("/Notes/NoteCategoryList", () => Reply(State.NoteCategories));

api.MapGet("/Notes/NotesList", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (me) return Reply(me.Notes.ToList());
});

api.MapPost("/Notes/NotesSave", async (HttpContext ctx) =>
{
    var me = Me(ctx);
    var sent = await BodyAs<Note>(ctx.Request);
    if (sent == null || string.IsNullOrWhiteSpace(sent.NoteDesc))
        return Reply(null, "A note needs a text.", 400);
    var category = State.NoteCategories.FirstOrDefault(c => c.Id == sent.RefIDNoteCategory);
    lock (me)
    {
        var note = sent.Id == 0 ? null : me.Notes.FirstOrDefault(n => n.Id == sent.Id);
        if (sent.Id != 0 && note == null) return Reply(null, "Note not found.", 404);
        if (note == null) me.Notes.Add(note = new Note { Id = state.NextId() });
        note.RefIDNoteCategory = sent.RefIDNoteCategory;
        note.NoteCategory = category?.NoteType ?? sent.NoteCategory ?? "";
        note.NoteTitle = sent.NoteTitle ?? "";
        note.NoteDesc = sent.NoteDesc;
        note.GPTModel = sent.GPTModel ?? "";
        note.PromptText = sent.PromptText ?? "";
        note.IsFavourite = sent.IsFavourite;
        note.UpdateOn = string.IsNullOrWhiteSpace(sent.UpdateOn) ? DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt", CultureInfo.InvariantCulture) : sent.UpdateOn;
        return Reply(note, "Note saved successfully.");
    }
});

// ── Report an issue: the log comes inline as base64 ─────────────────────────────────────────
api.MapPost("/Misc/ReportAnIssue", async (HttpContext ctx) =>
{
    var me = Me(ctx);
    var body = await Body(ctx.Request);
    byte[] log;
    try { log = Convert.FromBase64String(body?["FileBase64"]?.GetValue<string>() ?? ""); }
    catch (FormatException) { return Reply(null, "The log is not valid base64.", 400); }
    var report = new IssueReport(DateTime.Now, body?["Type"]?.GetValue<string>() ?? "", body?["Remark"]?.GetValue<string>() ?? "",
        body?["FileName"]?.GetValue<string>() ?? "", log);
    lock (me) me.Issues.Add(report);
    return Reply(new { report.Type, report.FileName, LogBytes = log.Length }, "Issue reported.");
});

// ── Referral and teams: this account has none ───────────────────────────────────────────────
api.MapGet("/Referral/Me", () => Reply(null, "No referrals."));
api.MapGet("/Referral/Invites", () => Reply(Array.Empty<object>()));
api.MapGet("/Organization/Mine", () => Reply(null, "Not in an organization."));
api.MapGet("/Organization/Invites/Mine", () => Reply(Array.Empty<object>()));

// ── Speech to text and refinement ───────────────────────────────────────────────────────────
api.MapPost("/AudioProcess/File", async (HttpContext ctx, string? apiUsed, int promptId) =>
{
    var me = Me(ctx);
    var form = await ctx.Request.ReadFormAsync();
    var file = form.Files["audio"];
    if (file == null) return Reply(null, "No audio file in the request.", 400);
    if (State.Exhausted(me)) return Reply(null, Speech.ExhaustedMessage, 403);
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    var clock = System.Diagnostics.Stopwatch.StartNew();
    double seconds = Speech.AudioSeconds(buffer.ToArray());
    if (seconds < Speech.MinSpeechSeconds) return Reply(null, "No audio detected in the recording.", 400);
    string text = Speech.Transcript(seconds, apiUsed == "translations");
    State.Count(me, seconds, text);
    double sttTime = clock.Elapsed.TotalSeconds;
    Prompt? prompt;
    lock (me) prompt = me.Prompts.FirstOrDefault(p => p.Id == promptId);
    string refined = Speech.Refine(text, prompt?.PromptTitle, null);
    return Reply(new
    {
        whisperRawText = text, completionResultText = refined,
        whisperTime = Speech.Secs(sttTime), completionTime = Speech.Secs(clock.Elapsed.TotalSeconds - sttTime),
    }, "Transcribed.");
});

api.MapPost("/AudioProcess/ChatCompletionV2", async (HttpContext ctx) =>
{
    var me = Me(ctx);
    var clock = System.Diagnostics.Stopwatch.StartNew();
    var body = await Body(ctx.Request);
    string text = body?["pRefineText"]?.GetValue<string>() ?? "";
    string oneOff = body?["pOneOffPrompt"]?.GetValue<string>() ?? "";
    int promptId = body?["promptId"]?.GetValue<int>() ?? -1;
    if (string.IsNullOrWhiteSpace(text)) return Reply(null, "No text to refine.", 400);
    Prompt? prompt;
    lock (me) prompt = me.Prompts.FirstOrDefault(p => p.Id == promptId);
    if (string.IsNullOrWhiteSpace(oneOff) && promptId > 0 && prompt == null) return Reply(null, "Prompt not found.", 404);
    string refined = Speech.Refine(text, string.IsNullOrWhiteSpace(oneOff) ? prompt?.PromptTitle : null, oneOff);
    return Reply(new
    {
        whisperRawText = text, completionResultText = refined,
        whisperTime = Speech.Secs(0), completionTime = Speech.Secs(clock.Elapsed.TotalSeconds),
    }, "Refined.");
});

// ── Checkout: no route sets a paid plan, so checkout answers unpaid ──────────────────────────
app.MapPost("/backend/api/stripe/create-subscription-session", (HttpContext ctx) =>
    Caller(ctx) == null
        ? Results.Json(new { success = false, error = "Unauthorized" }, statusCode: 401)
        : Results.Json(new
        {
            success = false, alreadyActive = false, upgraded = false,
            message = "Checkout is not available on this local server; your plan stays Free.",
            error = "unpaid",
        }));

// ── The update file UpdateChecker parses ────────────────────────────────────────────────────
app.MapGet("/appupdate/update.txt", () =>
    Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update.txt")), "text/plain"));

app.Map("/transcribe", (HttpContext ctx) => Speech.Relay(ctx, state));
SignIn.Map(app);

app.Run();
