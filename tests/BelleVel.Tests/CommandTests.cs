using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelleVel.Commands;
using Xunit;

namespace BelleVel.Tests;

public class CommandTests
{
    [Fact]
    public void ShowCatalogShowsThePaneOfAppPaneId()
    {
        var ui = new UIApplication(new Application());
        string message = "";

        var result = new ShowCatalogCommand().Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        // A Succeeded result alone is not enough: the pane registered under App.PaneId must
        // actually be showing afterwards.
        Assert.True(ui.GetDockablePane(App.PaneId).IsShown());
    }
}
