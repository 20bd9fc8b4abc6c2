/*
 * Immutable records for single-prompt generation and multi-message chat requests, plus a
 * generation result with token counts, duration and cost.
 */
namespace DalvaDex.Api.Dtos;

public record LlmGenerateRequest(
    string Prompt,
    string? Model = null,
    string? SystemPrompt = null,
    double Temperature = 0.7,
    int MaxTokens = 2048);

public record LlmGenerateResponse(
    string Text,
    string Model,
    int PromptTokens,
    int CompletionTokens,
    double TotalDurationMs,
    decimal Cost);

/// <summary>
/// Role is a plain string, and nothing here limits its values.
/// </summary>
public record LlmChatMessage(string Role, string Content);

public record LlmChatRequest(
    List<LlmChatMessage> Messages,
    string? Model = null,
    double Temperature = 0.7,
    int MaxTokens = 2048);
