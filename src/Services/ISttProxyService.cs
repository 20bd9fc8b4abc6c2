using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using DalvaDex.Api.Data;
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore;

namespace DalvaDex.Api.Services
{
    public interface ISttProxyService
    {
        Task<SttTranscribeResponse> TranscribeAsync(int userId, string userEmail, SttTranscribeRequest request, byte[]? audioBytes = null, string? contentType = null, string? fileName = null);
        Task<SttTestResultDto> TestEndpointAsync(int endpointId, string? testApiKey = null, string? testEndpointUrl = null);
        Task<List<SttProviderEndpointDto>> GetAllEndpointsAsync();
        Task<SttProviderEndpointDto> CreateEndpointAsync(CreateSttEndpointDto dto);
        Task<SttProviderEndpointDto> UpdateEndpointAsync(int id, UpdateSttEndpointDto dto);
        Task<bool> DeleteEndpointAsync(int id);
        Task<bool> SetDefaultEndpointAsync(int id);
        Task<SttUsageReportDto> GetUsageReportAsync();
    }
}
