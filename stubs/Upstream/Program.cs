// Stand-in for the upstream servers that the bundled handlers call: the ticket service, the auth
// server's admin API and a webhook receiver. It keeps what it is sent in memory, answers as those
// servers do (a new id, or 409 for something it already holds) and lists it on GET, so that the
// example host can be tried on this machine. It is not the real service.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.Create(args);
var secret = app.Configuration["Webhook:Secret"] ?? string.Empty;
var tickets = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
var domains = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
var clients = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
var memberships = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
var webhooks = new ConcurrentQueue<object>();

// Adds the record under its key, or answers 409 when the key is already held.
IResult Create(ConcurrentDictionary<string, object> store, string? key, object record, object response) =>
    string.IsNullOrWhiteSpace(key) ? Results.BadRequest("key field is required")
    : store.TryAdd(key, record) ? Results.Json(response, statusCode: 201)
    : Results.Conflict($"'{key}' already exists");

static string? Text(JsonElement body, string name) =>
    body.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : null;

app.MapPost("api/tickets", (JsonElement body) =>
{
    var id = Guid.NewGuid();
    return Create(tickets, Text(body, "externalReference"), new { id, ticket = body }, new { id });
});
app.MapGet("api/tickets", () => tickets.Values);

app.MapPost("api/admin/passport/domains", (JsonElement body) =>
{
    var id = Guid.NewGuid().ToString();
    return Create(domains, Text(body, "hostname"), new { id, domain = body }, new { id });
});
app.MapGet("api/admin/passport/domains", () => domains.Values);

app.MapPost("api/admin/passport/sso-clients", (JsonElement body) =>
{
    var clientId = Text(body, "client_id");
    var clientSecret = Text(body, "generate_secret") == "True"
        ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
        : null;
    return Create(clients, clientId, new { clientId, client = body }, new { client = new { clientId }, clientSecret });
});
app.MapGet("api/admin/passport/sso-clients", () => clients.Values);

app.MapPost("api/admin/passport/app-memberships", (JsonElement body) =>
{
    var key = $"{Text(body, "user_id")}/{Text(body, "app_id")}";
    return Create(memberships, key, new { membership = body }, new { userId = Text(body, "user_id"), appId = Text(body, "app_id"), role = Text(body, "role") });
});
app.MapGet("api/admin/passport/app-memberships", () => memberships.Values);

// Recomputes the HMAC-SHA256 of the received body with the shared secret, as a receiver must.
app.MapPost("webhooks/{name}", async (string name, HttpRequest request) =>
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    var expected = "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), buffer.ToArray()));
    var received = request.Headers["X-DynamicForms-Signature"].ToString();
    if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(received)))
    {
        return Results.Unauthorized();
    }

    webhooks.Enqueue(new
    {
        name,
        submission = request.Headers["X-DynamicForms-Submission"].ToString(),
        attempt = request.Headers["X-DynamicForms-Attempt"].ToString(),
        body = Encoding.UTF8.GetString(buffer.ToArray()),
    });
    return Results.Ok();
});
app.MapGet("webhooks", () => webhooks);

app.Run();
