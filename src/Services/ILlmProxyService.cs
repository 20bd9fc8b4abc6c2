/*
 * Forwards prompts and chat histories to a chat-completion endpoint chosen from the ModelEndpoints
 * table, then records token usage and cost for each call. GenerateAsync builds a message list from
 * one prompt and ChatAsync passes its list through. Both go into CompleteAsync, which picks the
 * endpoint, makes the HTTP call, writes the usage log and builds the response.
 */
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Models;
using DalvaDex.Api.Data;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Text.Json;

namespace DalvaDex.Api.Services
{
    public interface ILlmProxyService
    {
        Task<LlmGenerateResponse> GenerateAsync(int userId, string userEmail, LlmGenerateRequest request);
        Task<LlmGenerateResponse> ChatAsync(int userId, string userEmail, LlmChatRequest request);
    }

    public class LlmProxyService : ILlmProxyService
    {
        /// <summary>
        /// Web defaults plus snake_case names, so a property such as PromptTokens is read from
        /// prompt_tokens in the reply.
        /// </summary>
        private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        private readonly AppDbContext _db;
        private readonly HttpClient _http;

        public LlmProxyService(AppDbContext db, HttpClient http)
        {
            _db = db;
            _http = http;
        }

        public Task<LlmGenerateResponse> GenerateAsync(int userId, string userEmail, LlmGenerateRequest request)
        {
            var messages = new List<LlmChatMessage>();
            // A blank system prompt is left out; when present it comes before the user message.
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt)) messages.Add(new LlmChatMessage("system", request.SystemPrompt));
            messages.Add(new LlmChatMessage("user", request.Prompt));
            return CompleteAsync(userId, userEmail, request.Model, messages, request.Temperature, request.MaxTokens);
        }

        public Task<LlmGenerateResponse> ChatAsync(int userId, string userEmail, LlmChatRequest request) =>
            CompleteAsync(userId, userEmail, request.Model, request.Messages, request.Temperature, request.MaxTokens);

        private async Task<LlmGenerateResponse> CompleteAsync(int userId, string userEmail, string? model, List<LlmChatMessage> messages, double temperature, int maxTokens)
        {
            // A null model takes the active endpoint with the lowest Id; otherwise ModelId must
            // match exactly. When nothing matches, this throws before any HTTP call.
            var endpoint = await _db.ModelEndpoints.Where(m => m.IsActive && (model == null || m.ModelId == model)).OrderBy(m => m.Id).FirstOrDefaultAsync()
                ?? throw new InvalidOperationException($"사용 가능한 모델 엔드포인트가 없습니다: {model}");

            var started = DateTime.UtcNow;
            using var message = new HttpRequestMessage(HttpMethod.Post, endpoint.EndpointUrl)
            {
                Content = JsonContent.Create(new ChatCompletionRequest(endpoint.ModelId, messages, temperature, maxTokens), options: Wire)
            };
            // An empty ApiKey sends no Authorization header.
            if (endpoint.ApiKey != "") message.Headers.Authorization = new("Bearer", endpoint.ApiKey);
            using var response = await _http.SendAsync(message);
            // A non-success status throws here, so a failed call writes no usage log.
            response.EnsureSuccessStatusCode();
            var completion = await response.Content.ReadFromJsonAsync<ChatCompletionResponse>(Wire);
            // The duration covers sending the request and reading the reply, but not the log write
            // below.
            var duration = (DateTime.UtcNow - started).TotalMilliseconds;

            var promptTokens = completion?.Usage?.PromptTokens ?? 0;
            var completionTokens = completion?.Usage?.CompletionTokens ?? 0;
            // The arithmetic is decimal, so small counts are not truncated: 1,500 prompt tokens at
            // 0.01 per 1k plus 500 completion tokens at 0.03 per 1k gives 0.015 + 0.015 = 0.03. A
            // reply without usage counts costs 0.
            var cost = promptTokens / 1000m * endpoint.CostPer1kPromptTokens + completionTokens / 1000m * endpoint.CostPer1kCompletionTokens;
            _db.UsageLogs.Add(new ApiUsageLog
            {
                UserId = userId, UserEmail = userEmail, ModelId = endpoint.ModelId, PromptTokens = promptTokens,
                CompletionTokens = completionTokens, TotalTokens = promptTokens + completionTokens, CalculatedCost = cost
            });
            await _db.SaveChangesAsync();

            // Only the first choice is returned; a reply with no choices gives an empty string.
            var text = completion?.Choices.FirstOrDefault()?.Message.Content ?? "";
            return new LlmGenerateResponse(text, endpoint.ModelId, promptTokens, completionTokens, duration, cost);
        }
    }
}
