/*
 * Serves the admin-only HTTP API. It reports server statistics, lists users, manages LLM model
 * endpoints, manages STT provider endpoints and builds usage reports. LLM endpoints and all
 * statistics are read and written directly through AppDbContext. STT endpoint management, testing
 * and the STT usage report are delegated to ISttProxyService. The statistics action combines LLM
 * and STT log tables into one request count and one cost total.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DalvaDex.Api.Data;
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Services;

namespace DalvaDex.Api.Controllers;

/// <summary>
/// Applies to every action in the class: the caller must be authenticated and in the Admin role.
/// The [controller] token makes the routes start with api/Admin.
/// </summary>
[Authorize(Roles = "Admin")]
[ApiController]
[Route("api/[controller]")]
public class AdminController : ControllerBase
{
    /// <summary>
    /// Being static, this value is shared by every per-request controller instance. It is set when
    /// the type's static fields are initialized, which happens at or before their first access and
    /// not necessarily at process start.
    /// </summary>
    private static readonly DateTime _serverStartTime = DateTime.UtcNow;

    private readonly AppDbContext _db;
    private readonly ISttProxyService _sttService;

    public AdminController(AppDbContext db, ISttProxyService sttService)
    {
        _db = db;
        _sttService = sttService;
    }

    [HttpGet("stats")]
    public async Task<IActionResult> GetStats()
    {
        // 1. 사용자 통계
        var totalUsers = await _db.Users.CountAsync();
        // This is midnight UTC of the current day, so "active today" means logged in since 00:00
        // UTC. For example, at 15:30 UTC a login at 00:05 counts and a login at 23:59 the previous
        // day does not.
        var today = DateTime.UtcNow.Date;
        var activeUsersToday = await _db.Users.CountAsync(u => u.LastLoginAt >= today);

        // 2. 요청 횟수 및 비용 통계 (LLM + STT)
        var llmRequests = await _db.UsageLogs.CountAsync();
        var sttRequests = await _db.SttUsageLogs.CountAsync();
        // The two log tables are counted separately and then added, so one transcription plus one
        // completion counts as two requests.
        var totalRequests = llmRequests + sttRequests;

        // Casting to decimal? and falling back with ?? 0m makes an empty log table contribute a
        // cost of 0.
        var llmCost = await _db.UsageLogs.SumAsync(u => (decimal?)u.CalculatedCost) ?? 0m;
        var sttCost = await _db.SttUsageLogs.SumAsync(u => (decimal?)u.CalculatedCost) ?? 0m;
        var totalCost = llmCost + sttCost;

        // 3. 에러 통계
        var errorCount = await _db.ErrorLogs.CountAsync();

        // Only the ten newest errors are returned. The Select is translated into the query, so
        // only the DTO's five fields are read.
        var recentErrors = await _db.ErrorLogs
                    .OrderByDescending(e => e.CreatedAt)
                    .Take(10)
                    .Select(e => new ServerErrorLogDto(e.Id, e.ErrorType, e.Message, e.Endpoint, e.CreatedAt))
                    .ToListAsync();

        // Uptime in seconds as a double, measured from _serverStartTime.
        var uptime = (DateTime.UtcNow - _serverStartTime).TotalSeconds;

        var stats = new ServerStatsDto(totalUsers, activeUsersToday, totalRequests, totalCost, uptime, errorCount, recentErrors);

        return Ok(stats);
    }

    [HttpGet("users")]
    public async Task<IActionResult> GetUsers()
    {
        // Returns every user, newest account first, with no paging. The projection exposes only
        // the six listed fields.
        var users = await _db.Users
                    .OrderByDescending(u => u.CreatedAt)
                    .Select(u => new UserInfoDto(u.Id, u.Email, u.Role, u.CreatedAt, u.LastLoginAt, u.IsActive))
                    .ToListAsync();
        return Ok(users);
    }

    [HttpGet("endpoints")]
    public async Task<IActionResult> GetEndpoints()
    {
        var endpoints = await _db.ModelEndpoints
                    .OrderBy(m => m.Id)
                    .ToListAsync();
        return Ok(endpoints);
    }

    [HttpPost("endpoints")]
    public async Task<IActionResult> CreateEndpoint([FromBody] CreateModelEndpointDto dto)
    {
        // Whitespace-only values count as missing and give 400 before any database access.
        if (string.IsNullOrWhiteSpace(dto.ModelId) || string.IsNullOrWhiteSpace(dto.ModelName))
        {
            return BadRequest(new { Message = "ModelId와 ModelName은 필수 항목입니다." });
        }

        // The lookup uses the trimmed id, so "abc " conflicts with a stored "abc" and returns 409.
        // The unique ModelId index in AppDbContext also rejects a duplicate at SaveChanges.
        var existing = await _db.ModelEndpoints.FirstOrDefaultAsync(m => m.ModelId == dto.ModelId.Trim());
        if (existing != null)
        {
            return Conflict(new { Message = "이미 존재하는 ModelId입니다." });
        }

        // A null ApiKey is stored as "" and is not trimmed, unlike the other strings. New
        // endpoints always start active.
        var endpoint = new ServiceModelEndpoint
        {
            ModelId = dto.ModelId.Trim(),
            ModelName = dto.ModelName.Trim(),
            Provider = dto.Provider.Trim(),
            EndpointUrl = dto.EndpointUrl.Trim(),
            ApiKey = dto.ApiKey ?? "",
            CostPer1kPromptTokens = dto.CostPer1kPromptTokens,
            CostPer1kCompletionTokens = dto.CostPer1kCompletionTokens,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        _db.ModelEndpoints.Add(endpoint);
        await _db.SaveChangesAsync();
        // The returned entity carries the Id that SaveChangesAsync assigned.
        return Ok(endpoint);
    }

    [HttpPut("endpoints/{id}")]
    public async Task<IActionResult> UpdateEndpoint(int id, [FromBody] UpdateModelEndpointDto dto)
    {
        // FindAsync looks up by primary key and returns an entity already tracked by this context
        // without a query.
        var endpoint = await _db.ModelEndpoints.FindAsync(id);
        if (endpoint == null) return NotFound();

        // Every editable field is overwritten, so a client must send the full current values.
        // ModelId cannot be changed here.
        endpoint.ModelName = dto.ModelName.Trim();
        endpoint.Provider = dto.Provider.Trim();
        endpoint.EndpointUrl = dto.EndpointUrl.Trim();
        // Sending a null ApiKey clears the stored key to "" rather than keeping the old one.
        endpoint.ApiKey = dto.ApiKey ?? "";
        endpoint.CostPer1kPromptTokens = dto.CostPer1kPromptTokens;
        endpoint.CostPer1kCompletionTokens = dto.CostPer1kCompletionTokens;
        endpoint.IsActive = dto.IsActive;

        await _db.SaveChangesAsync();
        return Ok(endpoint);
    }

    [HttpDelete("endpoints/{id}")]
    public async Task<IActionResult> DeleteEndpoint(int id)
    {
        var endpoint = await _db.ModelEndpoints.FindAsync(id);
        if (endpoint == null) return NotFound();

        _db.ModelEndpoints.Remove(endpoint);
        await _db.SaveChangesAsync();

        return Ok(new { Message = "삭제되었습니다." });
    }

    // --- STT PROVIDER ENDPOINTS ---

    [HttpGet("stt-endpoints")]
    public async Task<IActionResult> GetSttEndpoints()
    {
        var endpoints = await _sttService.GetAllEndpointsAsync();
        return Ok(endpoints);
    }

    [HttpGet("stt-endpoints/{id}")]
    public async Task<IActionResult> GetSttEndpoint(int id)
    {
        // Loads all STT endpoints and filters in memory, because only a list method is used for
        // the lookup.
        var endpoints = await _sttService.GetAllEndpointsAsync();
        var endpoint = endpoints.FirstOrDefault(e => e.Id == id);
        if (endpoint == null) return NotFound(new { Message = $"STT Endpoint {id} not found." });
        return Ok(endpoint);
    }

    [HttpPost("stt-endpoints")]
    public async Task<IActionResult> CreateSttEndpoint([FromBody] CreateSttEndpointDto dto)
    {
        // Only Name and EndpointUrl are checked here. Every other field goes to the service
        // unchanged.
        if (string.IsNullOrWhiteSpace(dto.Name) || string.IsNullOrWhiteSpace(dto.EndpointUrl))
        {
            return BadRequest(new { Message = "이름과 Endpoint URL은 필수입니다." });
        }

        var endpoint = await _sttService.CreateEndpointAsync(dto);
        return Ok(endpoint);
    }

    [HttpPut("stt-endpoints/{id}")]
    public async Task<IActionResult> UpdateSttEndpoint(int id, [FromBody] UpdateSttEndpointDto dto)
    {
        // The service reports an unknown id by throwing KeyNotFoundException, which becomes 404.
        // Any other exception propagates.
        try
        {
            var endpoint = await _sttService.UpdateEndpointAsync(id, dto);
            return Ok(endpoint);
        }
        catch (KeyNotFoundException)
        {
            return NotFound(new { Message = $"STT Endpoint {id} not found." });
        }
    }

    [HttpDelete("stt-endpoints/{id}")]
    public async Task<IActionResult> DeleteSttEndpoint(int id)
    {
        var deleted = await _sttService.DeleteEndpointAsync(id);
        if (!deleted) return NotFound();
        return Ok(new { Message = "STT 엔드포인트가 성공적으로 삭제되었습니다." });
    }

    [HttpPost("stt-endpoints/{id}/set-default")]
    public async Task<IActionResult> SetDefaultSttEndpoint(int id)
    {
        var success = await _sttService.SetDefaultEndpointAsync(id);
        if (!success) return NotFound();
        // The body is built from the route id and constants, not re-read from storage.
        return Ok(new { Id = id, IsDefault = true, IsActive = true, Message = "기본 클라우드 전사 프로바이더로 설정되었습니다." });
    }

    [HttpPost("stt-endpoints/{id}/test")]
    public async Task<IActionResult> TestSttEndpoint(int id)
    {
        // The endpoint is tested by id alone; the key and URL arguments are null.
        var result = await _sttService.TestEndpointAsync(id, null, null);
        return Ok(result);
    }

    [HttpPost("stt-endpoints/test-direct")]
    public async Task<IActionResult> TestSttDirect([FromQuery] string endpointUrl, [FromQuery] string apiKey)
    {
        // This is the reverse of TestSttEndpoint: id 0 is passed with the query-string URL and key
        // instead of a stored id.
        var result = await _sttService.TestEndpointAsync(0, apiKey, endpointUrl);
        return Ok(result);
    }

    [HttpGet("stt-usage")]
    public async Task<IActionResult> GetSttUsageReport()
    {
        var report = await _sttService.GetUsageReportAsync();
        return Ok(report);
    }

    [HttpGet("usage")]
    public async Task<IActionResult> GetUsageReport()
    {
        // Loads the entire UsageLogs table without change tracking and aggregates in memory. An
        // empty table gives zero totals and empty summary lists.
        var logs = await _db.UsageLogs.AsNoTracking().ToListAsync();

        var totalRequests = logs.Count;
        var totalPromptTokens = logs.Sum(l => l.PromptTokens);
        var totalCompletionTokens = logs.Sum(l => l.CompletionTokens);
        var totalCost = logs.Sum(l => l.CalculatedCost);

        // Groups by the UserId and UserEmail pair, so one user whose logged email changed appears
        // as two rows. Summaries are listed by cost, highest first.
        var userSummaries = logs
            .GroupBy(l => new { l.UserId, l.UserEmail })
            .Select(g => new UserUsageSummaryDto(
                g.Key.UserId,
                g.Key.UserEmail,
                g.Count(),
                g.Sum(x => x.TotalTokens),
                g.Sum(x => x.CalculatedCost)))
            .OrderByDescending(u => u.TotalCost)
            .ToList();

        // The ModelId key is passed as both the id and the name of each model summary.
        var modelSummaries = logs
            .GroupBy(l => l.ModelId)
            .Select(g => new ModelUsageSummaryDto(
                g.Key,
                g.Key,
                g.Count(),
                g.Sum(x => x.TotalTokens),
                g.Sum(x => x.CalculatedCost)))
            .OrderByDescending(m => m.TotalCost)
            .ToList();

        var report = new UsageReportDto(totalRequests, totalPromptTokens, totalCompletionTokens, totalCost, userSummaries, modelSummaries);
        return Ok(report);
    }
}
