// Example host: does the host program's part for the Dynamic Forms module (loads it, wires its
// runtime, handlers, HTTP clients and mail sender, authenticates with JWT bearer tokens, applies the
// schema and serves the module's controllers), so the module can be started and tried.
using System.Text.Json.Serialization;
using MelnoLia.AMS.Models;
using MelnoLia.DynamicForms;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Example.Mail;
using MelnoLia.DynamicForms.Extensions;
using MelnoLia.DynamicForms.Handlers;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;

await new DynamicFormsModule().InitializeAsync(new ModuleContext(builder.Services, settings));
builder.Services.AddDynamicFormsRuntime(options => settings.GetSection("DynamicForms:Runtime").Bind(options));
builder.Services.AddDynamicFormsBuiltInHandlers();
builder.Services.AddHttpClient(DynamicFormsHttpClientNames.DralaTec, c => c.BaseAddress = new Uri(settings["Upstream:TicketService"]!));
builder.Services.AddHttpClient(DynamicFormsHttpClientNames.AuthServer, c => c.BaseAddress = new Uri(settings["Upstream:AuthServer"]!));
builder.Services.AddSingleton<IDynamicFormsEmailSender>(
    new PickupDirectoryEmailSender(settings["Mail:PickupDirectory"]!, settings["Mail:From"]!));

builder.Services.AddControllers()
    .AddApplicationPart(typeof(DynamicFormsModule).Assembly)
    .AddJsonOptions(o => o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddAuthentication().AddJwtBearer();
builder.Services.AddAuthorization();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    await scope.ServiceProvider.GetRequiredService<DynamicFormsDbContext>().Database.MigrateAsync();
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

/// <summary>The example's entry point, named so that tests can host it.</summary>
public partial class Program;
