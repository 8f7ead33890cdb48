// Stand-in for Revit's API (Autodesk.Revit.DB): Revit can't run here, so this holds only the members
// the add-in calls, doing plain work, and what a host needs to build a model.
using System.IO;

namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    OST_Walls = 1, OST_Roofs, OST_Floors, OST_Windows, OST_CurtainWallPanels, OST_Doors, OST_GenericModel,
}

public enum BuiltInParameter { ALL_MODEL_INSTANCE_COMMENTS = 1 }

public sealed class ElementId(long value) : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1);
    public ElementId(BuiltInCategory category) : this((long)category) { }
    public long Value { get; } = value;
    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId? a, ElementId? b) => a?.Equals(b) ?? b is null;
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

public class ElementSet { }

public class Parameter
{
    private string? _value;
    public bool Set(string value) { _value = value; return true; }
    public string? AsString() => _value;
}

public class Element
{
    private readonly Dictionary<BuiltInParameter, Parameter> _parameters = new();
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public string Name { get; set; } = "";
    public BuiltInCategory? Category { get; set; }
    public List<ElementId> MaterialIds { get; } = new();
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds;
    public Parameter? get_Parameter(BuiltInParameter parameterId) =>
        _parameters.TryGetValue(parameterId, out var p) ? p : _parameters[parameterId] = new Parameter();
}

public class Material : Element { }

public enum ViewType { FloorPlan, Elevation, Section, ThreeD, DraftingView, Schedule }

public enum DisplayStyle { Wireframe, HLR, Shading, ShadingWithEdges, Realistic }

public class SunAndShadowSettings
{
    public DateTime StartDateAndTime { get; set; }
}

public class View : Element
{
    public bool IsTemplate { get; set; }
    public bool CanBePrinted { get; set; } = true;
    public ViewType ViewType { get; set; }
    public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Shading;
    public SunAndShadowSettings? SunAndShadowSettings { get; set; }
}

public class View3D : View { }
public class ViewPlan : View { }
public class ViewSection : View { }
public class ViewDrafting : View { }
public class ViewSchedule : View { }

public class SiteLocation
{
    public string PlaceName { get; set; } = "";
}

public class Document
{
    // A blank 1x1 PNG: the stand-in renders nothing.
    private static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=");

    public string Title { get; set; } = "";
    public View? ActiveView { get; set; }
    public SiteLocation SiteLocation { get; } = new();
    public List<Element> Elements { get; } = new();

    // The host adds views, materials and elements; each gets the next id.
    public T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(1000 + Elements.Count);
        Elements.Add(element);
        return element;
    }

    public Element? GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id == id);

    // Writes one blank PNG per view into FilePath's folder, named after FilePath's file name and the view.
    public void ExportImage(ImageExportOptions options)
    {
        foreach (var id in options.ViewsAndSheets)
        {
            var view = GetElement(id) as View ?? throw new ArgumentException("Not a view: " + id.Value);
            var name = string.Join("_", (Path.GetFileName(options.FilePath) + " - " + view.Name).Split(Path.GetInvalidFileNameChars()));
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(options.FilePath)!, name + ".png"), BlankPng);
        }
    }
}

public enum ExportRange { SetOfViews }
public enum FitDirectionType { Horizontal }
public enum ImageFileType { PNG }
public enum ImageResolution { DPI_150 }
public enum ZoomFitType { FitToPage }

public class ImageExportOptions
{
    public ExportRange ExportRange { get; set; }
    public string FilePath { get; set; } = "";
    public FitDirectionType FitDirection { get; set; }
    public int PixelSize { get; set; }
    public ImageFileType HLRandWFViewsFileType { get; set; }
    public ImageFileType ShadowViewsFileType { get; set; }
    public ImageResolution ImageResolution { get; set; }
    public ZoomFitType ZoomType { get; set; }
    internal IList<ElementId> ViewsAndSheets { get; private set; } = new List<ElementId>();
    public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => ViewsAndSheets = viewsAndSheets;
}

public abstract class ElementFilter
{
    internal abstract bool Passes(Element element);
}

public class ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : ElementFilter
{
    internal override bool Passes(Element element) => element.Category is { } c && categories.Contains(c);
}

public class FilteredElementCollector(Document document) : IEnumerable<Element>
{
    private IEnumerable<Element> _elements = document.Elements;

    public FilteredElementCollector OfClass(Type type) { _elements = _elements.Where(type.IsInstanceOfType); return this; }

    // The stand-in holds no element types, so every element passes.
    public FilteredElementCollector WhereElementIsNotElementType() => this;

    public FilteredElementCollector WherePasses(ElementFilter filter) { _elements = _elements.Where(filter.Passes); return this; }

    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class XYZ(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
    public double DistanceTo(XYZ source) =>
        Math.Sqrt((X - source.X) * (X - source.X) + (Y - source.Y) * (Y - source.Y) + (Z - source.Z) * (Z - source.Z));
}

public class Transaction(Document document, string name) : IDisposable
{
    public Document Document { get; } = document;
    public string Name { get; } = name;
    public void Start() { }
    public void Commit() { }
    public void Dispose() { }
}

public class GeometryObject
{
    public List<IList<XYZ>> Triangles { get; } = new();
}

public class DirectShape : Element
{
    public string? ApplicationId { get; set; }
    public string? ApplicationDataId { get; set; }
    public IList<GeometryObject> Shape { get; private set; } = new List<GeometryObject>();

    public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
        Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value);

    public static DirectShape CreateElement(Document document, ElementId categoryId) =>
        document.Add(new DirectShape { Category = (BuiltInCategory)categoryId.Value });

    public void SetShape(IList<GeometryObject> shape) => Shape = shape;
}

public enum TessellatedShapeBuilderTarget { Solid }
public enum TessellatedShapeBuilderFallback { Salvage }

public class TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
{
    public IList<XYZ> OuterLoopVertices { get; } = outerLoopVertices;
    public ElementId MaterialId { get; } = materialId;
}

public class TessellatedShapeBuilderResult(IList<GeometryObject> objects)
{
    public IList<GeometryObject> GetGeometricalObjects() => objects;
}

// Collects the faces added; Build makes one GeometryObject of them, or none when no face was added.
public class TessellatedShapeBuilder
{
    private readonly List<TessellatedFace> _faces = new();
    private TessellatedShapeBuilderResult? _result;
    public TessellatedShapeBuilderTarget Target { get; set; }
    public TessellatedShapeBuilderFallback Fallback { get; set; }
    public void OpenConnectedFaceSet(bool isSolid) { }
    public void AddFace(TessellatedFace face) => _faces.Add(face);
    public void CloseConnectedFaceSet() { }

    public void Build()
    {
        var geometry = new GeometryObject();
        geometry.Triangles.AddRange(_faces.Select(f => f.OuterLoopVertices));
        _result = new TessellatedShapeBuilderResult(_faces.Count == 0 ? new List<GeometryObject>() : new List<GeometryObject> { geometry });
    }

    public TessellatedShapeBuilderResult GetBuildResult() => _result ?? throw new InvalidOperationException("Build was not called.");
}
