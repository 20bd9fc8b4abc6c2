/*
 * Registers users with salted PBKDF2 password hashes, checks logins against them, and issues
 * HMAC-signed JWTs whose NameIdentifier, Email and Role claims are what the controllers read back.
 * RegisterAsync writes the salt-and-hash string that LoginAsync later splits and recomputes, and
 * both end in CreateToken.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DalvaDex.Api.Data;
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace DalvaDex.Api.Services
{
    public interface IAuthService
    {
        Task<AuthResponseDto> RegisterAsync(RegisterDto dto);
        Task<AuthResponseDto> LoginAsync(LoginDto dto);
        Task<UserInfoDto?> GetUserByEmailAsync(string email);
    }

    public class AuthService : IAuthService
    {
        private readonly AppDbContext _db;
        private readonly IConfiguration _config;

        public AuthService(AppDbContext db, IConfiguration config)
        {
            _db = db;
            _config = config;
        }

        public async Task<AuthResponseDto> RegisterAsync(RegisterDto dto)
        {
            var email = dto.Email.Trim();
            if (await _db.Users.AnyAsync(u => u.Email == email))
                throw new InvalidOperationException("이미 등록된 이메일입니다.");

            var salt = RandomNumberGenerator.GetBytes(16);
            // The stored value is the Base64 salt, a dot, then the Base64 hash; Base64 never
            // contains a dot, so LoginAsync can split it into exactly two parts. A user gets Admin
            // only when the trimmed email equals the AdminEmail setting exactly, case included.
            var user = new User { Email = email, Role = email == _config["AdminEmail"] ? "Admin" : "User", PasswordHash = $"{Convert.ToBase64String(salt)}.{Convert.ToBase64String(Hash(dto.Password, salt))}" };
            _db.Users.Add(user);
            await _db.SaveChangesAsync();
            return CreateToken(user);
        }

        public async Task<AuthResponseDto> LoginAsync(LoginDto dto)
        {
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Email == dto.Email.Trim());
            // When user is null the first test short-circuits, so parts is never dereferenced. An
            // unknown email, an inactive account and a wrong password all raise the same
            // exception, so the caller cannot tell which one failed.
            var parts = user?.PasswordHash.Split('.');
            if (user == null || parts!.Length != 2 || !user.IsActive
                || !CryptographicOperations.FixedTimeEquals(Hash(dto.Password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1])))
                throw new UnauthorizedAccessException("이메일 또는 비밀번호가 올바르지 않습니다.");

            user.LastLoginAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
            return CreateToken(user);
        }

        /// <summary>
        /// Matches the email exactly as passed, without the trimming done at register and login.
        /// </summary>
        public async Task<UserInfoDto?> GetUserByEmailAsync(string email) =>
            await _db.Users.Where(u => u.Email == email)
                .Select(u => new UserInfoDto(u.Id, u.Email, u.Role, u.CreatedAt, u.LastLoginAt, u.IsActive))
                .FirstOrDefaultAsync();

        /// <summary>
        /// PBKDF2 with SHA-256, 100,000 iterations and a 32-byte output; changing any of these
        /// makes every stored hash fail verification.
        /// </summary>
        private static byte[] Hash(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

        private AuthResponseDto CreateToken(User user)
        {
            // Jwt:Key must be set. The token lasts Jwt:ExpiresMinutes, or 60 when unset, and the
            // response reports the token's ValidTo as its expiry.
            var jwt = _config.GetSection("Jwt");
            var token = new JwtSecurityToken(jwt["Issuer"], jwt["Audience"],
                [new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(ClaimTypes.Email, user.Email), new Claim(ClaimTypes.Role, user.Role)],
                expires: DateTime.UtcNow.AddMinutes(jwt.GetValue("ExpiresMinutes", 60)),
                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(jwt["Key"]!)), SecurityAlgorithms.HmacSha256));
            return new AuthResponseDto(new JwtSecurityTokenHandler().WriteToken(token), user.Email, user.Role, token.ValidTo);
        }
    }
}
