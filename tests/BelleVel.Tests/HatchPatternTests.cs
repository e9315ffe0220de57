using Autodesk.Revit.DB;
using BelleVel.Commands;
using Xunit;

namespace BelleVel.Tests;

public class HatchPatternTests
{
    /// <summary>
    /// Revit stores lengths in feet, so 1 mm = 1/304.8 ft.
    /// </summary>
    private const double Mm = 1 / 304.8;

    private static (bool Ok, string Msg)? Load(RevitSession s, string name, string? patFile, string tipo)
    {
        (bool, string)? result = null;
        new LoadHatchPatternHandler { PatternName = name, PatFilePath = patFile, TargetType = tipo, OnCompleted = (ok, msg) => result = (ok, msg) }.Execute(s.UI);
        return result;
    }

    [Fact]
    public void PatternInMmLandsAsGridsInFeetAndRadiansAndReloadsInPlace()
    {
        using var s = new RevitSession();
        // The first definition (*OTRO) must be skipped. Only the block whose header matches the
        // requested name, ignoring case, is read, while the UNITS line applies to the whole file.
        var pat = s.Write("Ladrillo.pat", string.Join("\n",
            ";%UNITS=MM",
            "*OTRO, no es este",
            "45, 0,0, 0,1",
            "*LADRILLO, Ladrillo a soga",
            ";%TYPE=MODEL",
            "0, 0,0, 0,65",
            "90, 10,5, 65,115, 65,-65"));

        Assert.Equal((true, "Patrón «Ladrillo» cargado en el proyecto."), Load(s, "Ladrillo", pat, "MODEL"));

        var pattern = Assert.Single(s.All<FillPatternElement>(s.Project)).GetFillPattern();
        Assert.Equal(FillPatternTarget.Model, pattern.Target);
        var grids = pattern.GetFillGrids();
        Assert.Equal(2, grids.Count);
        Assert.Equal(0, grids[0].Angle);
        Assert.Equal(65 * Mm, grids[0].Offset, 9);
        // A line with no dash values becomes a continuous grid with no segments.
        Assert.Empty(grids[0].GetSegments());
        Assert.Equal(Math.PI / 2, grids[1].Angle, 9);
        Assert.Equal(10 * Mm, grids[1].Origin.U, 9);
        Assert.Equal(5 * Mm, grids[1].Origin.V, 9);
        Assert.Equal(65 * Mm, grids[1].Shift, 9);
        Assert.Equal(115 * Mm, grids[1].Offset, 9);
        // In "90, 10,5, 65,115, 65,-65", 10,5 is the origin, 65 the shift, 115 the offset, and
        // 65,-65 the dash and gap. The gap's sign is dropped.
        Assert.Equal(new[] { 65 * Mm, 65 * Mm }.Select(v => Math.Round(v, 9)), grids[1].GetSegments().Select(v => Math.Round(v, 9)));

        // Loading under the same name again replaces the existing pattern, so a second element is
        // never added.
        File.WriteAllText(pat, ";%UNITS=MM\n*LADRILLO\n0, 0,0, 0,50");
        Load(s, "Ladrillo", pat, "MODEL");
        var reloaded = Assert.Single(s.All<FillPatternElement>(s.Project)).GetFillPattern();
        Assert.Equal(50 * Mm, Assert.Single(reloaded.GetFillGrids()).Offset, 9);
    }

    [Fact]
    public void PatternWithoutUnitsIsReadInInchesAndFirstDefinitionIsTaken()
    {
        using var s = new RevitSession();
        var pat = s.Write("Puntos.pat", "*PUNTOS\n0, 0,0, 0,0.5, 0,-0.25");

        // "Otro nombre" matches no header, so the first definition in the file is used.
        Load(s, "Otro nombre", pat, "DRAFTING");

        var element = Assert.Single(s.All<FillPatternElement>(s.Project));
        Assert.Equal(FillPatternTarget.Drafting, element.GetFillPattern().Target);
        var grid = Assert.Single(element.GetFillPattern().GetFillGrids());
        // Without a UNITS line, values are read as inches: 0.5 in = 0.5/12 ft.
        Assert.Equal(0.5 / 12, grid.Offset, 9);
        // A zero-length dash is stored as 0.1 mm rather than 0, and the 0.25 in gap becomes
        // 0.25/12 ft.
        Assert.Equal(new[] { Math.Round(0.1 * Mm, 9), Math.Round(0.25 / 12, 9) }, grid.GetSegments().Select(v => Math.Round(v, 9)));
    }

    [Fact]
    public void MissingOrEmptyPatternFileReportsFailure()
    {
        using var s = new RevitSession();
        // A missing file is reported as a failed download, and the callback still runs.
        Assert.Equal((false, "No se pudo descargar el archivo de patrón (.pat)."), Load(s, "Falta", Path.Combine(s.Dir, "falta.pat"), "MODEL"));
        // A file holding only comments reports that the named pattern has no lines.
        Assert.Equal((false, "El archivo .pat no tiene líneas de patrón para «Vacío»."), Load(s, "Vacío", s.Write("vacio.pat", ";solo comentarios"), "MODEL"));
        Assert.Empty(s.All<FillPatternElement>(s.Project));
    }
}
