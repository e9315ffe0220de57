using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelleVel.Commands;
using Xunit;

namespace BelleVel.Tests;

public class FamilyTests
{
    [Fact]
    public void InsertedFamilyIsPlacedAndReloadedWithoutDuplicating()
    {
        using var s = new RevitSession();
        var handler = new InsertFamilyHandler { FamilyFilePath = s.Write("Silla Oficina.rfa", "rfa") };

        handler.Execute(s.UI);
        // Running the same handler twice must reuse the loaded family. The project ends up with
        // one Family and one symbol, but two placed instances.
        handler.Execute(s.UI);

        var family = Assert.Single(s.All<Family>(s.Project));
        Assert.Equal("Silla Oficina", family.Name);
        var symbolId = Assert.Single(family.GetFamilySymbolIds());
        Assert.Equal(2, s.All<FamilyInstance>(s.Project).Count(i => i.GetTypeId() == symbolId));
    }

    [Fact]
    public void InsertWithoutProjectOrFileShowsWhy()
    {
        using var s = new RevitSession(openProject: false);
        new InsertFamilyHandler { FamilyFilePath = s.Write("Mesa.rfa", "rfa") }.Execute(s.UI);
        // With no project open, the handler reports through a dialog instead of throwing.
        // LastShown holds only the most recent message.
        Assert.Equal("BIMkitz: Abre un proyecto de Revit para insertar la familia.", TaskDialog.LastShown);

        using var p = new RevitSession();
        var missing = Path.Combine(p.Dir, "Falta.rfa");
        // A file that does not exist produces the load error, which quotes the full path, and
        // loads no family.
        new InsertFamilyHandler { FamilyFilePath = missing }.Execute(p.UI);
        Assert.Equal($"BIMkitz: No se pudo cargar la familia:\n{missing}", TaskDialog.LastShown);
        Assert.Empty(p.All<Family>(p.Project));
    }

    [Fact]
    public void ProjectFamiliesAreHandedToTheCallback()
    {
        using var s = new RevitSession();
        new InsertFamilyHandler { FamilyFilePath = s.Write("Puerta.rfa", "rfa") }.Execute(s.UI);
        new InsertFamilyHandler { FamilyFilePath = s.Write("Armario.rfa", "rfa") }.Execute(s.UI);
        List<string>? names = null;

        new GetProjectFamiliesHandler(f => names = f).Execute(s.UI);
        // Names come back sorted even though Puerta was inserted first.
        Assert.Equal(new[] { "Armario", "Puerta" }, names);

        using var none = new RevitSession(openProject: false);
        new GetProjectFamiliesHandler(f => names = f).Execute(none.UI);
        // With no project, the callback still runs and receives an empty list, not null.
        Assert.Empty(names!);
    }
}
