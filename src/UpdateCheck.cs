using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace EvveDex;

/// <summary>
/// Once per Revit session: asks the RaldaFen site whether a newer add-in build is up,
/// and offers the download. Never blocks Revit and never throws; a missing network or an
/// older site just means no prompt.
/// </summary>
internal static class UpdateCheck
{
    private static string? _notice, _url;
    private static UIControlledApplication? _app;

    public static void Start(UIControlledApplication app)
    {
        _app = app;
        // Revit UI calls must run on its main thread, and so must subscribing: Idling fires there,
        // and the handler removes itself once it has shown the notice.
        app.Idling += OnIdle;          // show it in the UI thread, not the puller's
        Task.Run(async () =>
        {
            try
            {
                // The delay runs on a pool thread, so Revit's startup is not held up.
                await Task.Delay(20000);      // get out of Revit's way at startup
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var json = JsonNode.Parse(await http.GetStringAsync(Api.Base + "/api/plugin/latest"))
                    as JsonObject;
                var bin = json?["revit"] as JsonObject;
                string? version = bin?["version"]?.GetValue<string>(), url = bin?["url"]?.GetValue<string>();
                var current = typeof(UpdateCheck).Assembly.GetName().Version ?? new Version(0, 0);
                if (version == null || url == null || !Version.TryParse(version, out var latest)) return;
                // Only major.minor.build are compared; an unset build (-1) counts as 0 so a
                // revision number alone never triggers a prompt.
                if (new Version(latest.Major, latest.Minor, Math.Max(0, latest.Build))
                    <= new Version(current.Major, current.Minor, Math.Max(0, current.Build))) return;   // already current

                // one prompt per offered build — not a nag on every Revit start
                string seen = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RaldaFen", "revit-update-seen.txt");
                // The seen file is written before the prompt shows, so a crash or a No answer
                // still suppresses that version next start.
                if (File.Exists(seen) && File.ReadAllText(seen).Trim() == version) return;
                Directory.CreateDirectory(Path.GetDirectoryName(seen)!);
                File.WriteAllText(seen, version);

                _url = url;
                _notice = $"A new RaldaFen add-in ({version}) is available.\n\n" +
                    bin?["notes"]?.GetValue<string>();
            }
            catch (Exception ex) { Log.Write("update check: " + ex.Message); }
        });
    }

    private static void OnIdle(object? sender, IdlingEventArgs e)
    {
        if (_notice == null) return;
        _app!.Idling -= OnIdle;
        var td = new TaskDialog("RaldaFen")
        {
            MainInstruction = _notice,
            MainContent = "Download it now? Close Revit before replacing the add-in files.",
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
        };
        // Only https links are opened through the shell; anything else from the server is ignored.
        if (td.Show() == TaskDialogResult.Yes && _url!.StartsWith("https://"))
            try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); } catch { }
        // Cleared so a later Idling registration will not show the same notice again.
        _notice = null;
    }
}
