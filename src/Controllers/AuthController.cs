/*
 * Answers the account routes: register and login check that email and password are not blank, pass
 * the request to IAuthService and turn its exceptions into HTTP statuses. The me route looks the
 * caller up by the email claim of a validated JWT. Exceptions other than the two caught types
 * reach the handler in Program.cs, which logs them and answers 500.
 */
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace DalvaDex.Api.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AuthController : ControllerBase
    {
        private readonly IAuthService _authService;

        public AuthController(IAuthService authService)
        {
            _authService = authService;
        }

        [HttpPost("register")]
        public async Task<IActionResult> Register([FromBody] RegisterDto dto)
        {
            // A blank or whitespace-only field answers 400 before the service is called.
            if (string.IsNullOrWhiteSpace(dto.Email) || string.IsNullOrWhiteSpace(dto.Password))
            {
                return BadRequest(new ErrorResponse<string>("이메일과 비밀번호는 필수 항목입니다."));
            }

            try
            {
                return Ok(await _authService.RegisterAsync(dto));
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from the service answers 409 with its message; the
                // tests get this by registering an address a second time.
                return Conflict(new ErrorResponse<string>(ex.Message));
            }
        }

        [HttpPost("login")]
        public async Task<IActionResult> Login([FromBody] LoginDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.Email) || string.IsNullOrWhiteSpace(dto.Password))
            {
                return BadRequest(new ErrorResponse<string>("이메일과 비밀번호는 필수 항목입니다."));
            }

            try
            {
                return Ok(await _authService.LoginAsync(dto));
            }
            catch (UnauthorizedAccessException ex)
            {
                // The tests get 401 here for both a wrong password and an unknown email.
                return Unauthorized(new ErrorResponse<string>(ex.Message));
            }
        }

        [Authorize]
        [HttpGet("me")]
        public async Task<IActionResult> Me()
        {
            var user = await _authService.GetUserByEmailAsync(User.FindFirstValue(ClaimTypes.Email) ?? "");
            if (user == null) return NotFound(new ErrorResponse<string>("사용자를 찾을 수 없습니다."));
            return Ok(user);
        }
    }
}
