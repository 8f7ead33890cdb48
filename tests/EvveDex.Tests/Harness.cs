using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvveDex.Tests;

// Presses a button as Revit does: the command gets the model, its dialogs go to Output and take
// their buttons from input. The stand-in service runs in this process, and the add-in talks to it.
internal static class Harness
{
    private static StringWriter _output = new();

    public static readonly RaldaFenServer.Service Service = new();

    // Runs when the tests load, before any of them: Store, Log and the update check keep their files
    // in a folder of their own, not in the user's, and RALDAFEN_URL names the stand-in.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var app = RaldaFenServer.Service.Create("https://127.0.0.1:0", Service);
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("RALDAFEN_URL", app.Urls.First());
    }

    public static string Output => _output.ToString();

    // Dialogs from here on go to a new Output and take their buttons from input.
    public static void Capture(TextReader? input = null)
    {
        _output = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(_output));
        Console.SetIn(input ?? new StringReader(""));
    }

    public static Result Run(IExternalCommand command, Document? doc = null, TextReader? input = null)
    {
        Capture(input);
        string message = "";
        var data = new ExternalCommandData(new UIApplication(doc == null ? null : new UIDocument(doc)));
        return command.Execute(data, ref message, new ElementSet());
    }

    // Signs in as a user does: Connect, then approve the code in the browser, then OK.
    public static void SignIn() => Assert.Equal(Result.Succeeded, Run(new ConnectCommand(), input: new Browser()));

    // Answers the code dialog as a user does: opens the URL that it shows, which approves the code,
    // then clicks OK.
    public sealed class Browser : TextReader
    {
        public override string? ReadLine()
        {
            var url = System.Text.RegularExpressions.Regex.Match(Output, @"https://\S+/device\?code=\w+").Value;
            using var http = new HttpClient();
            http.GetStringAsync(url).GetAwaiter().GetResult();
            return "ok";
        }
    }
}
