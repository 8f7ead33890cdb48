/*
 * Ribbon commands that connect Revit to the RaldaFen service. Five of them hand straight off to
 * Flow or Store, while the receive command runs a longer sequence. It first checks for an open
 * project and a token, then reads the inbox, retrying once after a refreshed login, and
 * acknowledges the item. It accepts only a model with an https URL, asks for confirmation,
 * downloads the file off the Revit thread and builds geometry from the decoded text. Failures are
 * logged with the full exception and reported through the message or a dialog.
 */
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvveDex;

[Transaction(TransactionMode.ReadOnly)]
public class SendViewsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // The whole exception goes to the log, while only its message is set for Revit to show
        // alongside the Failed result.
        try { Flow.SendMany(data.Application.ActiveUIDocument); return Result.Succeeded; }
        catch (Exception e) { Log.Write("send many: " + e); message = e.Message; return Result.Failed; }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class SendViewCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try { Flow.Send(data.Application.ActiveUIDocument); return Result.Succeeded; }
        catch (Exception e) { Log.Write("send: " + e); message = e.Message; return Result.Failed; }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class ConnectCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            // Connect reports success as a bool; when it returns false, no dialog is shown here
            // and the command still succeeds.
            if (Flow.Connect())
                TaskDialog.Show("RaldaFen",
                    "Connected. Use Send View to push the active view.");
            return Result.Succeeded;
        }
        catch (Exception e) { Log.Write("connect: " + e); message = e.Message; return Result.Failed; }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class OpenCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var url = Flow.PanelUrl();
        if (url == null)
        {
            TaskDialog.Show("RaldaFen", "Connect first: click Connect on the RaldaFen tab, then try again.");
            return Result.Succeeded;
        }
        // UseShellExecute lets the operating system open the URL in the default browser. A failure
        // to launch is ignored, and the command still reports success.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no default browser */ }
        return Result.Succeeded;
    }
}

// Forget the key and stop acknowledging.
[Transaction(TransactionMode.ReadOnly)]
public class DisconnectCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        Store.Clear();
        TaskDialog.Show("RaldaFen", "Disconnected from RaldaFen.");
        return Result.Succeeded;
    }
}

/// <summary>
/// Manual mode, unlike the ReadOnly commands, lets this command's code change the document, which
/// the import needs.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ReceiveCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uidoc = data.Application.ActiveUIDocument;
        if (uidoc == null) { TaskDialog.Show("RaldaFen", "Open a project first."); return Result.Cancelled; }

        var token = Flow.CurrentToken();
        if (token == null)
        {
            TaskDialog.Show("RaldaFen", "Connect first: click Connect on the RaldaFen tab.");
            return Result.Cancelled;
        }

        var resp = Net.Get("/api/plugin/link/inbox", token);
        // There is exactly one retry: after a 401, if the refresh succeeds, the new token is read
        // and the inbox is fetched again. A second 401 is not retried.
        if (Api.Status(resp) == 401 && Flow.TryRefresh())
        {
            token = Flow.CurrentToken();
            resp = Net.Get("/api/plugin/link/inbox", token);
        }

        // A missing or non-object item means there is nothing to receive.
        var item = resp["item"] as System.Text.Json.Nodes.JsonObject;
        if (item == null)
        {
            TaskDialog.Show("RaldaFen",
                "Nothing waiting.\n\nIn RaldaFen, open an Existing building model and use " +
                "Send to Revit, then click Receive here.");
            return Result.Succeeded;
        }

        // Missing fields fall back to defaults; an absent url becomes empty, which the https check
        // below then rejects.
        var id = Api.Str(item, "id") ?? "";
        var kind = Api.Str(item, "kind") ?? "";
        var name = Api.Str(item, "name") ?? "RaldaFen model";
        var url = Api.Str(item, "url") ?? "";
        // Real height in metres, when the item carries a positive one.
        double? realM = (item["realHeightM"] as System.Text.Json.Nodes.JsonValue)
            is { } hn && hn.TryGetValue<double>(out double h) && h > 0 ? h : null;

        // Marked seen once parsed, so the badge clears even if the user then declines the import.
        Api.Post("/api/plugin/link/inbox/ack", new { id }, token);

        // Both a non-model kind and a URL that does not start with https, for example an empty
        // one, lead to the render message.
        if (kind != "model" || !url.StartsWith("https://"))
        {
            TaskDialog.Show("RaldaFen",
                "That item is a render. Revit receives models only; open the render in your browser from the panel.");
            return Result.Succeeded;
        }

        // With a realM of 12.345 the text reads 12.35 m tall; without it, the size is described as
        // estimated from a photo.
        var confirm = new TaskDialog("RaldaFen")
        {
            MainInstruction = "Import \"" + name + "\"?",
            MainContent = "It comes in as separate parts in the Walls, Windows, Roofs, Floors and Doors categories" +
                          (realM is double real ? $", {real:0.##} m tall." : ". Its size is estimated from a photo; you can scale it after.") +
                          "\n\nLarge models can take a minute.",
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
        }.Show();
        // Any answer but Yes cancels, even though the item has already been acknowledged above.
        if (confirm != TaskDialogResult.Yes) return Result.Cancelled;

        byte[] bytes;
        try
        {
            // Task.Run starts the download on the thread pool while the Revit thread waits for the
            // bytes. The download client allows up to four minutes before the failure lands in the
            // catch below.
            bytes = Task.Run(() => Net.Download(url)).GetAwaiter().GetResult();
        }
        catch (Exception e) { Log.Write("download: " + e); TaskDialog.Show("RaldaFen", "Download failed: " + e.Message); return Result.Failed; }

        try
        {
            var (placed, heightM) = ObjToDirectShapes.Build(uidoc.Document,
                Encoding.UTF8.GetString(bytes), name, realM);
            // Height is shown to one decimal, so 12.34 m appears as 12.3 m.
            TaskDialog.Show("RaldaFen",
                $"Imported {placed} parts, {heightM:0.#} m tall, at the project origin." +
                "\n\nUse Visibility/Graphics to hide a category, for example the old windows.");
            return Result.Succeeded;
        }
        catch (Exception e) { Log.Write("import: " + e); TaskDialog.Show("RaldaFen", "Could not import the model: " + e.Message); return Result.Failed; }
    }
}
