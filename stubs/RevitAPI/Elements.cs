// Stand-in de la API de Revit 2025 (Autodesk.Revit.DB): los elementos guardan en sí mismos
// los valores que el código les da, y así aparecen en el listado de SaveAs.
using System.IO;
using System.Text.Json.Serialization;

namespace Autodesk.Revit.DB;

public class Element
{
    [JsonInclude] public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public string Name { get; set; } = "";
    [JsonIgnore] public Document Document { get; internal set; } = null!;
    [JsonInclude] public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    [JsonInclude] internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    [JsonInclude] internal Dictionary<string, string> Parameters { get; set; } = new();
    [JsonIgnore] internal bool Locked { get; set; }

    public ElementId GetTypeId() => TypeId;
    public ElementId ChangeTypeId(ElementId typeId) { TypeId = typeId; return Id; }
    /// <summary>
    /// Always gives a Parameter object here, even for a parameter the element lacks; Revit's
    /// get_Parameter returns null in that case.
    /// </summary>
    public Parameter get_Parameter(BuiltInParameter parameterId) => new(this, parameterId);
}

public class ElementType : Element
{
    public ElementType Duplicate(string name)
    {
        if (new FilteredElementCollector(Document).WhereElementIsElementType().Any(t => t.Name == name && t.GetType() == GetType()))
            throw new ArgumentException($"El nombre «{name}» ya está en uso.");
        var copy = Document.Copy(this);
        copy.Name = name;
        return (ElementType)Document.Add(copy);
    }
}

public enum ViewType { Undefined, FloorPlan, DrawingSheet, DraftingView, Legend, ProjectBrowser, SystemBrowser, Internal }

public class View : Element
{
    [JsonInclude] public ViewType ViewType { get; internal set; }
    [JsonInclude] public bool IsTemplate { get; internal set; }
}

public class ViewSheet : View
{
    [JsonInclude] public string SheetNumber { get; internal set; } = "";

    /// <summary>Lámina nueva, numerada tras las que ya hay, con una instancia del cuadro de rotulación.</summary>
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        int n = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Count();
        var sheet = document.Add(new ViewSheet { ViewType = ViewType.DrawingSheet, SheetNumber = $"A{101 + n}", Name = "Sin nombre" });
        if (document.GetElement(titleBlockTypeId) is FamilySymbol)
            document.Add(new FamilyInstance { TypeId = titleBlockTypeId, OwnerViewId = sheet.Id });
        return sheet;
    }
}

public class GraphicsStyle : Element
{
    [JsonInclude] public Category GraphicsStyleCategory { get; internal set; } = null!;
}

public abstract class Curve
{
    public abstract XYZ GetEndPoint(int index);
}

public class Line : Curve
{
    private readonly XYZ _p0, _p1;
    private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }
    /// <summary>
    /// No length check here; Revit's Line.CreateBound throws when the two points are closer than
    /// the short curve tolerance.
    /// </summary>
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new(endpoint1, endpoint2);
    /// <summary>
    /// Any index other than 0 gives the second point; Revit throws for an index other than 0 or 1.
    /// </summary>
    public override XYZ GetEndPoint(int index) => index == 0 ? _p0 : _p1;
}

public class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> _curves = new();
    public void Append(Curve curve) => _curves.Add(curve);
    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveElement : Element
{
    [JsonInclude] internal XYZ[] Ends { get; set; } = Array.Empty<XYZ>();
    [JsonInclude] internal ElementId LineStyleId { get; set; } = ElementId.InvalidElementId;
    /// <summary>
    /// Always rebuilt as a straight Line from the two stored ends, unlike Revit, which returns the
    /// element's actual curve.
    /// </summary>
    [JsonIgnore] public Curve GeometryCurve => Line.CreateBound(Ends[0], Ends[1]);

    [JsonIgnore]
    public Element? LineStyle
    {
        get => Document.GetElement(LineStyleId);
        set => LineStyleId = value!.Id;
    }

    /// <summary>
    /// Keeps only the curve's two end points and ignores overrideJoins.
    /// </summary>
    public void SetGeometryCurve(Curve curve, bool overrideJoins) => Ends = new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) };
}

public class DetailCurve : CurveElement { }

public class FamilyItemFactory
{
    private readonly Document _doc;
    internal FamilyItemFactory(Document doc) => _doc = doc;

    public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
    {
        if (!_doc.IsFamilyDocument) throw new InvalidOperationException("Solo en documentos de familia.");
        var dc = new DetailCurve { OwnerViewId = view.Id };
        dc.SetGeometryCurve(geometryCurve, false);
        return _doc.Add(dc);
    }
}

public class FilledRegionType : ElementType
{
    public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    public Color ForegroundPatternColor { get; set; } = new(0, 0, 0);
}

public class FilledRegion : Element
{
    [JsonInclude] internal List<XYZ[]> Loops { get; set; } = new();

    public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> profileLoops) =>
        document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, Loops = profileLoops.Select(l => l.Select(c => c.GetEndPoint(0)).ToArray()).ToList() });
}

public enum FillPatternTarget { Drafting, Model }
public enum FillPatternHostOrientation { ToView, ToHost }

public class FillGrid
{
    public double Angle { get; set; }
    public UV Origin { get; set; } = new(0, 0);
    public double Offset { get; set; }
    public double Shift { get; set; }
    [JsonInclude] internal List<double> Segments { get; set; } = new();
    public void SetSegments(IList<double> segments) => Segments = segments.ToList();
    public IList<double> GetSegments() => Segments;
}

public class FillPattern
{
    [JsonConstructor] private FillPattern() { }

    public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation)
    {
        Name = name; Target = target; HostOrientation = orientation;
    }

    [JsonInclude] public string Name { get; private set; } = "";
    [JsonInclude] public FillPatternTarget Target { get; private set; }
    [JsonInclude] public FillPatternHostOrientation HostOrientation { get; private set; }
    [JsonInclude] internal List<FillGrid> Grids { get; set; } = new();
    [JsonIgnore] public bool IsSolidFill => Grids.Count == 0;
    [JsonIgnore] public int GridCount => Grids.Count;
    public void SetFillGrids(IList<FillGrid> fillGrids) => Grids = fillGrids.ToList();
    public IList<FillGrid> GetFillGrids() => Grids;
}

public class FillPatternElement : Element
{
    [JsonInclude] internal FillPattern Pattern { get; set; } = null!;
    public FillPattern GetFillPattern() => Pattern;

    public void SetFillPattern(FillPattern fillPattern)
    {
        Document.CheckModifiable();
        Pattern = fillPattern;
    }

    public static FillPatternElement Create(Document document, FillPattern fillPattern) =>
        document.Add(new FillPatternElement { Name = fillPattern.Name, Pattern = fillPattern });

    public static FillPatternElement? GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
        new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.Name == name && f.Pattern.Target == target);
}

public enum HorizontalTextAlignment { Left, Center, Right }
public enum VerticalTextAlignment { Top, Middle, Bottom }

public class TextElement : Element
{
    [JsonInclude] public XYZ Coord { get; internal set; } = new(0, 0, 0);
    public HorizontalTextAlignment HorizontalAlignment { get; set; }
    public VerticalTextAlignment VerticalAlignment { get; set; }
    public double Width { get; set; }
    /// <summary>Solo en el stand-in: el parámetro que muestra una etiqueta.</summary>
    [JsonInclude] public string? LabelParameter { get; internal set; }

    /// <summary>Solo en el stand-in, para que una prueba arme una familia semilla: Revit no crea etiquetas por API.</summary>
    public static TextElement CreateLabel(Document document, ElementId viewId, XYZ coord, ElementId typeId, string parameterName) =>
        document.Add(new TextElement { OwnerViewId = viewId, Coord = coord, TypeId = typeId, LabelParameter = parameterName });
}

public class TextNoteType : ElementType { }

public class TextNoteOptions
{
    public TextNoteOptions(ElementId typeId) => TypeId = typeId;
    public ElementId TypeId { get; set; }
    public HorizontalTextAlignment HorizontalAlignment { get; set; }
    public VerticalTextAlignment VerticalAlignment { get; set; }
}

public class TextNote : TextElement
{
    [JsonInclude] public string Text { get; internal set; } = "";

    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options) =>
        document.Add(new TextNote
        {
            OwnerViewId = viewId, Coord = position, Text = text, TypeId = options.TypeId,
            HorizontalAlignment = options.HorizontalAlignment, VerticalAlignment = options.VerticalAlignment
        });
}

public enum ImageTypeSource { Import, Link }
public enum BoxPlacement { TopLeft, TopRight, BottomLeft, BottomRight, Center }

public enum ImageTypeStatus { Unknown, Loaded, FailedToLoad, Unloaded, Imported, Generated }

public class ImageTypeOptions
{
    /// <summary>
    /// useRelativePath is ignored.
    /// </summary>
    public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType) => (Path, SourceType) = (path, sourceType);
    public string Path { get; }
    public ImageTypeSource SourceType { get; }
}

/// <summary>Una imagen importada guarda sus bytes en el documento; una enlazada, solo la ruta.</summary>
public class ImageType : ElementType
{
    [JsonInclude] public string Path { get; internal set; } = "";
    [JsonInclude] internal byte[]? Data { get; set; }
    public ImageTypeStatus Status => Data != null ? ImageTypeStatus.Imported : File.Exists(Path) ? ImageTypeStatus.Loaded : ImageTypeStatus.FailedToLoad;

    public static ImageType Create(Document document, ImageTypeOptions options)
    {
        if (!File.Exists(options.Path)) throw new FileNotFoundException("No se encontró la imagen.", options.Path);
        return document.Add(new ImageType
        {
            Name = System.IO.Path.GetFileName(options.Path), Path = options.Path,
            Data = options.SourceType == ImageTypeSource.Import ? File.ReadAllBytes(options.Path) : null
        });
    }
}

public class ImagePlacementOptions
{
    /// <summary>
    /// placementPoint is ignored, so Location always stands for the same point of the image; in
    /// Revit it picks which corner, or the center, sits at Location.
    /// </summary>
    public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint) => Location = location;
    public XYZ Location { get; }
}

public class ImageInstance : Element
{
    [JsonInclude] internal XYZ Location { get; set; } = new(0, 0, 0);
    public double Width { get; set; }

    public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions placementOptions) =>
        document.Add(new ImageInstance { OwnerViewId = view.Id, TypeId = imageTypeId, Location = placementOptions.Location });
}

public class Family : Element
{
    public Category? FamilyCategory { get; set; }

    public ISet<ElementId> GetFamilySymbolIds() =>
        new FilteredElementCollector(Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id).ToHashSet();
}

public class FamilySymbol : ElementType
{
    [JsonInclude] internal ElementId FamilyId { get; set; } = ElementId.InvalidElementId;
}

public class FamilyInstance : Element { }

public class Material : Element
{
    public string MaterialCategory { get; set; } = "";
    public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

    public static ElementId Create(Document document, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || new FilteredElementCollector(document).OfClass(typeof(Material)).Any(m => m.Name == name))
            throw new ArgumentException($"Nombre de material no válido o en uso: «{name}».");
        return document.Add(new Material { Name = name }).Id;
    }
}
