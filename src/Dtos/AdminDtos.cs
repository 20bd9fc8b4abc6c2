/*
 * Request and response shapes for the admin and error routes; the three usage records hold sums
 * over usage rows, per user, per model and in total.
 */
namespace DalvaDex.Api.Dtos;

/// <summary>
/// The error bodies in AuthController and Program.cs use this with Data left at its default.
/// </summary>
public record ErrorResponse<T>(string Message, T? Data = default);

public record ServerErrorLogDto(int Id, string ErrorType, string Message, string Endpoint, DateTime CreatedAt);
public record ServerStatsDto(int TotalUsers, int ActiveUsersToday, int TotalRequests, decimal TotalCost, double UptimeSeconds, int ErrorCount, List<ServerErrorLogDto> RecentErrors);

public record CreateModelEndpointDto(string? ModelId, string? ModelName, string Provider, string EndpointUrl, string? ApiKey, decimal CostPer1kPromptTokens, decimal CostPer1kCompletionTokens);
/// <summary>
/// Has no ModelId: the endpoint to change is picked by the route id, and omitted decimals bind as
/// zero.
/// </summary>
public record UpdateModelEndpointDto(string ModelName, string Provider, string EndpointUrl, string? ApiKey, decimal CostPer1kPromptTokens, decimal CostPer1kCompletionTokens, bool IsActive);

public record UserUsageSummaryDto(int UserId, string UserEmail, int TotalRequests, int TotalTokens, decimal TotalCost);
public record ModelUsageSummaryDto(string ModelId, string ModelName, int TotalRequests, int TotalTokens, decimal TotalCost);
public record UsageReportDto(int TotalRequests, int TotalPromptTokens, int TotalCompletionTokens, decimal TotalCost, List<UserUsageSummaryDto> Users, List<ModelUsageSummaryDto> Models);
