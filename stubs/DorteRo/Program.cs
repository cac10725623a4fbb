// Stand-in for the DorteRo server that sendPdbs.exe uploads symbols to; written from the client's
// calls in SendPdbsDotNet/src/Program.cs. It is not the real server.
// Usage: DorteRo DATA_DIR CERT.pfx CERT_PASSWORD EMAIL:PASSWORD [EMAIL:PASSWORD ...]
using System.Collections.Concurrent;
using System.Net;

string dataDir = Path.GetFullPath(args[0]);
var accounts = args.Skip(3).Select(a => a.Split(':', 2)).ToDictionary(a => a[0], a => a[1]);
var sessions = new ConcurrentDictionary<string, string>();
var uploads = new ConcurrentDictionary<string, string>();
const string SessionCookie = "DORTERO_SESSION";

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o =>
{
    o.Limits.MaxRequestBodySize = null;
    o.Listen(IPAddress.Loopback, 443, l => l.UseHttps(args[1], args[2]));
});
var app = builder.Build();

bool HasSession(HttpRequest request) =>
    request.Cookies.TryGetValue(SessionCookie, out var id) && sessions.ContainsKey(id);

// The client escapes email and password before its form encoding escapes them again, so the
// form value is unescaped once more here.
app.MapPost("/api/authenticate.php", (HttpContext ctx) =>
{
    var form = ctx.Request.Form;
    string email = Uri.UnescapeDataString(form["email"].ToString());
    string password = Uri.UnescapeDataString(form["password"].ToString());
    if (!accounts.TryGetValue(email, out var expected) || expected != password)
    {
        return Results.Text("false");
    }
    string id = Guid.NewGuid().ToString("N");
    sessions[id] = email;
    ctx.Response.Cookies.Append(SessionCookie, id);
    return Results.Text("true");
});

// Answers with an upload address on this server, as a storage service's signed URL would be.
app.MapPost("/api/symbols.php", (HttpContext ctx) =>
{
    if (!HasSession(ctx.Request))
    {
        return Results.Json(new Dictionary<string, string> { ["Error"] = "Not logged in" });
    }
    var form = ctx.Request.Form;
    string target = Path.Combine(dataDir, form["dbName"], form["appName"] + "-" + form["appVersion"], form["symFileName"]);
    string token = Guid.NewGuid().ToString("N");
    uploads[token] = target;
    return Results.Json(new Dictionary<string, string> { ["url"] = "https://" + ctx.Request.Host + "/upload/" + token });
});

app.MapPut("/upload/{token}", async (HttpContext ctx, string token) =>
{
    if (!uploads.TryRemove(token, out var target))
    {
        return Results.NotFound();
    }
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    using (var file = File.Create(target))
    {
        await ctx.Request.Body.CopyToAsync(file);
    }
    return Results.Ok();
});

app.MapDelete("/api/symbols.php", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    string folder = Path.Combine(dataDir, q["dbName"], q["appName"] + "-" + q["appVersion"]);
    if (!HasSession(ctx.Request))
    {
        return Results.Json(new Dictionary<string, string> { ["Status"] = "Failed", ["Error"] = "Not logged in" });
    }
    if (!Directory.Exists(folder))
    {
        return Results.Json(new Dictionary<string, string> { ["Status"] = "Failed", ["Error"] = "No symbols stored" });
    }
    Directory.Delete(folder, true);
    return Results.Json(new Dictionary<string, string> { ["Status"] = "Success" });
});

app.Run();
