/*
 * Describes an upstream chat model that admins manage through api/admin/endpoints. ModelId is the
 * name callers give in a request, and the tests expect a request naming none to go to the first
 * active endpoint listed.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvaDex.Api.Data;

public class ServiceModelEndpoint
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(100)]
    public string ModelId { get; set; } = string.Empty;

    [Required]
    [MaxLength(150)]
    public string ModelName { get; set; } = string.Empty;

    [MaxLength(50)]
    public string Provider { get; set; } = string.Empty;

    [Required]
    [MaxLength(500)]
    public string EndpointUrl { get; set; } = string.Empty;

    [MaxLength(500)]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Rates are per 1000 tokens: in the tests, 1000 prompt and 500 completion tokens at rates 1
    /// and 2 cost 2.
    /// </summary>
    [Column(TypeName = "decimal(18, 6)")]
    public decimal CostPer1kPromptTokens { get; set; }

    [Column(TypeName = "decimal(18, 6)")]
    public decimal CostPer1kCompletionTokens { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
