/*
 * Immutable records that carry credentials in and return a token, role and expiry, or a user's
 * account details.
 */
namespace DalvaDex.Api.Dtos;

public record RegisterDto(string Email, string Password);
public record LoginDto(string Email, string Password);
public record AuthResponseDto(string Token, string Email, string Role, DateTime ExpiresAt);
public record UserInfoDto(int Id, string Email, string Role, DateTime CreatedAt, DateTime? LastLoginAt, bool IsActive);
