/*
 * Accepts speech either as a multipart upload or as a JSON body that carries Base64 audio, turns
 * both into an SttTranscribeRequest, and passes it to ISttProxyService, which tries its endpoints
 * in turn and returns the transcript. Two more routes list the configured endpoints and run a
 * connection test against one of them.
 */
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using System.Text.Json;

namespace DalvaDex.Api.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class SttController : ControllerBase
    {
        private readonly ISttProxyService _sttService;

        public SttController(ISttProxyService sttService)
        {
            _sttService = sttService;
        }

        /// <summary>
        /// The body is read by hand rather than bound to a parameter, so one route can take either
        /// content type; Consumes limits requests to those two.
        /// </summary>
        [HttpPost("transcribe")]
        [Consumes("application/json", "multipart/form-data")]
        public async Task<IActionResult> Transcribe()
        {
            // A missing or non-numeric NameIdentifier gives user id 1 here, not the 0 that
            // LlmController uses; the email falls back to a fixed string. Both go into every
            // SttUsageLog row.
            var userIdStr = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var userEmail = User.FindFirstValue(ClaimTypes.Email) ?? "user@voice.example";
            int userId = int.TryParse(userIdStr, out var id) ? id : 1;

            // If multipart/form-data request
            if (Request.HasFormContentType)
            {
                var form = await Request.ReadFormAsync();
                // The field named file wins; audio is tried only when file is absent.
                var file = form.Files.GetFile("file") ?? form.Files.GetFile("audio");
                
                if (file == null || file.Length == 0)
                {
                    return BadRequest(new ErrorResponse<string>("전송할 오디오 파일(file 또는 audio)이 필요합니다."));
                }

                using var memoryStream = new MemoryStream();
                await file.CopyToAsync(memoryStream);
                var audioBytes = memoryStream.ToArray();

                var language = form["language"].ToString();
                var prompt = form["prompt"].ToString();
                var model = form["model"].ToString();
                var provider = form["provider"].ToString();

                // A blank language becomes ko, while a blank prompt, model or provider becomes
                // null so that the service falls back to each endpoint's own value. The JSON path
                // gets no ko default and uses the endpoint's language when none is sent.
                var request = new SttTranscribeRequest(
                    AudioBase64: null,
                    Language: string.IsNullOrWhiteSpace(language) ? "ko" : language,
                    Prompt: string.IsNullOrWhiteSpace(prompt) ? null : prompt,
                    Model: string.IsNullOrWhiteSpace(model) ? null : model,
                    Provider: string.IsNullOrWhiteSpace(provider) ? null : provider,
                    Temperature: 0
                );

                var result = await _sttService.TranscribeAsync(userId, userEmail, request, audioBytes, file.ContentType ?? "audio/webm", file.FileName ?? "recording.webm");
                return Ok(result);
            }
            else
            {
                using var reader = new StreamReader(Request.Body);
                var json = await reader.ReadToEndAsync();

                if (string.IsNullOrWhiteSpace(json))
                {
                    return BadRequest(new ErrorResponse<string>("요청 본문이 비어있습니다."));
                }

                // Names match regardless of case, so audioBase64 binds to AudioBase64; malformed
                // JSON throws JsonException rather than returning 400.
                var request = JsonSerializer.Deserialize<SttTranscribeRequest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                
                if (request == null || string.IsNullOrWhiteSpace(request.AudioBase64))
                {
                    return BadRequest(new ErrorResponse<string>("AudioBase64 데이터가 필요합니다."));
                }

                var result = await _sttService.TranscribeAsync(userId, userEmail, request);
                return Ok(result);
            }
        }

        [HttpGet("providers")]
        public async Task<IActionResult> GetActiveProviders()
        {
            // Returns every configured endpoint, whether active or not, ordered by Id.
            var endpoints = await _sttService.GetAllEndpointsAsync();
            return Ok(endpoints);
        }

        [HttpPost("test")]
        public async Task<IActionResult> TestConnection([FromQuery] int endpointId = 0)
        {
            // With the default endpointId of 0 and no test URL, the service tests the endpoint
            // marked IsDefault. A failed test still answers 200, with the failure reported inside
            // the result.
            var result = await _sttService.TestEndpointAsync(endpointId);
            return Ok(result);
        }
    }
}
