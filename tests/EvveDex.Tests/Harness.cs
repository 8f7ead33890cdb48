using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvveDex.Tests;

// Presses a button as Revit does: the command gets the model, its dialogs go to Output and take
// their buttons from input.
internal static class Harness
{
    private static StringWriter _output = new();

    // Runs when the tests load, before any of them: Store, Log and the update check keep their files
    // in a folder of their own, not in the user's.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    public static string Output => _output.ToString();

    public static Result Run(IExternalCommand command, Document? doc = null, TextReader? input = null)
    {
        _output = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(_output));
        Console.SetIn(input ?? new StringReader(""));
        string message = "";
        var data = new ExternalCommandData(new UIApplication(doc == null ? null : new UIDocument(doc)));
        return command.Execute(data, ref message, new ElementSet());
    }
}
