/*
 * Lists the document's printable, non-template 3D, plan, section, elevation and drafting views,
 * then shows them as checkboxes in a modal window so the user can choose which to send. Kind
 * supplies both the sort key and the label beside each box, so the list runs 3D, Drafting,
 * Elevation, Plan, Section, each sorted by name. Pick returns the ticked views, an empty list if
 * Send is pressed with none ticked, or null when the window is closed any other way.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace EvveDex;

// Chooser for which views to send.
internal static class Batch
{
    // Exportable views: 3D, plan, section, elevation, drafting.
    public static List<View> Exportable(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && v.CanBePrinted
                && (v is View3D || v is ViewPlan || v is ViewSection || v is ViewDrafting))
            .OrderBy(v => Kind(v)).ThenBy(v => v.Name)
            .ToList();

    /// <summary>
    /// Order matters: 3D, plan and drafting views are recognised by class first, and only then is
    /// the ViewType checked. An elevation reads Elevation, and every other view, such as a building
    /// section, falls through to Section.
    /// </summary>
    public static string Kind(View v) => v is View3D ? "3D"
        : v is ViewPlan ? "Plan"
        : v is ViewDrafting ? "Drafting"
        : v.ViewType == ViewType.Elevation ? "Elevation" : "Section";

    // Returns the ticked views, or null when the user cancels.
    public static List<View>? Pick(List<View> views, ElementId? activeId)
    {
        var win = new Window
        {
            Title = "Send views to RaldaFen",
            Width = 460, Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.CanResizeWithGrip,
        };

        // Each checkbox is kept paired with its view, so the result is read straight from the
        // boxes rather than matched back by label text.
        var boxes = new List<(CheckBox Box, View View)>();
        var list = new StackPanel { Margin = new Thickness(10) };
        foreach (var v in views)
        {
            var cb = new CheckBox
            {
                Content = Kind(v) + "  ·  " + v.Name,
                // The active view starts ticked; nothing else does.
                IsChecked = v.Id == activeId,
                Margin = new Thickness(0, 3, 0, 3),
            };
            boxes.Add((cb, v));
            list.Children.Add(cb);
        }

        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var all3d = new Button { Content = "All 3D", Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
        var none = new Button { Content = "None", Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
        var send = new Button { Content = "Send", IsDefault = true, Margin = new Thickness(4), Padding = new Thickness(18, 4, 18, 4) };
        // All 3D replaces the selection rather than adding to it: 3D views are ticked and every
        // other box, including the active view, is cleared.
        all3d.Click += (_, _) => { foreach (var (b, v) in boxes) b.IsChecked = v is View3D; };
        none.Click += (_, _) => { foreach (var (b, _) in boxes) b.IsChecked = false; };
        // Stays false unless Send is clicked, so closing the window from its title bar makes Pick
        // return null.
        bool ok = false;
        send.Click += (_, _) => { ok = true; win.Close(); };

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(6)
        };
        footer.Children.Add(all3d);
        footer.Children.Add(none);
        footer.Children.Add(send);

        var intro = new TextBlock
        {
            Text = "Tick the views to send. They arrive together, ready for Render all.",
            Margin = new Thickness(12, 10, 12, 0),
            TextWrapping = TextWrapping.Wrap,
        };

        // The footer is docked before the scroller, so the buttons stay put when there are
        // many views; DockPanel gives the remainder to the last child.
        var dock = new DockPanel();
        DockPanel.SetDock(intro, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(intro);
        dock.Children.Add(footer);
        dock.Children.Add(scroll);
        win.Content = dock;
        win.ShowDialog();

        if (!ok) return null;
        // IsChecked is a nullable bool, so comparing it with true keeps only the boxes that are
        // definitely ticked.
        return boxes.Where(b => b.Box.IsChecked == true).Select(b => b.View).ToList();
    }
}
