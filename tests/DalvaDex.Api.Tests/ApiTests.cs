/*
 * Runs the real Program in memory against a PostgreSQL test database, with every outbound HTTP
 * call answered by Upstream, and checks each route by status and JSON body. Each test gets its own
 * HttpClient, starts signed in as admin and switches identity with SignIn. The tests share one
 * database per run, so each uses its own model ids, emails and endpoint names.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DalvaDex.Api.Data;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static System.Net.HttpStatusCode;

namespace DalvaDex.Api.Tests;

// Answers the upstream calls: URLs with "fail" fail; chat replies echo model|messages|max_tokens|temperature.
public class Upstream : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var url = request.RequestUri!.ToString();
        // A 500 with no body; the STT test relies on it to force fallback and a failed endpoint
        // test.
        if (url.Contains("fail")) return new HttpResponseMessage(InternalServerError);
        // A fixed transcription of 2.0 seconds whose two segments average a log probability of
        // -0.2.
        if (url.Contains("audio"))
            return new HttpResponseMessage(OK) { Content = JsonContent.Create(new { text = "heard", duration = 2.0, segments = new[] { new { avg_logprob = -0.1 }, new { avg_logprob = -0.3 } } }) };
        var r = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct)).RootElement;
        // The reply encodes what the service sent, so "cheap|2|2048|0.7" shows that two messages,
        // max_tokens 2048 and temperature 0.7 went out.
        var reply = $"{r.GetProperty("model")}|{r.GetProperty("messages").GetArrayLength()}|{r.GetProperty("max_tokens")}|{r.GetProperty("temperature")}";
        // Every chat call reports 1000 prompt and 500 completion tokens, which keeps the expected
        // costs round.
        return new HttpResponseMessage(OK) { Content = JsonContent.Create(new { choices = new[] { new { message = new { role = "assistant", content = reply } } }, usage = new { prompt_tokens = 1000, completion_tokens = 500 } }) };
    }
}

public class ApiTests
{
    // One program for all tests, on a database of their own that each run starts afresh.
    private static readonly WebApplicationFactory<Program> Factory = Start("Host=localhost;Database=dalvadex_test;Username=postgres;Password=postgres");
    /// <summary>
    /// xUnit builds a new instance per test, so the Authorization header set on this client never
    /// carries over between tests.
    /// </summary>
    private readonly HttpClient _http = Factory.CreateClient();

    /// <summary>
    /// Constructors cannot await, so this blocks; admin@test is the AdminEmail given in Start, and
    /// the tests rely on it reaching the admin routes.
    /// </summary>
    public ApiTests() => SignIn("admin@test").Wait();

    private static WebApplicationFactory<Program> Start(string conn)
    {
        // Drops the test database before the host is built, so Program's EnsureCreated makes a
        // fresh schema for the run.
        using (var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(conn).Options)) db.Database.EnsureDeleted();
        // The connection string setting points the app at the test database, and
        // ConfigureHttpClientDefaults gives every factory-made HttpClient an Upstream handler, so
        // no real provider is called.
        return new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:Default", conn).UseSetting("AdminEmail", "admin@test")
            .ConfigureTestServices(s => s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => new Upstream()))));
    }

    private async Task<JsonElement> Call(HttpStatusCode expected, string method, string url, object? body = null, HttpContent? content = null)
    {
        // Explicit content, such as multipart, wins over body, which is sent as JSON; with
        // neither, the request has no body.
        var response = await _http.SendAsync(new(new HttpMethod(method), url) { Content = content ?? (body == null ? null : JsonContent.Create(body)) });
        Assert.Equal(expected, response.StatusCode);
        var text = await response.Content.ReadAsStringAsync();
        return text == "" ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Single fails unless exactly one element matches, and comparing ToString forms lets numbers
    /// and strings match alike.
    /// </summary>
    private static JsonElement Find(JsonElement list, string name, object value) => list.EnumerateArray().Single(e => e.GetProperty(name).ToString() == value.ToString());

    private async Task SignIn(string email)
    {
        // The register result is ignored, so signing in again as an existing address, which
        // answers 409 here, still works.
        await _http.PostAsJsonAsync("api/auth/register", new { email, password = "pw" });
        var token = (await Call(OK, "POST", "api/auth/login", new { email, password = "pw" })).GetProperty("token").GetString();
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    [Fact]
    public async Task Accounts_RegisterSignInAndMe_WithRefusals()
    {
        await SignIn("ann@test");
        Assert.Equal("ann@test", (await Call(OK, "GET", "api/auth/me")).GetProperty("email").GetString());
        // Ann is signed in but is not an admin, so the admin route answers 403 rather than 401.
        await Call(Forbidden, "GET", "api/admin/users");
        await SignIn("admin@test");
        Assert.NotEqual(JsonValueKind.Null, Find(await Call(OK, "GET", "api/admin/users"), "email", "ann@test").GetProperty("lastLoginAt").ValueKind);

        await Call(Conflict, "POST", "api/auth/register", new { email = "ann@test", password = "x" });
        await Call(Unauthorized, "POST", "api/auth/login", new { email = "ann@test", password = "wrong" });
        await Call(Unauthorized, "POST", "api/auth/login", new { email = "nobody@test", password = "pw" });
        await Call(BadRequest, "POST", "api/auth/register", new { email = " ", password = "pw" });
        _http.DefaultRequestHeaders.Authorization = null;
        await Call(Unauthorized, "POST", "api/llm/generate", new { prompt = "hi" });
        await Call(Unauthorized, "POST", "api/stt/transcribe", new { audioBase64 = "AA==" });
        await Call(Unauthorized, "GET", "api/admin/users");
    }

    [Fact]
    public async Task Llm_GenerateAndChat_ChooseTheModelAndAreCosted()
    {
        await Call(OK, "POST", "api/admin/endpoints", new { modelId = "cheap", modelName = "C", provider = "p", endpointUrl = "http://up/chat", costPer1kPromptTokens = 1, costPer1kCompletionTokens = 2 });
        // Both models share one URL but differ in their rates per 1000 tokens: 1 and 2 for cheap,
        // 10 and 20 for dear.
        await Call(OK, "POST", "api/admin/endpoints", new { modelId = "dear", modelName = "D", provider = "p", endpointUrl = "http://up/chat", costPer1kPromptTokens = 10, costPer1kCompletionTokens = 20 });
        // Taken from the list in its returned order, this is the model expected when a request
        // names none.
        var firstActive = (await Call(OK, "GET", "api/admin/endpoints")).EnumerateArray().First(e => e.GetProperty("isActive").GetBoolean());
        await SignIn("llm@test");

        var generate = await Call(OK, "POST", "api/llm/generate", new { prompt = "hi", systemPrompt = "be brief", model = "cheap" });
        // The system prompt and user prompt make 2 messages; with 1000 prompt and 500 completion
        // tokens the cost is 1000/1000×1 + 500/1000×2 = 2.
        Assert.Equal(("cheap|2|2048|0.7", 2m), (generate.GetProperty("text").GetString(), generate.GetProperty("cost").GetDecimal()));
        var chat = await Call(OK, "POST", "api/llm/chat", new { model = "dear", maxTokens = 5, messages = new[] { new { role = "user", content = "a" }, new { role = "assistant", content = "b" }, new { role = "user", content = "c" } } });
        // Three messages and maxTokens 5 pass through; the cost is 1000/1000×10 + 500/1000×20 =
        // 20.
        Assert.Equal(("dear|3|5|0.7", 20m), (chat.GetProperty("text").GetString(), chat.GetProperty("cost").GetDecimal()));
        Assert.Equal(firstActive.GetProperty("modelId").GetString(), (await Call(OK, "POST", "api/llm/generate", new { prompt = "hi" })).GetProperty("model").GetString());
        await SignIn("admin@test");

        var usage = await Call(OK, "GET", "api/admin/usage");
        Assert.Equal(20m, Find(usage.GetProperty("models"), "modelId", "dear").GetProperty("totalCost").GetDecimal());
        // Three calls of 1500 tokens each give 4500 for this user.
        Assert.Equal(4500, Find(usage.GetProperty("users"), "userEmail", "llm@test").GetProperty("totalTokens").GetInt32());

        await Call(BadRequest, "POST", "api/llm/generate", new { prompt = " " });
        // An unknown model ends as an unhandled exception, so Program's handler answers 500 and
        // logs it, and the stats below must list it with its request path.
        await Call(InternalServerError, "POST", "api/llm/generate", new { prompt = "hi", model = "no-such-model" });
        var stats = await Call(OK, "GET", "api/admin/stats");
        Assert.Contains(stats.GetProperty("recentErrors").EnumerateArray(), e => e.GetProperty("message").GetString()!.Contains("no-such-model") && e.GetProperty("endpoint").GetString() == "/api/llm/generate");
        Assert.True(stats.GetProperty("uptimeSeconds").GetDouble() > 0);
    }

    [Fact]
    public async Task Admin_ModelEndpoints_CrudAndRefusals()
    {
        var id = (await Call(OK, "POST", "api/admin/endpoints", new { modelId = "crud", modelName = "C", provider = "p", endpointUrl = "u" })).GetProperty("id").GetInt32();
        // The same modelId again answers 409, and an empty one 400.
        await Call(Conflict, "POST", "api/admin/endpoints", new { modelId = "crud", modelName = "C", provider = "p", endpointUrl = "u" });
        await Call(BadRequest, "POST", "api/admin/endpoints", new { modelId = "", modelName = "C", provider = "p", endpointUrl = "u" });
        // Cost fields and apiKey are omitted, so they bind as zero and null.
        var update = new { modelName = "Renamed", provider = "p", endpointUrl = "u", isActive = false };
        Assert.Equal("Renamed", (await Call(OK, "PUT", $"api/admin/endpoints/{id}", update)).GetProperty("modelName").GetString());
        await Call(NotFound, "PUT", "api/admin/endpoints/99999", update);
        await Call(OK, "DELETE", $"api/admin/endpoints/{id}");
        await Call(NotFound, "DELETE", $"api/admin/endpoints/{id}");
    }

    [Fact]
    public async Task Stt_TranscribeFallsBackAndIsCosted_EndpointsManaged()
    {
        var failing = (await Call(OK, "POST", "api/admin/stt-endpoints", new { name = "failing", providerType = "f", endpointUrl = "http://up/fail/audio", fallbackPriority = 1 })).GetProperty("id").GetInt32();
        var working = (await Call(OK, "POST", "api/admin/stt-endpoints", new { name = "working", providerType = "w", endpointUrl = "http://up/audio", fallbackPriority = 2, costPerSecond = 0.01 })).GetProperty("id").GetInt32();
        await Call(OK, "POST", "api/admin/stt-endpoints", new { name = "minute", providerType = "m", endpointUrl = "http://up/audio", fallbackPriority = 3, costPerSecond = 0, costPerMinute = 0.6 });
        // Making the failing endpoint the default means the transcription below starts there and
        // must fall back.
        await Call(OK, "POST", $"api/admin/stt-endpoints/{failing}/set-default");

        // One hundred zero bytes sent as the multipart field audio; Upstream reports 2.0 seconds
        // whatever is sent.
        var result = await Call(OK, "POST", "api/stt/transcribe", content: new MultipartFormDataContent { { new ByteArrayContent(new byte[100]), "audio", "a.wav" } });
        // Fallback lands on the next priority, type w: 2.0 s × 0.01 per second = 0.02.
        Assert.Equal(("w", 0.02m), (result.GetProperty("provider").GetString(), result.GetProperty("cost").GetDecimal()));
        // Confidence is e to the mean avg_logprob: (-0.1 + -0.3) / 2 = -0.2, checked to 6 places.
        Assert.Equal(Math.Exp(-0.2), result.GetProperty("confidence").GetDouble(), 6);
        var json = await Call(OK, "POST", "api/stt/transcribe", new { audioBase64 = Convert.ToBase64String(new byte[10]), provider = "minute" });
        // Billed per minute: 2.0 / 60 × 0.6 = 0.02.
        Assert.Equal(("m", 0.02m), (json.GetProperty("provider").GetString(), json.GetProperty("cost").GetDecimal()));
        var usage = (await Call(OK, "GET", "api/admin/stt-usage")).GetProperty("providers");
        // The failed attempt on f still appears in the usage, at cost 0.
        Assert.Equal((0m, 0.02m), (Find(usage, "provider", "f").GetProperty("totalCost").GetDecimal(), Find(usage, "provider", "w").GetProperty("totalCost").GetDecimal()));

        // A failing endpoint test still answers 200 and reports the failure in success.
        Assert.False((await Call(OK, "POST", $"api/admin/stt-endpoints/{failing}/test")).GetProperty("success").GetBoolean());
        Assert.True((await Call(OK, "POST", $"api/stt/test?endpointId={working}")).GetProperty("success").GetBoolean());
        Assert.True((await Call(OK, "POST", "api/admin/stt-endpoints/test-direct?endpointUrl=http://up/audio&apiKey=k")).GetProperty("success").GetBoolean());
        // Only language and isActive are sent; the name stays as it was.
        var updated = await Call(OK, "PUT", $"api/admin/stt-endpoints/{working}", new { language = "en", isActive = false });
        Assert.Equal(("working", "en", false), (updated.GetProperty("name").GetString(), updated.GetProperty("language").GetString(), updated.GetProperty("isActive").GetBoolean()));
        await Call(OK, "DELETE", $"api/admin/stt-endpoints/{working}");
        Assert.DoesNotContain((await Call(OK, "GET", "api/stt/providers")).EnumerateArray(), e => e.GetProperty("id").GetInt32() == working);
    }

    [Fact]
    public async Task Stt_Refusals()
    {
        await Call(BadRequest, "POST", "api/admin/stt-endpoints", new { name = "", endpointUrl = "http://up/audio" });
        await Call(NotFound, "PUT", "api/admin/stt-endpoints/99999", new { name = "x" });
        await Call(NotFound, "DELETE", "api/admin/stt-endpoints/99999");
        // A multipart form without an audio file answers 400, as do an empty JSON body and JSON
        // without audioBase64.
        await Call(BadRequest, "POST", "api/stt/transcribe", content: new MultipartFormDataContent { { new StringContent("ko"), "language" } });
        await Call(BadRequest, "POST", "api/stt/transcribe", content: new StringContent("", null, "application/json"));
        await Call(BadRequest, "POST", "api/stt/transcribe", new { language = "ko" });
    }
}
