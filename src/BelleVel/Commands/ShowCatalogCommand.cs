/*
 * Ribbon command that shows the dockable panel registered under App.PaneId; any exception is
 * returned to Revit as the message with Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelleVel.Commands;

/// <summary>
/// Botón «Abrir Catálogo»: muestra el panel acoplable de BIMkitz.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ShowCatalogCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            commandData.Application.GetDockablePane(App.PaneId).Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
