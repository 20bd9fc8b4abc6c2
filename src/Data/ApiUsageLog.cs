/*
 * Stores one usage row per recorded model call, with its token counts and cost; the admin usage
 * report groups these rows by user and by model.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvaDex.Api.Data;

public class ApiUsageLog
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    [MaxLength(150)]
    public string UserEmail { get; set; } = string.Empty;

    [MaxLength(100)]
    public string ModelId { get; set; } = string.Empty;

    public int PromptTokens { get; set; }

    public int CompletionTokens { get; set; }

    public int TotalTokens { get; set; }

    /// <summary>
    /// Six decimal places keep small per-call costs.
    /// </summary>
    [Column(TypeName = "decimal(18, 6)")]
    public decimal CalculatedCost { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
