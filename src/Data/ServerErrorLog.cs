/*
 * Row written by Program.cs's exception handler for each unhandled exception: type name, message
 * and request path, with CreatedAt in UTC at construction.
 */
using System.ComponentModel.DataAnnotations;

namespace DalvaDex.Api.Data;

public class ServerErrorLog
{
    [Key]
    public int Id { get; set; }

    [MaxLength(200)]
    public string ErrorType { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    [MaxLength(500)]
    public string Endpoint { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
