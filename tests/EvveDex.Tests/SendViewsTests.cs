/*
 * Checks which views Batch.Exportable offers and in what order: templates, views that can't be
 * printed and schedules are left out, and the rest come in kind order, then by name.
 */
using Autodesk.Revit.DB;

namespace EvveDex.Tests;

public class SendViewsTests
{
    // The chooser itself is WPF, which doesn't run here; this is what it is offered.
    [Fact]
    public void Send_Views_offers_the_exportable_views_by_kind_then_name()
    {
        var doc = new Document();
        doc.Add(new ViewSection { Name = "S", ViewType = ViewType.Section });
        doc.Add(new ViewPlan { Name = "Level 1", ViewType = ViewType.FloorPlan });
        doc.Add(new View3D { Name = "Z", ViewType = ViewType.ThreeD });
        doc.Add(new ViewSection { Name = "North", ViewType = ViewType.Elevation });
        doc.Add(new ViewDrafting { Name = "Detail", ViewType = ViewType.DraftingView });
        doc.Add(new View3D { Name = "B", ViewType = ViewType.ThreeD });
        doc.Add(new View3D { Name = "A template", IsTemplate = true });
        doc.Add(new ViewPlan { Name = "Hidden", CanBePrinted = false });
        doc.Add(new ViewSchedule { Name = "Doors", ViewType = ViewType.Schedule });

        // The expected order is 3D views, drafting, elevation, floor plan, then section; within
        // 3D, B comes before Z by name.
        Assert.Equal(new[] { "B", "Z", "Detail", "North", "Level 1", "S" }, Batch.Exportable(doc).Select(v => v.Name));
    }
}
