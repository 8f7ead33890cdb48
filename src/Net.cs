using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace EvveDex;

// Synchronous wrapper over HttpClient for the Revit main thread, with a fixed timeout.
internal static class Net
{
    /// <summary>
    /// One shared client for all API calls, so connections are reused rather than exhausting
    /// sockets.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Api.Base),
        Timeout = TimeSpan.FromSeconds(30),
    };

    // Longer timeout and no base address for file downloads.
    private static readonly HttpClient Dl = new() { Timeout = TimeSpan.FromMinutes(4) };

    /// <summary>
    /// Never throws for transport errors. The caller gets _status 0 with error "network", or the
    /// HTTP status alongside the parsed body.
    /// </summary>
    public static JsonObject Get(string path, string token) =>
        Task.Run(async () =>
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, path);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var res = await Http.SendAsync(req).ConfigureAwait(false);
                var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                // An empty body, or JSON that isn't an object, becomes an empty object, and a body that
                // isn't JSON (a gateway's HTML error page) a bad_response one, so _status can always be attached.
                JsonObject body;
                try { body = JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text) as JsonObject ?? new JsonObject(); }
                catch (System.Text.Json.JsonException) { body = new JsonObject { ["error"] = "bad_response" }; }
                body["_status"] = (int)res.StatusCode;
                return body;
            }
            catch (Exception e)
            {
                return new JsonObject { ["error"] = "network", ["message"] = e.Message, ["_status"] = 0 };
            }
        }).GetAwaiter().GetResult();

    /// <summary>
    /// Unlike Get, this throws on a non-success status or a timeout. The caller has to catch it.
    /// </summary>
    public static Task<byte[]> Download(string url) => Dl.GetByteArrayAsync(url);
}
