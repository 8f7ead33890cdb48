using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvveDex;

// Talks to the web service. The plugin never asks for a password, it opens the
// site in the browser and both sides meet in the middle.
internal static class Api
{
    // RALDAFEN_URL points the add-in at another server.
    public static readonly string Base = Environment.GetEnvironmentVariable("RALDAFEN_URL") ?? "https://raldafen.example";
    public const string ClientName = "RaldaFen for Revit";

    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Base),
        Timeout = TimeSpan.FromSeconds(120),
    };

    /// <summary>
    /// Never throws for network or parse failures: every outcome is a JsonObject carrying
    /// "_status", and 0 means no HTTP response arrived at all.
    /// </summary>
    public static JsonObject Post(string path, object body, string? token = null)
    {
        // Revit calls this from its UI thread, and HttpClient.SendAsync hangs on
        // a thread that is blocked waiting. Run the request on a pool thread.
        return Task.Run(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            if (token is not null)
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            try
            {
                var res = await Http.SendAsync(req).ConfigureAwait(false);
                var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                JsonObject data;
                try
                {
                    // An empty body becomes an empty object, and valid JSON that is not an object
                    // (an array or a bare value) also becomes an empty object, so callers only
                    // ever index into an object.
                    data = JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text) as JsonObject ?? new JsonObject();
                }
                catch
                {
                    data = new JsonObject { ["error"] = "bad_response" };
                }
                // Added after parsing, so a body that itself has a "_status" field is overwritten
                // with the real HTTP code.
                data["_status"] = (int)res.StatusCode;
                return data;
            }
            catch (Exception exc)
            {
                Log.Write("network: " + exc.Message);
                return new JsonObject
                {
                    ["error"] = "network",
                    ["message"] = exc.Message,
                    ["_status"] = 0,
                };
            }
        }).GetAwaiter().GetResult();
    }

    public static string? Str(JsonObject o, string key)
    {
        // GetValue<string> throws when the value is a number or bool; the fallback returns its
        // JSON text instead, so {"id": 5} reads as "5". A missing key gives null.
        try { return o[key]?.GetValue<string>(); } catch { return o[key]?.ToString(); }
    }

    public static int Status(JsonObject o)
    {
        // Treats a missing or non-integer "_status" as 0, the same as a network failure.
        try { return o["_status"]?.GetValue<int>() ?? 0; } catch { return 0; }
    }
}
