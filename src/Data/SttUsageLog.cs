/*
 * Records one speech-to-text request: who made it, which endpoint and model, audio length, cost,
 * latency, status and a transcript preview. AdminController counts these rows and sums
 * CalculatedCost into its statistics.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvaDex.Api.Data;

public class SttUsageLog
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    [MaxLength(150)]
    public string UserEmail { get; set; } = string.Empty;

    /// <summary>
    /// Refers to an endpoint only by integer id; this class has no navigation property for it.
    /// </summary>
    public int EndpointId { get; set; }

    [MaxLength(50)]
    public string Provider { get; set; } = string.Empty;

    [MaxLength(100)]
    public string ModelId { get; set; } = string.Empty;

    public double AudioDurationSeconds { get; set; }

    [Column(TypeName = "decimal(18, 6)")]
    public decimal CalculatedCost { get; set; }

    public int LatencyMs { get; set; }

    public int StatusCode { get; set; } = 200;

    /// <summary>
    /// The preview column holds at most 1000 characters.
    /// </summary>
    [MaxLength(1000)]
    public string TranscriptPreview { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
