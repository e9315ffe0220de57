using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelleVel.Commands;

/// <summary>
/// Botón «Recargar UI»: vuelve a cargar la página del panel.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ReloadUICommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        App.MainPaneInstance?.ReloadWebView();
        return Result.Succeeded;
    }
}
