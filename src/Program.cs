/*
 * Builds the API host from PostgreSQL through EF Core, the auth service, typed HttpClients for the
 * LLM and speech-to-text proxies, and JWT bearer validation. Before serving it creates the schema
 * if needed, then runs each request through the exception handler, authentication, authorization
 * and the controllers.
 */
using System.Text;
using DalvaDex.Api.Data;
using DalvaDex.Api.Dtos;
using DalvaDex.Api.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
// Issuer, Audience and Key come from this section; a missing Key makes GetBytes throw when the
// bearer options are first built.
var jwt = builder.Configuration.GetSection("Jwt");

builder.Services.AddDbContext<AppDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("Default")));
builder.Services.AddScoped<IAuthService, AuthService>();
builder.Services.AddHttpClient<ILlmProxyService, LlmProxyService>();
builder.Services.AddHttpClient<ISttProxyService, SttProxyService>();
builder.Services.AddControllers();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
{
    ValidIssuer = jwt["Issuer"],
    ValidAudience = jwt["Audience"],
    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"]!)),
    ClockSkew = TimeSpan.Zero
});

var app = builder.Build();
// AdminController's uptime counts from the start, not from the first call that touches it.
System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DalvaDex.Api.Controllers.AdminController).TypeHandle);

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated does nothing to a database that already has tables, so model changes are not
    // applied to it.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

// Every unhandled exception is stored as a ServerErrorLog (see api/admin/stats) and answered 500.
app.UseExceptionHandler(error => error.Run(async context =>
{
    var feature = context.Features.Get<IExceptionHandlerPathFeature>()!;
    var db = context.RequestServices.GetRequiredService<AppDbContext>();
    // Drops entities the failed request left pending, so SaveChangesAsync writes only the error
    // row and does not fail on them again.
    db.ChangeTracker.Clear();
    db.ErrorLogs.Add(new ServerErrorLog { ErrorType = feature.Error.GetType().Name, Message = feature.Error.Message, Endpoint = feature.Path });
    await db.SaveChangesAsync();
    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    await context.Response.WriteAsJsonAsync(new ErrorResponse<string>(feature.Error.Message));
}));
// Authentication runs before authorization so that [Authorize] sees the caller's claims.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
