using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// TaskDialog.LastShown es uno solo para todas las pruebas.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelleVel.Tests;

/// <summary>
/// El lado de Revit de una prueba: la sesión con la plantilla de cuadro de
/// rotulación en una carpeta temporal y, si se pide, un proyecto abierto.
/// </summary>
internal sealed class RevitSession : IDisposable
{
    public RevitSession(bool openProject = true)
    {
        // The title block handler looks for Titleblocks/New Size.rft under FamilyTemplatePath. An
        // empty file is enough for that lookup.
        Write(Path.Combine("Plantillas", "Titleblocks", "New Size.rft"), "");
        App = new Application { FamilyTemplatePath = Path.Combine(Dir, "Plantillas") };
        UI = new UIApplication(App);
        if (openProject)
        {
            var path = Path.Combine(Dir, "Proyecto.rvt");
            App.NewProjectDocument(UnitSystem.Metric).SaveAs(path, new SaveAsOptions());
            // The project is saved and reopened through the UI so that it becomes
            // ActiveUIDocument, which Project reads.
            UI.OpenAndActivateDocument(path);
        }
    }

    public string Dir { get; } = Directory.CreateTempSubdirectory("bellevel").FullName;
    public Application App { get; }
    public UIApplication UI { get; }
    /// <summary>
    /// This is only valid when the session opened a project.
    /// </summary>
    public Document Project => UI.ActiveUIDocument!.Document;

    public List<T> All<T>(Document doc) where T : Element => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

    public string Write(string name, string text)
    {
        var path = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The whole temp folder is removed recursively, including everything the handlers wrote there.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, true);
}
