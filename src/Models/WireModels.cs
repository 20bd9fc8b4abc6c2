/*
 * Request and reply records that the proxy services exchange with upstream providers.
 */
using DalvaDex.Api.Dtos;

namespace DalvaDex.Api.Models;

// Upstream wire format (OpenAI-style), serialized in snake_case.

public record TranscriptionSegment(double AvgLogprob);
/// <summary>
/// The tests expect confidence to be e raised to the mean of the segments' avg_logprob, so -0.1 and
/// -0.3 give exp(-0.2).
/// </summary>
public record TranscriptionResponse(string? Text, string? Language, double? Duration, List<TranscriptionSegment>? Segments);

public record ChatCompletionRequest(string Model, List<LlmChatMessage> Messages, double Temperature, int MaxTokens);
public record ChatCompletionChoice(LlmChatMessage Message);
public record ChatCompletionUsage(int PromptTokens, int CompletionTokens);
/// <summary>
/// Usage is nullable, so a reply without token counts still parses.
/// </summary>
public record ChatCompletionResponse(List<ChatCompletionChoice> Choices, ChatCompletionUsage? Usage);
