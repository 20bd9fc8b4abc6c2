/*
 * Transcribes audio by trying active STT endpoints in turn until one returns a usable reply,
 * logging every attempt with its status and cost. It also tests endpoints, edits endpoint records
 * and sums the logs into a usage report. SendAsync is the one HTTP path for both transcription and
 * testing. It turns every outcome, thrown errors included, into a status tuple, so callers decide
 * only by whether a result came back.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using DalvaDex.Api.Data;
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore;

namespace DalvaDex.Api.Services
{
    public interface ISttProxyService
    {
        Task<SttTranscribeResponse> TranscribeAsync(int userId, string userEmail, SttTranscribeRequest request, byte[]? audioBytes = null, string? contentType = null, string? fileName = null);
        Task<SttTestResultDto> TestEndpointAsync(int endpointId, string? testApiKey = null, string? testEndpointUrl = null);
        Task<List<SttProviderEndpointDto>> GetAllEndpointsAsync();
        Task<SttProviderEndpointDto> CreateEndpointAsync(CreateSttEndpointDto dto);
        Task<SttProviderEndpointDto> UpdateEndpointAsync(int id, UpdateSttEndpointDto dto);
        Task<bool> DeleteEndpointAsync(int id);
        Task<bool> SetDefaultEndpointAsync(int id);
        Task<SttUsageReportDto> GetUsageReportAsync();
    }

    public class SttProxyService : ISttProxyService
    {
        private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        private readonly AppDbContext _db;
        private readonly HttpClient _http;

        public SttProxyService(AppDbContext db, HttpClient http)
        {
            _db = db;
            _http = http;
        }

        public async Task<SttTranscribeResponse> TranscribeAsync(int userId, string userEmail, SttTranscribeRequest request, byte[]? audioBytes = null, string? contentType = null, string? fileName = null)
        {
            // Raw bytes from a multipart upload come first; otherwise the Base64 field is decoded,
            // and invalid Base64 throws FormatException before any endpoint is tried.
            audioBytes ??= Convert.FromBase64String(request.AudioBase64 ?? "");
            // The requested provider, else the default one, goes first; the others follow by FallbackPriority.
            var endpoints = await _db.SttProviderEndpoints.Where(e => e.IsActive).OrderBy(e => e.FallbackPriority).ThenBy(e => e.Id).ToListAsync();
            // Provider may match either ProviderType or Name. Example: A (priority 1), B (priority
            // 2, default) and C (priority 3), with no provider match, give the order B, A, C.
            var first = endpoints.FirstOrDefault(e => e.ProviderType == request.Provider || e.Name == request.Provider) ?? endpoints.FirstOrDefault(e => e.IsDefault);
            if (first != null && endpoints.Remove(first)) endpoints.Insert(0, first);

            foreach (var ep in endpoints)
            {
                // A request's Model, Language or Prompt overrides the endpoint's own value on
                // every attempt, not just the first.
                var modelId = request.Model ?? ep.ModelId;
                var (status, result, error, ms) = await SendAsync(ep, audioBytes, contentType, fileName, modelId, request.Language ?? ep.Language, request.Prompt ?? ep.Prompt, request.Temperature);
                var seconds = result?.Duration ?? 0;
                // CostPerSecond wins when positive; otherwise CostPerMinute is prorated, so 90
                // seconds at 0.006 per minute costs 90 × 0.006 / 60 = 0.009. A failed attempt
                // costs 0.
                var cost = result == null ? 0m : ep.CostPerSecond > 0 ? (decimal)seconds * ep.CostPerSecond : (decimal)seconds * ep.CostPerMinute / 60m;
                var text = result?.Text ?? "";
                // Each attempt is saved before the next one starts, so earlier rows stay even when
                // a later endpoint succeeds. The preview holds the transcript or the error body,
                // cut to 1,000 characters.
                _db.SttUsageLogs.Add(new SttUsageLog
                {
                    UserId = userId, UserEmail = userEmail, EndpointId = ep.Id, Provider = ep.ProviderType, ModelId = modelId,
                    AudioDurationSeconds = seconds, CalculatedCost = cost, LatencyMs = ms, StatusCode = status,
                    TranscriptPreview = (result == null ? error : text) is var p && p.Length > 1000 ? p[..1000] : p
                });
                await _db.SaveChangesAsync();

                if (result != null)
                {
                    // Confidence is e raised to the mean avg_logprob of the segments: segments at
                    // -0.1 and -0.3 average -0.2, which gives about 0.82. With no segments the
                    // result is e^0 = 1.
                    var confidence = Math.Exp(result.Segments?.Select(s => s.AvgLogprob).DefaultIfEmpty(0).Average() ?? 0);
                    return new SttTranscribeResponse(text, confidence, result.Language ?? request.Language ?? ep.Language, seconds, ep.ProviderType, modelId, ms, cost);
                }
            }
            // Each failed attempt's status and error stand in its SttUsageLog.
            throw new InvalidOperationException("사용 가능한 STT 엔드포인트가 모두 실패했습니다.");
        }

        public async Task<SttTestResultDto> TestEndpointAsync(int endpointId, string? testApiKey = null, string? testEndpointUrl = null)
        {
            // endpointId 0 with a test URL builds an unsaved endpoint from that URL and key; 0
            // without a URL picks the endpoint marked IsDefault. Any other id loads that row, even
            // an inactive one, and a missing row gives a failed 404 result.
            var ep = endpointId == 0 && !string.IsNullOrWhiteSpace(testEndpointUrl)
                ? new SttProviderEndpoint { EndpointUrl = testEndpointUrl, ApiKey = testApiKey ?? "" }
                : await _db.SttProviderEndpoints.FirstOrDefaultAsync(e => endpointId == 0 ? e.IsDefault : e.Id == endpointId);
            if (ep == null) return new SttTestResultDto(false, 404, 0, $"STT Endpoint {endpointId} not found.");

            // Half a second of silence: 16 kHz, mono, 16-bit PCM.
            using var wav = new MemoryStream();
            using (var w = new BinaryWriter(wav))
            {
                // The header sizes follow from the silence: 8,000 samples × 2 bytes = 16,000 data
                // bytes, a byte rate of 16,000 × 2 = 32,000, a block align of 2, and a RIFF size
                // of 36 header bytes plus 16,000.
                w.Write("RIFF"u8); w.Write(36 + 16000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(16000); w.Write(new byte[16000]);
            }
            var (status, result, error, ms) = await SendAsync(ep, wav.ToArray(), "audio/wav", "test.wav", ep.ModelId, ep.Language, ep.Prompt, ep.Temperature);
            return new SttTestResultDto(result != null, status, ms, result == null ? error : result.Text ?? "");
        }

        private async Task<(int Status, TranscriptionResponse? Result, string Error, int Ms)> SendAsync(
            SttProviderEndpoint ep, byte[] audio, string? contentType, string? fileName, string model, string language, string? prompt, double temperature)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var file = new ByteArrayContent(audio);
                // A missing or empty content type is sent as application/octet-stream, and a
                // missing file name as audio.wav.
                file.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
                // Temperature uses the invariant culture, so 0.5 never turns into 0,5 under
                // another locale. verbose_json asks for the duration, language and segments that
                // TranscribeAsync reads.
                using var form = new MultipartFormDataContent
                {
                    { file, "file", fileName ?? "audio.wav" },
                    { new StringContent(model), "model" },
                    { new StringContent(language), "language" },
                    { new StringContent(temperature.ToString(CultureInfo.InvariantCulture)), "temperature" },
                    { new StringContent("verbose_json"), "response_format" }
                };
                if (prompt != null) form.Add(new StringContent(prompt), "prompt");
                using var message = new HttpRequestMessage(HttpMethod.Post, ep.EndpointUrl) { Content = form };
                if (ep.ApiKey != "") message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ep.ApiKey);
                // ExtraHeadersJson must be a JSON object of string values, and null means no extra
                // headers. Invalid JSON ends in the 502 catch below. TryAddWithoutValidation
                // returns false instead of throwing for names it cannot place on a request, so
                // those entries are dropped.
                foreach (var h in JsonSerializer.Deserialize<Dictionary<string, string>>(ep.ExtraHeadersJson ?? "{}") ?? new())
                    message.Headers.TryAddWithoutValidation(h.Key, h.Value);

                using var response = await _http.SendAsync(message);
                var body = await response.Content.ReadAsStringAsync();
                // Only a success status is parsed; otherwise the raw body becomes the error text.
                // A success body that deserializes to null also counts as a failure.
                var result = response.IsSuccessStatusCode ? JsonSerializer.Deserialize<TranscriptionResponse>(body, Wire) : null;
                return ((int)response.StatusCode, result, body, (int)sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // Any thrown error, such as a network failure or malformed JSON, is reported as
                // status 502 with its message, so the fallback loop simply moves on.
                return (502, null, ex.Message, (int)sw.ElapsedMilliseconds);
            }
        }

        public async Task<List<SttProviderEndpointDto>> GetAllEndpointsAsync() =>
            (await _db.SttProviderEndpoints.AsNoTracking().OrderBy(e => e.Id).ToListAsync()).Select(ToDto).ToList();

        // Positional: the arguments follow SttProviderEndpointDto's field order.
        private static SttProviderEndpointDto ToDto(SttProviderEndpoint e) => new(
            e.Id, e.Name, e.ProviderType, e.EndpointUrl, e.ApiKey,
            e.ModelId, e.Method, e.Language, e.Prompt ?? "", e.Temperature,
            e.CostPerMinute, e.CostPerSecond,
            e.IsDefault, e.IsActive, e.FallbackPriority, e.ExtraHeadersJson ?? "", e.CreatedAt, e.UpdatedAt);

        // Copies every field the DTO carries (not null) onto the entity's field of the same name.
        private static SttProviderEndpoint Apply(object dto, SttProviderEndpoint e)
        {
            // Every DTO property must have a settable entity property of the same name, or the
            // null-forgiving GetProperty throws. Null values are skipped, so an update leaves
            // those fields alone. A non-nullable value-type property is never null and always
            // overwrites. Strings are trimmed.
            foreach (var p in dto.GetType().GetProperties())
                if (p.GetValue(dto) is { } v) typeof(SttProviderEndpoint).GetProperty(p.Name)!.SetValue(e, v is string s ? s.Trim() : v);
            return e;
        }

        public async Task<SttProviderEndpointDto> CreateEndpointAsync(CreateSttEndpointDto dto)
        {
            // The generated Id is set once SaveChangesAsync returns, so the returned DTO carries
            // it.
            var e = Apply(dto, new SttProviderEndpoint());
            _db.SttProviderEndpoints.Add(e);
            await _db.SaveChangesAsync();
            return ToDto(e);
        }

        public async Task<SttProviderEndpointDto> UpdateEndpointAsync(int id, UpdateSttEndpointDto dto)
        {
            // FindAsync returns a tracked entity, so the changes made by Apply are saved below; an
            // unknown id throws KeyNotFoundException. UpdatedAt is set after Apply and so
            // overrides any value the DTO gave it.
            var e = Apply(dto, await _db.SttProviderEndpoints.FindAsync(id) ?? throw new KeyNotFoundException());
            e.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
            return ToDto(e);
        }

        public async Task<bool> DeleteEndpointAsync(int id)
        {
            var e = await _db.SttProviderEndpoints.FindAsync(id);
            if (e == null) return false;
            _db.SttProviderEndpoints.Remove(e);
            await _db.SaveChangesAsync();
            return true;
        }

        public async Task<bool> SetDefaultEndpointAsync(int id)
        {
            var all = await _db.SttProviderEndpoints.ToListAsync();
            var e = all.FirstOrDefault(x => x.Id == id);
            if (e == null) return false;
            // Clears the flag on every other row so that exactly one default remains. The new
            // default is also activated, because TranscribeAsync only considers active endpoints.
            foreach (var x in all) x.IsDefault = x == e;
            e.IsActive = true;
            await _db.SaveChangesAsync();
            return true;
        }

        public async Task<SttUsageReportDto> GetUsageReportAsync()
        {
            // All logs are loaded and summed in memory. Failed attempts count as requests but add
            // 0 seconds and 0 cost.
            var logs = await _db.SttUsageLogs.AsNoTracking().ToListAsync();
            // Users are grouped by id and email together, so one id seen with two emails gives two
            // rows. Both lists are sorted by total cost, highest first.
            var users = logs.GroupBy(l => new { l.UserId, l.UserEmail })
                .Select(g => new SttUserUsageDto(g.Key.UserId, g.Key.UserEmail, g.Count(), g.Sum(x => x.AudioDurationSeconds), g.Sum(x => x.CalculatedCost)))
                .OrderByDescending(u => u.TotalCost).ToList();
            var providers = logs.GroupBy(l => l.Provider)
                .Select(g => new SttProviderUsageDto(g.Key, g.Count(), g.Sum(x => x.AudioDurationSeconds), g.Sum(x => x.CalculatedCost)))
                .OrderByDescending(p => p.TotalCost).ToList();
            return new SttUsageReportDto(logs.Count, logs.Sum(l => l.AudioDurationSeconds), logs.Sum(l => l.CalculatedCost), users, providers);
        }
    }
}
