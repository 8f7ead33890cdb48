// Stand-in for Revit's API (Autodesk.Revit.Attributes, .UI, .UI.Events): Revit can't run here, so this
// holds only the members the add-in calls, doing plain work, and what a host needs to press a button.
// Dialogs are written to standard output; a dialog that asks reads its button from standard input.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
    }

    public class UIApplication(UIDocument? activeUIDocument)
    {
        public UIDocument? ActiveUIDocument { get; } = activeUIDocument;
    }

    public class ExternalCommandData(UIApplication application)
    {
        public UIApplication Application { get; } = application;
    }

    public class UIControlledApplication
    {
        private readonly HashSet<string> _tabs = new();

        private readonly int _thread = Environment.CurrentManagedThreadId;
        private EventHandler<IdlingEventArgs>? _idling;

        // As in Revit, events are subscribed only from its main thread, the one that made the application.
        public event EventHandler<IdlingEventArgs>? Idling
        {
            add { MainThread(); _idling += value; }
            remove { MainThread(); _idling -= value; }
        }

        private void MainThread()
        {
            if (Environment.CurrentManagedThreadId != _thread)
                throw new InvalidOperationException("Events can only be subscribed from Revit's main thread.");
        }

        // The host raises Idling when it has nothing else to do.
        public void RaiseIdling() => _idling?.Invoke(this, new IdlingEventArgs());

        public void CreateRibbonTab(string tabName)
        {
            if (!_tabs.Add(tabName)) throw new ArgumentException("A tab named " + tabName + " already exists.");
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) =>
            _tabs.Contains(tabName) ? new RibbonPanel(panelName) : throw new ArgumentException("No tab named " + tabName + ".");
    }

    public class RibbonPanel(string name)
    {
        public string Name { get; } = name;
        public List<PushButtonData> Items { get; } = new();
        public void AddItem(PushButtonData item) => Items.Add(item);
    }

    public class PushButtonData(string name, string text, string assemblyName, string className)
    {
        public string Name { get; } = name;
        public string Text { get; } = text;
        public string AssemblyName { get; } = assemblyName;
        public string ClassName { get; } = className;
        public System.Windows.Media.ImageSource? LargeImage { get; set; }
        public System.Windows.Media.ImageSource? Image { get; set; }
        public string? ToolTip { get; set; }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8 }

    public enum TaskDialogResult { Cancel, Ok, Yes, No }

    public class TaskDialog(string title)
    {
        public string? MainInstruction { get; set; }
        public string? MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;

        // Writes the dialog, then reads the button pressed (ok, yes, no, cancel); end of input is Cancel.
        public TaskDialogResult Show()
        {
            Console.WriteLine("[" + title + "] " + MainInstruction + Environment.NewLine + MainContent +
                              Environment.NewLine + "(" + CommonButtons + ")");
            var answer = Console.ReadLine();
            return answer != null && Enum.TryParse(answer.Trim(), true, out TaskDialogResult r) ? r : TaskDialogResult.Cancel;
        }

        // A message with only OK: written out, nothing to answer.
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
            return TaskDialogResult.Ok;
        }
    }
}
