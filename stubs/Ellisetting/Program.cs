// Stand-in for the outside settings/API server "Ellisetting", which can't be had here.
// It serves each service's config from the file SERVICE.json of its data folder, and records
// every POST and PUT as one JSON line in received.log of that folder.
// Start: dotnet run -- --urls http://127.0.0.1:5100 [--data FOLDER]; the data folder defaults to data/.
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string data = builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data");
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
object logLock = new object();

app.MapGet("/apiAuths", (string service) =>
    File.Exists(Path.Combine(data, service + ".json")) ? Results.Ok() : Results.StatusCode(StatusCodes.Status403Forbidden));

app.MapGet("/apiConfig", (string service) =>
{
    string file = Path.Combine(data, service + ".json");
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
});

app.MapMethods("/{**route}", new[] { "POST", "PUT" }, async (HttpContext context, string route) =>
{
    var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
    string line = JsonSerializer.Serialize(new
    {
        method = context.Request.Method,
        route,
        username = context.Request.Headers["username"].ToString(),
        apikey = context.Request.Headers["apikey"].ToString(),
        form = form?.ToDictionary(field => field.Key, field => field.Value.ToString())
    }, json);
    lock (logLock)
    {
        File.AppendAllText(Path.Combine(data, "received.log"), line + Environment.NewLine);
    }
    return "Received " + route;
});

app.Run();
