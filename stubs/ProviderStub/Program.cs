// Stand-in for the upstream LLM and speech-to-text providers, which cannot be had here.
// It speaks their OpenAI-style wire format and computes every answer from what it receives.
var app = WebApplication.Create(args);

app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files.GetFile("file");
    if (file == null) return Results.BadRequest(new { error = new { message = "file is required" } });
    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    var bytes = ms.ToArray();

    // Duration from a plain WAV header (data size / byte rate), else from the length at 16 kHz 16-bit mono.
    var wav = bytes.Length >= 44 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8);
    var duration = wav ? BitConverter.ToInt32(bytes, 40) / (double)BitConverter.ToInt32(bytes, 28) : bytes.Length / 32000.0;
    var loud = bytes.Count(b => b != 0) / (double)Math.Max(bytes.Length, 1);
    var text = $"{file.FileName}: {bytes.Length} bytes, {duration:0.###} s, {loud:P0} non-zero";
    return Results.Json(new
    {
        text,
        language = form["language"].ToString(),
        duration,
        segments = new[] { new { avg_logprob = -loud } }
    });
});

app.MapPost("/v1/chat/completions", (ChatRequest request) =>
{
    // The reply repeats the last message's words in reverse order, cut to max_tokens words.
    var last = request.messages.LastOrDefault()?.content ?? "";
    var words = last.Split(' ', StringSplitOptions.RemoveEmptyEntries).Reverse().Take(request.max_tokens ?? int.MaxValue).ToArray();
    var prompt = request.messages.Sum(m => m.content.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
    return Results.Json(new
    {
        choices = new[] { new { message = new { role = "assistant", content = string.Join(' ', words) } } },
        usage = new { prompt_tokens = prompt, completion_tokens = words.Length }
    });
});

app.Run();

record ChatMessage(string role, string content);
record ChatRequest(List<ChatMessage> messages, int? max_tokens);
