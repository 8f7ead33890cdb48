using Autodesk.Revit.UI;

namespace EvveDex.Tests;

public class PanelTests
{
    [Fact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void RaldaFen_Panel_hands_a_one_time_panel_link_to_the_browser_once_signed_in()
    {
        Harness.SignIn();
        // The browser: an xdg-open that writes down the URL it was handed.
        var bin = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > \"{opened}.new\" && mv \"{opened}.new\" \"{opened}\"\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Assert.Equal(Result.Succeeded, Harness.Run(new OpenCommand()));
            for (int i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(100);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Assert.Matches("^" + System.Text.RegularExpressions.Regex.Escape(Api.Base) + @"/panel\?code=\w+$", File.ReadAllText(opened).Trim());

        Store.Clear();
        Harness.Run(new OpenCommand());
        Assert.Contains("Connect first", Harness.Output);
    }
}
