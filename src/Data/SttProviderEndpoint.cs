/*
 * Describes one stored speech-to-text provider configuration. It holds the connection and request
 * settings, pricing, and flags for default, active and fallback ordering. The attributes set
 * column lengths and required fields, and property initializers supply defaults for new rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvaDex.Api.Data;

public class SttProviderEndpoint
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(150)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string ProviderType { get; set; } = "groq";

    [Required]
    [MaxLength(500)]
    public string EndpointUrl { get; set; } = string.Empty;

    [MaxLength(500)]
    public string ApiKey { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string ModelId { get; set; } = "whisper-large-v3-turbo";

    [Required]
    [MaxLength(50)]
    public string Method { get; set; } = "multipart";

    [MaxLength(1000)]
    public string? Prompt { get; set; } = null;

    [MaxLength(20)]
    public string Language { get; set; } = "ko";

    public double Temperature { get; set; } = 0.0;

    /// <summary>
    /// Extra headers are kept as a raw JSON string of at most 1000 characters and are not parsed
    /// here.
    /// </summary>
    [MaxLength(1000)]
    public string? ExtraHeadersJson { get; set; } = null;

    /// <summary>
    /// Per-minute and per-second rates are stored independently, so editing one leaves the other
    /// unchanged. decimal(18, 6) keeps six fractional digits.
    /// </summary>
    [Column(TypeName = "decimal(18, 6)")]
    public decimal CostPerMinute { get; set; } = 0.0005m; // e.g. $0.0005 per minute

    [Column(TypeName = "decimal(18, 6)")]
    public decimal CostPerSecond { get; set; } = 0.000008m; // e.g. $8.0e-6 per second

    public bool IsDefault { get; set; } = false;

    public bool IsActive { get; set; } = true;

    public int FallbackPriority { get; set; } = 1;

    /// <summary>
    /// The timestamp is set when the object is constructed, not when the row is inserted.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? UpdatedAt { get; set; }
}
