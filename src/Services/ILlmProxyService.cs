using DalvaDex.Api.Dtos;
using DalvaDex.Api.Models;
using DalvaDex.Api.Data;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Text.Json;

namespace DalvaDex.Api.Services
{
    public interface ILlmProxyService
    {
        Task<LlmGenerateResponse> GenerateAsync(int userId, string userEmail, LlmGenerateRequest request);
        Task<LlmGenerateResponse> ChatAsync(int userId, string userEmail, LlmChatRequest request);
    }
}
