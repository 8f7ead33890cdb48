/*
 * Keeps the access and refresh tokens as a small JSON file under the user's application-data
 * folder. Read turns a missing, unreadable or non-object file into two nulls, Save overwrites both
 * values together, and Clear deletes the file so the next Read reports no sign-in.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvveDex;

internal static class Store
{
    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "RaldaFen", "revit-link.json");

    public static (string? access, string? refresh) Read()
    {
        try
        {
            var o = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
            return (o is null ? null : Api.Str(o, "access"), o is null ? null : Api.Str(o, "refresh"));
        }
        catch { return (null, null); }
    }

    public static void Save(string access, string refresh)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, new JsonObject { ["access"] = access, ["refresh"] = refresh }.ToJsonString());
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch { }
    }
}
