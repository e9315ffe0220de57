using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelleVel.Commands;

/// <summary>
/// Entrega al panel los nombres de las familias cargadas en el documento activo.
/// </summary>
public class GetProjectFamiliesHandler : IExternalEventHandler
{
    private readonly Action<List<string>> _onFamilies;

    public GetProjectFamiliesHandler(Action<List<string>> onFamilies) => _onFamilies = onFamilies;

    public void Execute(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        var names = doc == null
            ? new List<string>()
            : new FilteredElementCollector(doc).OfClass(typeof(Family)).Select(f => f.Name).OrderBy(n => n).ToList();
        _onFamilies(names);
    }

    public string GetName() => "BIMkitz Familias del Proyecto";
}
