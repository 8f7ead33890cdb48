/*
 * Appends timestamped lines to a log file under the user's application-data folder, creating the
 * folder each time and silently dropping any write that fails.
 */
namespace EvveDex;

internal static class Log
{
    private static string Dir => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "RaldaFen");

    public static void Write(string m)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.AppendAllText(Path.Combine(Dir, "revit-plugin.log"),
                $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}{System.Environment.NewLine}");
        }
        catch { }
    }
}
