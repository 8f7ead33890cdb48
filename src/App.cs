/*
 * Registers the add-in's ribbon when Revit starts: one tab with a single panel of six push
 * buttons, each tied by its full type name to a command class in this assembly and given icons
 * loaded from embedded PNG resources. Startup then begins the update check and logs the load. Any
 * exception during setup is logged and reported to Revit as a failed startup instead of being
 * thrown.
 */
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace EvveDex;

public class App : IExternalApplication
{
    // Revit button icons come from embedded resources.
    private static BitmapSource? Icon(string name)
    {
        // Any failure while finding or decoding the resource is logged and becomes a null icon, so
        // a missing picture never stops its button from being added.
        try
        {
            var asm = typeof(App).Assembly;
            // Matching by suffix skips the namespace prefix on manifest names: "send32" finds any
            // resource ending in ".send32.png", ignoring case, and the first match wins.
            var res = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + name + ".png", System.StringComparison.OrdinalIgnoreCase));
            if (res is null) return null;
            using var s = asm.GetManifestResourceStream(res);
            // OnLoad decodes the whole image before the stream is disposed, so the returned frame
            // stays usable after this method returns.
            return new PngBitmapDecoder(s!, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        }
        catch (System.Exception ex) { Log.Write("icon " + name + ": " + ex.Message); return null; }
    }

    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            app.CreateRibbonTab("RaldaFen");
            var panel = app.CreateRibbonPanel("RaldaFen", "Link");
            // Revit loads each button's command from this assembly path plus the class's full
            // name.
            var pluginPath = typeof(App).Assembly.Location;

            panel.AddItem(new PushButtonData("owSend", "Send View", pluginPath, typeof(SendViewCommand).FullName)
            {
                LargeImage = Icon("send32"),
                Image = Icon("send16"),
                ToolTip = "Send the active view to your RaldaFen canvas.",
            });
            panel.AddItem(new PushButtonData("owSendMany", "Send Views", pluginPath, typeof(SendViewsCommand).FullName)
            {
                LargeImage = Icon("sendall32"),
                Image = Icon("sendall16"),
                ToolTip = "Pick several views (3D, plans, sections, elevations, drafting views) and send them together, so the canvas can render them all in one style.",
            });
            panel.AddItem(new PushButtonData("owReceive", "Receive Model", pluginPath, typeof(ReceiveCommand).FullName)
            {
                LargeImage = Icon("receive32"),
                Image = Icon("receive16"),
                ToolTip = "Bring in an Existing-building model sent from RaldaFen: walls, windows, roof, floors and doors as separate parts, to scale.",
            });
            panel.AddItem(new PushButtonData("owOpen", "RaldaFen Panel", pluginPath, typeof(OpenCommand).FullName)
            {
                LargeImage = Icon("project32"),
                Image = Icon("project16"),
                ToolTip = "Render, light and material options, deck, film, documents and Octo, in your browser and signed in.",
            });
            panel.AddItem(new PushButtonData("owConnect", "Connect", pluginPath, typeof(ConnectCommand).FullName)
            {
                LargeImage = Icon("connect32"),
                Image = Icon("connect16"),
                ToolTip = "Sign this Revit in to your RaldaFen account.",
            });
            panel.AddItem(new PushButtonData("owDisconnect", "Disconnect", pluginPath, typeof(DisconnectCommand).FullName)
            {
                LargeImage = Icon("disconnect32"),
                Image = Icon("disconnect16"),
                ToolTip = "Sign out of RaldaFen on this computer.",
            });
            // Runs only after every button is in place; if any earlier step throws, it is skipped.
            UpdateCheck.Start(app);
            Log.Write("add-in loaded");
            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            Log.Write("startup failed: " + ex);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
}
