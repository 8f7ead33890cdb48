// Plays Revit's part, which can't run here: opens a model file into the Revit stand-in and presses one
// of the add-in's buttons. Usage: RevitHost <model.json> <CommandClass>, e.g. EvveDex.SendViewCommand.
// Dialogs come out on standard output and take their button (ok, yes, no, cancel) from standard input.
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: RevitHost <model.json> <CommandClass>");
    return 2;
}

var model = JsonNode.Parse(File.ReadAllText(args[0]))!.AsObject();
var doc = new Document { Title = (string?)model["title"] ?? "" };
doc.SiteLocation.PlaceName = (string?)model["site"] ?? "";

foreach (var v in model["views"]?.AsArray() ?? new JsonArray())
{
    View view = (string?)v!["kind"] switch
    {
        "3D" => new View3D { ViewType = ViewType.ThreeD },
        "plan" => new ViewPlan { ViewType = ViewType.FloorPlan },
        "section" => new ViewSection { ViewType = ViewType.Section },
        "elevation" => new ViewSection { ViewType = ViewType.Elevation },
        "drafting" => new ViewDrafting { ViewType = ViewType.DraftingView },
        "schedule" => new ViewSchedule { ViewType = ViewType.Schedule },
        var kind => throw new ArgumentException("unknown view kind: " + kind),
    };
    view.Name = (string?)v["name"] ?? "";
    view.IsTemplate = (bool?)v["template"] ?? false;
    if ((string?)v["displayStyle"] is { } style) view.DisplayStyle = Enum.Parse<DisplayStyle>(style);
    if ((string?)v["sun"] is { } sun)
        view.SunAndShadowSettings = new SunAndShadowSettings { StartDateAndTime = DateTime.Parse(sun, CultureInfo.InvariantCulture) };
    doc.Add(view);
    if (view.Name == (string?)model["active"]) doc.ActiveView = view;
}

var materials = new Dictionary<string, Material>();
foreach (var e in model["elements"]?.AsArray() ?? new JsonArray())
{
    var element = new Element { Category = Enum.Parse<BuiltInCategory>((string)e!["category"]!) };
    foreach (var m in e["materials"]?.AsArray() ?? new JsonArray())
    {
        var name = (string)m!;
        if (!materials.TryGetValue(name, out var material)) materials[name] = material = doc.Add(new Material { Name = name });
        element.MaterialIds.Add(material.Id);
    }
    doc.Add(element);
}

// As Revit does from a button: the command class is found in the add-in's assembly by its full name.
var addin = Assembly.Load("EvveDex");
var command = (IExternalCommand)Activator.CreateInstance(
    addin.GetType(args[1]) ?? throw new ArgumentException("no command class " + args[1]))!;
int before = doc.Elements.Count;
string message = "";
var result = command.Execute(new ExternalCommandData(new UIApplication(new UIDocument(doc))), ref message, new ElementSet());

Console.WriteLine("Result: " + result + (message == "" ? "" : ": " + message));
foreach (var added in doc.Elements.Skip(before))
    Console.WriteLine($"added: {added.Category}, \"{added.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()}\", " +
                      $"{(added as DirectShape)?.Shape.Sum(g => g.Triangles.Count) ?? 0} triangles");
return result == Result.Failed ? 1 : 0;
