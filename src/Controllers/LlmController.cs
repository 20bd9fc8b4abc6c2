/*
 * Exposes two authenticated POST routes that turn the caller's token claims into a user id and
 * email and hand the request to ILlmProxyService, returning its completion with 200. Generate
 * takes a single prompt; Chat takes a full message list.
 */
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace DalvaDex.Api.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class LlmController : ControllerBase
    {
        private readonly ILlmProxyService _llmService;

        public LlmController(ILlmProxyService llmService)
        {
            _llmService = llmService;
        }

        [HttpPost("generate")]
        public async Task<IActionResult> Generate([FromBody] LlmGenerateRequest request)
        {
            // A missing or non-numeric NameIdentifier claim gives user id 0, and a missing email
            // claim a fixed fallback string; the service uses both only for the usage log.
            var userIdStr = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var userEmail = User.FindFirstValue(ClaimTypes.Email) ?? "unknown@user";
            int userId = int.TryParse(userIdStr, out var id) ? id : 0;

            if (string.IsNullOrWhiteSpace(request.Prompt))
            {
                return BadRequest(new ErrorResponse<string>("Prompt는 필수 항목입니다."));
            }

            var result = await _llmService.GenerateAsync(userId, userEmail, request);
            return Ok(result);
        }

        [HttpPost("chat")]
        public async Task<IActionResult> Chat([FromBody] LlmChatRequest request)
        {
            var userIdStr = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var userEmail = User.FindFirstValue(ClaimTypes.Email) ?? "unknown@user";
            int userId = int.TryParse(userIdStr, out var id) ? id : 0;

            // Unlike Generate, no field is checked here, so an empty message list goes to the
            // service as it is.
            var result = await _llmService.ChatAsync(userId, userEmail, request);
            return Ok(result);
        }
    }
}
