namespace DalvaDex.Api.Dtos;

// ── STT Response ──

public record SttTranscribeResponse(string Text, double Confidence, string Language, double DurationSeconds, string Provider, string ModelId, double LatencyMs, decimal Cost);

/// <summary>
/// Positional record: callers pass arguments by order, so reordering same-typed fields like
/// CostPerMinute and CostPerSecond silently swaps values.
/// </summary>
public record SttProviderEndpointDto(
    int Id, string Name, string ProviderType, string EndpointUrl, string ApiKey,
    string ModelId, string Method, string Language, string Prompt, double Temperature,
    decimal CostPerMinute, decimal CostPerSecond,
    bool IsDefault, bool IsActive, int FallbackPriority, string ExtraHeadersJson, DateTime CreatedAt, DateTime? UpdatedAt);
