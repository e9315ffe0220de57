/*
 * Imports a .pat hatch definition as a Revit fill pattern. Execute checks the file, ReadPat parses
 * it into FillGrids measured in feet, and Execute wraps them in a FillPattern. Inside one
 * transaction, that pattern either replaces the one on the element with the same name and target
 * or becomes a new element. Any failure, including a parse exception, ends in Done with false,
 * which shows a dialog before calling OnCompleted.
 */
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelleVel.Commands;

/// <summary>
/// Carga un patrón de AutoCAD (.pat) como patrón de relleno de modelo o de
/// dibujo: cada línea del patrón es una FillGrid, con medidas en pies.
/// </summary>
public class LoadHatchPatternHandler : IExternalEventHandler
{
    /// <summary>
    /// 1 ft = 304.8 mm, so 3 mm becomes about 0.00984 ft.
    /// </summary>
    private const double MmToFt = 1.0 / 304.8;
    /// <summary>Largo de un punto (guion 0 del .pat): 0,1 mm.</summary>
    private const double DotFt = 0.1 * MmToFt;

    public string? PatternName { get; set; }
    public string? PatFilePath { get; set; }
    public string? TargetType { get; set; }
    public Action<bool, string>? OnCompleted { get; set; }

    public void Execute(UIApplication app)
    {
        try
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null) { Done(false, "No hay un documento activo en Revit."); return; }
            if (string.IsNullOrEmpty(PatFilePath) || !File.Exists(PatFilePath)) { Done(false, "No se pudo descargar el archivo de patrón (.pat)."); return; }
            var name = PatternName ?? "";
            var grids = ReadPat(File.ReadAllLines(PatFilePath), name);
            if (grids.Count == 0) { Done(false, $"El archivo .pat no tiene líneas de patrón para «{name}»."); return; }

            // Only the exact, case-sensitive value DRAFTING gives a drafting pattern; anything
            // else, null included, gives a model pattern.
            var target = TargetType == "DRAFTING" ? FillPatternTarget.Drafting : FillPatternTarget.Model;
            var pattern = new FillPattern(name, target, target == FillPatternTarget.Drafting ? FillPatternHostOrientation.ToView : FillPatternHostOrientation.ToHost);
            pattern.SetFillGrids(grids);

            using (var txn = new Transaction(doc, "BIMkitz: patrón de relleno"))
            {
                txn.Start();
                // The lookup uses both name and target, so a drafting pattern and a model pattern
                // with the same name stay separate elements.
                var existing = FillPatternElement.GetFillPatternElementByName(doc, target, name);
                if (existing != null) existing.SetFillPattern(pattern);
                else FillPatternElement.Create(doc, pattern);
                txn.Commit();
            }
            Done(true, $"Patrón «{name}» cargado en el proyecto.");
        }
        catch (Exception ex)
        {
            Done(false, $"No se pudo cargar el patrón: {ex.Message}");
        }
    }

    public string GetName() => "BIMkitz Cargar Patrón";

    private void Done(bool ok, string msg)
    {
        if (!ok) TaskDialog.Show("BIMkitz Patrones", msg);
        OnCompleted?.Invoke(ok, msg);
    }

    /// <summary>
    /// Lee la definición *NOMBRE pedida (o la primera): ;%UNITS=MM o INCH (pulgadas si
    /// no hay) y sus líneas «ángulo, x, y, desplazamiento, separación[, guion, …]».
    /// </summary>
    private static List<FillGrid> ReadPat(string[] lines, string name)
    {
        // Starts in inches (25.4 / 304.8 ≈ 0.0833 ft per unit). Because unit is applied only after
        // the loop, the last ;%UNITS= line in the file sets the scale for every definition.
        double unit = 25.4 * MmToFt;
        var defs = new List<(string Name, List<double[]> Rows)>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // A data row before any * header is dropped; a non-numeric or empty field makes
            // double.Parse throw, which Execute reports.
            if (line.StartsWith(";%UNITS=", StringComparison.OrdinalIgnoreCase))
                unit = line.Substring(8).Trim().Equals("MM", StringComparison.OrdinalIgnoreCase) ? MmToFt : 25.4 * MmToFt;
            else if (line.StartsWith("*"))
                defs.Add((line.Substring(1).Split(',')[0].Trim(), new List<double[]>()));
            else if (line.Length > 0 && !line.StartsWith(";") && defs.Count > 0)
                defs[^1].Rows.Add(line.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
        }

        // When no header matches the name (case-insensitive), the default tuple has null Rows, so
        // the first definition is used; if there are no definitions, the result is an empty list.
        var rows = (defs.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Rows ?? defs.FirstOrDefault().Rows) ?? new();
        var grids = new List<FillGrid>();
        foreach (var r in rows.Where(r => r.Length >= 5))
        {
            // Row 45,0,0,0,3.175,2,-1 in MM gives angle 0.785 rad, offset 0.0104 ft, a 0.00656 ft
            // dash and a 0.00328 ft gap; rows with fewer than five numbers are skipped.
            var grid = new FillGrid
            {
                Angle = r[0] * Math.PI / 180,
                Origin = new UV(r[1] * unit, r[2] * unit),
                Shift = r[3] * unit,
                Offset = r[4] * unit
            };
            // Guion positivo, hueco negativo, 0 = punto
            grid.SetSegments(r.Skip(5).Select(d => d == 0 ? DotFt : Math.Abs(d) * unit).ToList());
            grids.Add(grid);
        }
        return grids;
    }
}
