/*
 * Carries out the user-facing commands against the web service: signing in with a device code,
 * capturing Revit views as PNG data URLs and pushing them, sending scene context, and fetching a
 * signed-in panel link. Tokens live in Store, and the push and panel-link calls exchange the
 * refresh token through Refresh and retry once when the first attempt fails. Send and SendMany
 * share Capture, which exports into a shared temporary folder, and both follow a successful push
 * with SendContext. Network calls block the calling thread, and failures end in a dialog or a log
 * line.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace EvveDex;

internal static class Flow
{
    /// <summary>
    /// Returns false without any request when no refresh token is stored. On success the new access
    /// token is saved with the new refresh token, or the old one again if none came back, so
    /// callers can read the fresh token through Token() right away.
    /// </summary>
    private static bool Refresh()
    {
        var (_, refr) = Store.Read();
        if (string.IsNullOrEmpty(refr)) return false;
        var r = Api.Post("/api/auth/refresh", new { refreshToken = refr });
        if (Api.Str(r, "accessToken") is not { } t) return false;
        Store.Save(t, Api.Str(r, "refreshToken") ?? refr);
        return true;
    }

    // Sign in by code: the plugin asks the server for a code, sends the user to
    // that page in their browser, and then asks, since sending is a button and not
    // a long-running command.
    public static bool Connect()
    {
        // Api.Post returns an object even when the request fails, so a missing deviceCode is the
        // sign that the start call did not work.
        var start = Api.Post("/api/auth/device/start", new { client = Api.ClientName });
        var deviceCode = Api.Str(start, "deviceCode");
        if (deviceCode == null)
        {
            Log.Write("device start failed: " + start.ToJsonString());
            TaskDialog.Show("RaldaFen", "Could not reach RaldaFen. Check your internet connection and try again.");
            return false;
        }
        var userCode = Api.Str(start, "userCode") ?? "?";
        var url = Api.Str(start, "verificationUrlComplete") ?? "https://raldafen.example/device";
        // Opening the browser is best-effort: any failure is swallowed, and the dialog below also
        // shows the address for the user to open by hand.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }

        var go = new TaskDialog("Connect Revit to RaldaFen")
        {
            MainInstruction = "Code: " + userCode,
            MainContent = "Your browser is opening RaldaFen. Sign in if asked, check the code matches, click Approve plugin, then click OK here.\n\n" + url,
            CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
        };
        // Polling starts only after the user clicks OK; Cancel ends sign-in without contacting the
        // server again.
        if (go.Show() != TaskDialogResult.Ok) return false;

        // At most eight polls with a two-second pause after each unanswered one, roughly sixteen
        // seconds plus request time, all on the calling thread.
        for (int i = 0; i < 8; i++)
        {
            var poll = Api.Post("/api/auth/device/poll", new { deviceCode });
            if (Api.Str(poll, "status") == "approved")
            {
                Store.Save(Api.Str(poll, "accessToken")!, Api.Str(poll, "refreshToken")!);
                Log.Write("connected");
                return true;
            }
            // A reply that carries an error and is not marked pending ends the loop early; a
            // pending reply, or one with neither status nor error, keeps polling.
            if (Api.Str(poll, "status") != "pending" && Api.Str(poll, "error") != null)
            {
                Log.Write("poll: " + poll.ToJsonString());
                break;
            }
            System.Threading.Thread.Sleep(2000);
        }
        TaskDialog.Show("RaldaFen", "The code was not approved yet. Click Connect again and approve it in the browser before clicking OK.");
        return false;
    }

    private static string? Token() => Store.Read().access;

    // For the panel launcher: the caller needs the access token and also needs to
    // try again with a refreshed one when the session has lapsed.
    public static string? CurrentToken() => Token();
    public static bool TryRefresh() => Refresh();
    public static string? PanelUrl()
    {
        // No stored access token means not signed in, so null comes back with no request.
        if (Token() == null) return null;
        var r = Api.Post("/api/panel/link-code", new { }, Token());
        // Here the retry is triggered by a missing url whatever the status, and happens at most
        // once, only after a successful refresh.
        if (Api.Str(r, "url") == null && Refresh()) r = Api.Post("/api/panel/link-code", new { }, Token());
        return Api.Str(r, "url");
    }

    // Export the view and hand back a data URL.
    private static string Capture(Document doc, View view)
    {
        // Every file in this shared folder is deleted first so the PNG found afterward comes from
        // this export; files that cannot be deleted stay, and the newest-write-time pick below
        // still favours the fresh one.
        var dir = Path.Combine(Path.GetTempPath(), "EvveDex");
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(dir)) { try { File.Delete(f); } catch { } }

        var opts = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews,
            FilePath = Path.Combine(dir, "view"),
            FitDirection = FitDirectionType.Horizontal,
            PixelSize = 1920,
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_150,
            ZoomType = ZoomFitType.FitToPage,
        };
        // Exactly one view is exported per call; the written file name is not known in advance
        // here, which is why the folder is searched afterward.
        opts.SetViewsAndSheets(new List<ElementId> { view.Id });
        doc.ExportImage(opts);

        var file = Directory.GetFiles(dir, "*.png")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
        if (file == null) throw new System.InvalidOperationException("Revit did not write an image for this view.");
        // The whole PNG travels inside the JSON body as base64, about a third larger than the file
        // itself.
        return "data:image/png;base64," + System.Convert.ToBase64String(File.ReadAllBytes(file));
    }

    // Send several views as one batch, then the context of the first one, so the
    // canvas can render them all in one style.
    public static void SendMany(UIDocument? uidoc)
    {
        if (uidoc == null) { TaskDialog.Show("RaldaFen", "Open a model first."); return; }
        var doc = uidoc.Document;

        var views = Batch.Exportable(doc);
        if (views.Count == 0)
        {
            TaskDialog.Show("RaldaFen", "This model has no views that can be exported as an image.");
            return;
        }
        var active = doc.ActiveView?.Id ?? ElementId.InvalidElementId;
        var chosen = Batch.Pick(views, active);
        // A null or empty choice means the user backed out, so nothing further is shown.
        if (chosen == null || chosen.Count == 0) return;

        // Sign-in is asked for only after views are chosen and only when no access token is
        // stored; declining or failing Connect ends the command.
        if (Token() == null && !Connect()) return;

        int sent = 0;
        var skipped = new List<string>();
        foreach (var v in chosen)
        {
            try
            {
                // Each view is captured and pushed on its own; a capture error or failed push adds
                // its name to skipped and the loop moves on, so one bad view does not stop the
                // rest.
                var body = new { image = Capture(doc, v), name = v.Name, viewType = Batch.Kind(v) };
                var r = Api.Post("/api/plugin/rhino-link/push", body, Token());
                if (Api.Status(r) == 401 && Refresh()) r = Api.Post("/api/plugin/rhino-link/push", body, Token());
                // Either an id or an imageUrl in the reply counts as success.
                if (r["id"] != null || r["imageUrl"] != null) { sent++; Log.Write("sent " + v.Name); continue; }

                Log.Write("push failed: " + r.ToJsonString());
                // A 401 that survives the refresh, or the plan error, stops the whole batch: views
                // already sent stay sent, but no context and no summary follow.
                if (Api.Status(r) == 401) { Store.Clear(); TaskDialog.Show("RaldaFen", "Your session expired. Click Connect, then send again."); return; }
                if (Api.Str(r, "error") == "plan_required") { TaskDialog.Show("RaldaFen", "Sending views from Revit is part of the Studio plan."); return; }
                skipped.Add(v.Name);
            }
            catch (System.Exception ex) { Log.Write("send " + v.Name + ": " + ex); skipped.Add(v.Name); }
        }

        // Context comes from the first chosen view, even if that one was skipped, and only when at
        // least one view went through.
        if (sent > 0) SendContext(doc, chosen[0]);

        // Example: three chosen and one skipped gives "2 of 3 views ..." followed by the skipped
        // view's name.
        var msg = sent + " of " + chosen.Count + " views are in your canvas. On the Revit Link node, click Render all to render them in one style.";
        if (skipped.Count > 0) msg += "\n\nNot sent: " + string.Join(", ", skipped);
        TaskDialog.Show("RaldaFen", msg);
    }

    // Send what the canvas needs to set the scene: the time of day of the view,
    // the building site, and what the building is built from. Best-effort, every
    // field is optional and a failure here must never cost the user the image
    // they just sent.
    private static readonly string[] Months = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

    /// <summary>
    /// Builds a map holding only the fields it could find and posts it once with the current token,
    /// without a refresh retry; the whole body is wrapped so any error is only logged.
    /// </summary>
    private static void SendContext(Document doc, View view)
    {
        try
        {
            var ctx = new Dictionary<string, string?>();

            var sun = view.SunAndShadowSettings;
            if (sun != null)
            {
                // Example: a start of 18:30 gives hour 18.5, which falls in the under-19 band, so
                // light reads "18:30 in" the month name and "late afternoon, warm low sun"; Month
                // is 1-based, hence the minus one.
                var st = sun.StartDateAndTime.ToLocalTime();
                double hour = st.Hour + st.Minute / 60.0;
                string light = hour < 6 || hour >= 21 ? "night, lights on"
                    : hour < 9 ? "early morning, soft low sun"
                    : hour < 16 ? "daylight, high sun"
                    : hour < 19 ? "late afternoon, warm low sun"
                    : "golden hour into dusk";
                ctx["light"] = st.ToString("HH:mm") + " in " + Months[st.Month - 1] + ", " + light;
            }

            var site = doc.SiteLocation?.PlaceName;
            // Blank place names and ones starting with "<" are skipped, so the site key is simply
            // absent.
            if (!string.IsNullOrWhiteSpace(site) && !site.StartsWith("<")) ctx["site"] = site;

            // Which finishes the model actually uses, sampled from the first
            // elements of the shell rather than counted exactly.
            var used = new Dictionary<string, int>();
            var shellCategories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Walls, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Windows, BuiltInCategory.OST_CurtainWallPanels,
            };
            // Take(4000) bounds how many shell elements are walked, so large models cost a capped
            // pass; a material is counted once per element that reports it.
            var sample = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(shellCategories))
                .Take(4000);
            foreach (var el in sample)
                foreach (var matId in el.GetMaterialIds(false))
                {
                    if (doc.GetElement(matId) is not Material mat) continue;
                    var name = mat.Name;
                    // Blank names and any beginning with "Default" are ignored; the rest are
                    // normalised so "Brick_Red" and "brick red" share one count.
                    if (string.IsNullOrWhiteSpace(name) || name.StartsWith("Default", System.StringComparison.OrdinalIgnoreCase)) continue;
                    name = name.Replace("_", " ").ToLowerInvariant();
                    used[name] = used.TryGetValue(name, out var c) ? c + 1 : 1;
                }
            int total = used.Values.Sum();
            if (total > 0)
            {
                // The share uses integer division: with 200 hits in all, a name seen 6 times gives
                // 3 and is kept, one seen 5 times gives 2 and is dropped; at most the five most
                // frequent remain.
                var top = used.OrderByDescending(kv => kv.Value).Where(kv => kv.Value * 100 / total >= 3).Take(5).Select(kv => kv.Key);
                ctx["materials"] = string.Join(", ", top);
            }

            var title = doc.Title;
            // The title may carry a file extension, which is stripped for the project name.
            if (!string.IsNullOrWhiteSpace(title)) ctx["project"] = Path.GetFileNameWithoutExtension(title);

            // Nothing is posted when no field was found.
            if (ctx.Count > 0) Api.Post("/api/plugin/link/context", ctx, Token());
        }
        catch (System.Exception ex) { Log.Write("context: " + ex.Message); }
    }

    public static void Send(UIDocument? uidoc)
    {
        if (uidoc == null) { TaskDialog.Show("RaldaFen", "Open a model first."); return; }
        var doc = uidoc.Document;
        var view = doc.ActiveView;
        // Templates and schedules are refused before any sign-in or export; any other active view
        // goes on to capture.
        if (view == null || view.IsTemplate || view is ViewSchedule)
        {
            TaskDialog.Show("RaldaFen", "Open a 3D, plan, section or elevation view first.");
            return;
        }

        if (Token() == null && !Connect()) return;

        string dataUrl;
        try { dataUrl = Capture(doc, view); }
        catch (System.Exception ex)
        {
            Log.Write("capture: " + ex);
            TaskDialog.Show("RaldaFen", "Could not capture the view:\n" + ex.Message);
            return;
        }

        var body = new { image = dataUrl, name = view.Name, viewType = Batch.Kind(view) };
        var r = Api.Post("/api/plugin/rhino-link/push", body, Token());
        // One refresh-and-retry on 401; if the retry also fails, its reply is the one examined
        // below.
        if (Api.Status(r) == 401 && Refresh()) r = Api.Post("/api/plugin/rhino-link/push", body, Token());
        if (r["id"] != null || r["imageUrl"] != null)
        {
            Log.Write("sent " + view.Name);
            // Context is sent only after a successful push.
            SendContext(doc, view);
            TaskDialog.Show("RaldaFen", "\"" + view.Name + "\" is in your canvas. Add a Revit Link node on raldafen.example to use it.");
            return;
        }

        var err = Api.Str(r, "error") ?? "";
        Log.Write("push failed: " + r.ToJsonString());
        if (Api.Status(r) == 401)
        {
            // Removing the stored tokens makes the next Send View find no token and start Connect.
            Store.Clear();
            TaskDialog.Show("RaldaFen", "Your session expired. Click Send View again to reconnect.");
            return;
        }
        if (err == "plan_required")
        {
            var dlg = new TaskDialog("RaldaFen")
            {
                MainInstruction = "Sending views from Revit is part of the Studio plan.",
                MainContent = "Open the pricing page?",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            };
            if (dlg.Show() == TaskDialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("https://raldafen.example/pricing") { UseShellExecute = true }); } catch { }
            }
            return;
        }
        // Falls back to the error code when the server gave no message; that code may be empty.
        TaskDialog.Show("RaldaFen", "Sending failed: " + (Api.Str(r, "message") ?? err));
    }
}
