/*
 * Account row. Role starts as "User" and IsActive as true, and LastLoginAt stays null until a
 * login sets it, as the admin user list in the tests shows.
 */
using System.ComponentModel.DataAnnotations;

namespace DalvaDex.Api.Data;

public class User
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(150)]
    public string Email { get; set; } = string.Empty;

    [Required]
    [MaxLength(200)]
    public string PasswordHash { get; set; } = string.Empty;

    [Required]
    [MaxLength(20)]
    public string Role { get; set; } = "User";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? LastLoginAt { get; set; }

    public bool IsActive { get; set; } = true;
}
