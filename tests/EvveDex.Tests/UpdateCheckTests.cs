/*
 * Tests for the startup update check: each run clears the remembered version, offers a build,
 * answers the prompt No and drives Revit's Idling event until the prompt shows or time runs out.
 * One test expects a single prompt and a saved version, the other expects no prompt and nothing
 * saved.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.UI;

namespace EvveDex.Tests;

public class UpdateCheckTests
{
    private static string Seen => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldaFen", "revit-update-seen.txt");

    // Starts the check as startup does while the stand-in offers a build, then raises Idling as Revit
    // does, until the check has had its time; the prompt is answered No.
    private static string CheckWhileOffering(string version, int seconds)
    {
        // Deletes the remembered version first, so an earlier run can't suppress the prompt.
        if (File.Exists(Seen)) File.Delete(Seen);
        Harness.Service.Latest = new JsonObject { ["version"] = version, ["url"] = Api.Base + "/files/build", ["notes"] = "Faster import." };
        var app = new UIControlledApplication();
        Harness.Capture(new StringReader("no"));
        try
        {
            UpdateCheck.Start(app);
            // Raises Idling every 200 ms and stops early once the prompt text appears; with no
            // prompt it waits the full time.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end && !Harness.Output.Contains("add-in ("); Thread.Sleep(200))
                app.RaiseIdling();
            // One more Idling after the loop lets a result that arrived during the last sleep
            // still be handled.
            app.RaiseIdling();
            return Harness.Output;
        }
        finally { Harness.Service.Latest = null; }
    }

    [Fact]
    public void A_newer_build_is_offered_once_and_remembered()
    {
        var output = CheckWhileOffering("1.1.0", 40);

        // A single match shows the prompt wasn't repeated across the many Idling events.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, @"A new RaldaFen add-in \(1\.1\.0\) is available\.\s+Faster import\."));
        Assert.Equal("1.1.0", File.ReadAllText(Seen));
    }

    [Fact]
    public void A_build_no_newer_than_this_one_brings_no_prompt()
    {
        Assert.DoesNotContain("A new RaldaFen add-in", CheckWhileOffering("1.0.0", 25));
        // With version 1.0.0 offered, the seen file stays absent, so nothing is remembered.
        Assert.False(File.Exists(Seen));
    }
}
