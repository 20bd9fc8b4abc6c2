/*
 * Immutable records carry speech-to-text data across the API: a transcription request and its
 * result, the admin view and create or update payloads for provider endpoints, a connection test
 * result, and usage totals. Positional records compare by value, so two instances with equal
 * fields are equal.
 */
namespace DalvaDex.Api.Dtos;

// ── STT Response ──

public record SttTranscribeResponse(string Text, double Confidence, string Language, double DurationSeconds, string Provider, string ModelId, double LatencyMs, decimal Cost);

/// <summary>
/// Pricing is held as both a per-minute and a per-second rate, in decimal like every cost here;
/// UpdatedAt is nullable while CreatedAt is not.
/// </summary>
public record SttProviderEndpointDto(
    int Id, string Name, string ProviderType, string EndpointUrl, string ApiKey,
    string ModelId, string Method, string Language, string Prompt, double Temperature,
    decimal CostPerMinute, decimal CostPerSecond,
    bool IsDefault, bool IsActive, int FallbackPriority, string ExtraHeadersJson, DateTime CreatedAt, DateTime? UpdatedAt);

// ── STT Request / Admin ──

public record SttTranscribeRequest(string? AudioBase64, string Language = "ko", string? Prompt = null, string? Model = null, string? Provider = null, double Temperature = 0);

// Omitted fields keep SttProviderEndpoint's defaults on create and the stored values on update.
public record CreateSttEndpointDto(
    string? Name, string? EndpointUrl, string? ProviderType = null, string? ApiKey = null,
    string? ModelId = null, string? Method = null, string? Language = null, string? Prompt = null, double? Temperature = null,
    decimal? CostPerMinute = null, decimal? CostPerSecond = null, int? FallbackPriority = null, string? ExtraHeadersJson = null);
/// <summary>
/// Name and EndpointUrl have no default, so callers must pass them, even as null.
/// </summary>
public record UpdateSttEndpointDto(
    string? Name, string? EndpointUrl, string? ProviderType = null, string? ApiKey = null,
    string? ModelId = null, string? Method = null, string? Language = null, string? Prompt = null, double? Temperature = null,
    decimal? CostPerMinute = null, decimal? CostPerSecond = null, int? FallbackPriority = null, string? ExtraHeadersJson = null, bool? IsActive = null);

/// <summary>
/// LatencyMs is a whole long here, unlike the double in SttTranscribeResponse.
/// </summary>
public record SttTestResultDto(bool Success, int StatusCode, long LatencyMs, string Message);

public record SttUserUsageDto(int UserId, string UserEmail, int TotalRequests, double TotalAudioSeconds, decimal TotalCost);
public record SttProviderUsageDto(string Provider, int TotalRequests, double TotalAudioSeconds, decimal TotalCost);
/// <summary>
/// Report totals sit beside per-user and per-provider breakdown lists.
/// </summary>
public record SttUsageReportDto(int TotalRequests, double TotalAudioSeconds, decimal TotalCost, List<SttUserUsageDto> Users, List<SttProviderUsageDto> Providers);
