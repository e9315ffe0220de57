// Stand-in de la API de Revit 2025 (Autodesk.Revit.ApplicationServices): la sesión de Revit
// que crea y abre documentos. Una prueba la crea y le indica la carpeta de plantillas.
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices;

public class Application
{
    /// <summary>Solo en el stand-in: en Revit la sesión la crea el propio Revit.</summary>
    public Application() { }

    /// <summary>En Revit es de solo lectura (Opciones › Ubicación de archivos); el stand-in deja fijarla.</summary>
    public string FamilyTemplatePath { get; set; } = "";
    public string VersionNumber => "2025";
    public double ShortCurveTolerance => 0.00256026455729167;

    public Document NewProjectDocument(UnitSystem unitSystem) => new(false);

    public Document OpenDocumentFile(string filename) => Document.Open(filename);

    public IList<Asset> GetAssets(AssetType assetType) => new List<Asset> { Asset.NewGeneric() };

    /// <summary>
    /// Familia nueva desde una plantilla de cuadro de rotulación: una vista de hoja, un tipo de
    /// texto, un tipo de región rellena, el relleno sólido y las cuatro líneas del borde, que no se pueden borrar.
    /// </summary>
    public Document NewFamilyDocument(string templateFileName)
    {
        if (!File.Exists(templateFileName)) throw new FileNotFoundException("No se encontró la plantilla.", templateFileName);
        var doc = new Document(true);
        doc.Add(new Family { Name = "Familia1", FamilyCategory = new Category { Name = "Title Blocks" } }, false);
        var view = doc.Add(new View { Name = "Hoja", ViewType = ViewType.DrawingSheet }, false);
        var text = doc.Add(new TextNoteType { Name = "2.5mm Arial" }, false);
        text.Parameters[nameof(BuiltInParameter.TEXT_SIZE)] = (2.5 / 304.8).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        text.Parameters[nameof(BuiltInParameter.TEXT_FONT)] = "Arial";
        doc.Add(new FilledRegionType { Name = "Región rellena" }, false);
        doc.Add(new FillPatternElement { Name = "<Relleno sólido>", Pattern = new FillPattern("<Relleno sólido>", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView) }, false);
        var c = new[] { new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(1, 0.75, 0), new XYZ(0, 0.75, 0) };
        for (int i = 0; i < 4; i++)
        {
            var edge = new DetailCurve { OwnerViewId = view.Id, Locked = true };
            edge.SetGeometryCurve(Line.CreateBound(c[i], c[(i + 1) % 4]), false);
            doc.Add(edge, false);
        }
        return doc;
    }
}
