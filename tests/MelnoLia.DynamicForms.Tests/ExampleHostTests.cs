/*
 * Boots the real example host in memory against a fresh PostgreSQL database, with the reconciler
 * off and bearer tokens checked against an HMAC key made per run. It then checks that an
 * unauthenticated call is refused and that a signed token's active_app claim becomes the tenant of
 * a created form. The finally block drops the database whether or not the assertions pass.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using MelnoLia.DynamicForms.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace MelnoLia.DynamicForms.Tests;

/// <summary>The example host's start: schema applied, controllers served, tenant read from a bearer token.</summary>
public sealed class ExampleHostTests
{
    [Fact]
    public async Task Example_host_serves_the_module_to_a_bearer_token()
    {
        // The 32-byte key signs the token below and is also handed to the host, base64-encoded, as
        // its only signing key, so a token signed with any other key would not validate.
        var key = RandomNumberGenerator.GetBytes(32);
        var tenant = Guid.NewGuid();
        var connection = ModuleHarness.NewDatabaseConnection();
        // The issuer, audience and key settings must match the token built below; any mismatch
        // would also turn the authenticated request into a 401.
        await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseEnvironment("Testing")
            .UseSetting("ConnectionStrings:DefaultConnection", connection)
            .UseSetting("DynamicForms:Runtime:ReconcilerEnabled", "false")
            .UseSetting("Authentication:Schemes:Bearer:ValidIssuer", "tests")
            .UseSetting("Authentication:Schemes:Bearer:ValidAudiences:0", "dynamicforms")
            .UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Issuer", "tests")
            .UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Value", Convert.ToBase64String(key)));
        using var client = factory.CreateClient();

        try
        {
            // No Authorization header is set yet, so this shows the handlers endpoint requires
            // authentication.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/dynamicforms/handlers")).StatusCode);

            // The active_app claim carries the tenant GUID, and the tenantId assertion further
            // down shows the host takes the tenant from it.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = "tests",
                Audience = "dynamicforms",
                Claims = new Dictionary<string, object> { ["sub"] = "tester", ["active_app"] = tenant.ToString() },
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256),
            }));
            var created = await client.PostAsJsonAsync("api/dynamicforms/definitions", new
            {
                key = "intake", title = "Intake", isActive = true,
                actions = new[] { new { handlerKey = "webhook", trigger = "Submit", isEnabled = true } },
            });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var form = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal(tenant, form.GetProperty("tenantId").GetGuid());
            Assert.Equal("Submit", form.GetProperty("actions")[0].GetProperty("trigger").GetString());
        }
        finally
        {
            // A new scope is needed because the context is scoped; this runs even after a failed
            // assertion, so the per-run database is removed either way.
            using var scope = factory.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<DynamicFormsDbContext>().Database.EnsureDeletedAsync();
        }
    }
}
