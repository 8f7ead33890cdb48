// Stand-in for the RaldaFen web service: the endpoints the add-in calls, over HTTPS on this machine,
// one account, everything in memory. Its sign-in is a plain stand-in: opening the device URL stands
// for signing in and approving the code. What it receives is written to standard output.
// Start: RaldaFenServer --port 5443 [--offer-version V --offer-url U --offer-notes N]; the certificate
// comes from the PEM files named by RALDAFEN_CERT and RALDAFEN_KEY.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace RaldaFenServer;

public class Service
{
    private readonly object _lock = new();
    private readonly Dictionary<string, (string UserCode, bool Approved)> _devices = new();
    private readonly Dictionary<string, string> _sessions = new();     // refresh token -> access token
    private readonly List<JsonObject> _inbox = new();
    private readonly HashSet<string> _acked = new();
    private readonly Dictionary<string, byte[]> _files = new();

    // Sending views is part of the Studio plan. The account starts unpaid; only a test's own call,
    // in its own process, puts it on Studio.
    public bool Studio { get; set; }

    // The add-in build that /api/plugin/latest offers ({version, url, notes}), from the start options.
    public JsonObject? Latest { get; set; }

    public static void Main(string[] args)
    {
        var opts = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
        var service = new Service();
        if (opts.TryGetValue("offer-version", out var version))
            service.Latest = new JsonObject
            {
                ["version"] = version,
                ["url"] = opts.GetValueOrDefault("offer-url", ""),
                ["notes"] = opts.GetValueOrDefault("offer-notes", ""),
            };
        var app = Create("https://localhost:" + opts.GetValueOrDefault("port", "5443"), service);
        app.Run();
    }

    public static WebApplication Create(string url, Service service)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var cert = X509Certificate2.CreateFromPemFile(
            Environment.GetEnvironmentVariable("RALDAFEN_CERT") ?? "cert.pem", Environment.GetEnvironmentVariable("RALDAFEN_KEY") ?? "key.pem");
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        service.Map(app);
        return app;
    }

    private static string NewCode(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
    private static string Base(HttpRequest r) => r.Scheme + "://" + r.Host;
    private static IResult Error(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);

    private static async Task<JsonObject> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }

    private bool Authorized(HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        lock (_lock) return h.StartsWith("Bearer ") && _sessions.ContainsValue(h[7..]);
    }

    private JsonObject NewSession()
    {
        string access = NewCode(24), refresh = NewCode(24);
        _sessions[refresh] = access;
        return new JsonObject { ["accessToken"] = access, ["refreshToken"] = refresh };
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/api/auth/device/start", async (HttpRequest r) =>
        {
            var client = (await Body(r))["client"]?.ToString();
            string device = NewCode(16), user = NewCode(4);
            lock (_lock) _devices[device] = (user, false);
            Console.WriteLine("device start: " + client + " " + user);
            return Results.Json(new JsonObject
            {
                ["deviceCode"] = device, ["userCode"] = user, ["verificationUrlComplete"] = Base(r) + "/device?code=" + user,
            });
        });
        app.MapGet("/device", (string code) =>
        {
            lock (_lock)
            {
                var device = _devices.FirstOrDefault(d => d.Value.UserCode == code).Key;
                if (device == null) return Results.Text("Unknown code.", statusCode: 404);
                _devices[device] = (code, true);
            }
            return Results.Text("Approved. Return to Revit and click OK.");
        });
        app.MapPost("/api/auth/device/poll", async (HttpRequest r) =>
        {
            var device = (await Body(r))["deviceCode"]?.ToString() ?? "";
            lock (_lock)
            {
                if (!_devices.TryGetValue(device, out var d)) return Error(400, "invalid_grant");
                if (!d.Approved) return Results.Json(new JsonObject { ["status"] = "pending" });
                _devices.Remove(device);
                var session = NewSession();
                session["status"] = "approved";
                return Results.Json(session);
            }
        });
        app.MapPost("/api/auth/refresh", async (HttpRequest r) =>
        {
            var refresh = (await Body(r))["refreshToken"]?.ToString() ?? "";
            lock (_lock) return _sessions.Remove(refresh) ? Results.Json(NewSession()) : Error(401, "invalid_grant");
        });
        // The add-in's own calls need the bearer token of a live session.
        var signedIn = app.MapGroup("/api").AddEndpointFilter((c, next) =>
            Authorized(c.HttpContext.Request) ? next(c) : ValueTask.FromResult<object?>(Error(401, "unauthorized")));
        signedIn.MapPost("/plugin/rhino-link/push", async (HttpRequest r) =>
        {
            if (!Studio) return Error(403, "plan_required");
            var body = await Body(r);
            var image = body["image"]?.ToString() ?? "";
            const string prefix = "data:image/png;base64,";
            byte[] png;
            try { png = image.StartsWith(prefix) ? Convert.FromBase64String(image[prefix.Length..]) : throw new FormatException(); }
            catch (FormatException) { return Error(400, "bad_image"); }
            var id = NewCode(8);
            lock (_lock) _files[id] = png;
            Console.WriteLine($"push: name={body["name"]} viewType={body["viewType"]} image={png.Length} bytes of PNG");
            return Results.Json(new JsonObject { ["id"] = id, ["imageUrl"] = Base(r) + "/files/" + id });
        });
        signedIn.MapPost("/plugin/link/context", async (HttpRequest r) =>
        {
            var body = await Body(r);
            Console.WriteLine("context: " + body.ToJsonString());
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        signedIn.MapPost("/panel/link-code", (HttpRequest r) =>
            Results.Json(new JsonObject { ["url"] = Base(r) + "/panel?code=" + NewCode(16) }));
        signedIn.MapGet("/plugin/link/inbox", (HttpRequest r) =>
        {
            lock (_lock) return Results.Json(new JsonObject { ["item"] = _inbox.FirstOrDefault(i => !_acked.Contains(i["id"]!.ToString()))?.DeepClone() });
        });
        signedIn.MapPost("/plugin/link/inbox/ack", async (HttpRequest r) =>
        {
            var id = (await Body(r))["id"]?.ToString() ?? "";
            lock (_lock)
            {
                if (!_inbox.Any(i => i["id"]!.ToString() == id)) return Error(404, "not_found");
                _acked.Add(id);
            }
            Console.WriteLine("ack: " + id);
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        app.MapGet("/files/{id}", (string id) =>
        {
            lock (_lock) return _files.TryGetValue(id, out var bytes) ? Results.Bytes(bytes) : Results.NotFound();
        });
        // What the web app's Send to Revit does: the file is the body.
        app.MapPost("/api/web/send-to-revit", async (HttpRequest r, string? kind, string? name, double? realHeightM) =>
        {
            using var ms = new MemoryStream();
            await r.Body.CopyToAsync(ms);
            var id = NewCode(8);
            lock (_lock)
            {
                _files[id] = ms.ToArray();
                _inbox.Add(new JsonObject
                {
                    ["id"] = id, ["kind"] = kind ?? "model", ["name"] = name ?? "Model",
                    ["url"] = Base(r) + "/files/" + id, ["realHeightM"] = realHeightM,
                });
            }
            Console.WriteLine($"queued: {kind ?? "model"} {name} {ms.Length} bytes");
            return Results.Json(new JsonObject { ["id"] = id });
        });
        app.MapGet("/api/plugin/latest", () =>
            Results.Json(Latest == null ? new JsonObject() : new JsonObject { ["revit"] = Latest.DeepClone() }));
    }
}
