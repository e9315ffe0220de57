using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using BelleVel.Commands;
using Xunit;

namespace BelleVel.Tests;

public class TitleBlockTests
{
    private const double Mm = 1 / 304.8;

    // PNG de 1×1 px
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    private static JsonObject Spec() => JsonNode.Parse("""
        {
          "name": "Membrete Prueba", "width": 420, "height": 297, "font": "Arial",
          "styles": { "frame": { "c": "#112233", "w": 0.5 }, "division": { "c": "#000000", "w": 0.25 },
                      "edge": { "c": "#999999", "w": 0.13 }, "value": { "c": "#0000FF" } },
          "lines": [ [10, 10, 410, 10, "frame"], [0, 0, 420, 0, "edge"] ],
          "polys": [ { "closed": true, "fill": true, "style": "division", "points": [[10, 250], [100, 250], [100, 287], [10, 287]] } ],
          "texts": [ { "x": 20, "y": 270, "size": 3.5, "text": "PROYECTO", "style": "value", "anchor": "start", "bold": true },
                     { "x": 120, "y": 270, "size": 2.5, "text": "A-101", "style": "value", "anchor": "start", "bold": false, "param": "sheet_number" } ],
          "logo": { "x": 300, "y": 260, "w": 40, "h": 20 }
        }
        """)!.AsObject();

    private static (bool Ok, string Msg) Create(RevitSession s, JsonObject spec, string? logo = null, string? seed = null)
    {
        (bool, string) result = default;
        new CreateTitleBlockHandler
        {
            // The Membretes folder does not exist beforehand, so a successful run has to create
            // it.
            SpecJson = spec.ToJsonString(), OutputPath = Path.Combine(s.Dir, "Membretes", "Membrete Prueba.rfa"),
            LogoPath = logo, SeedPath = seed, CreateSheet = true, OnCompleted = (ok, msg) => result = (ok, msg)
        }.Execute(s.UI);
        return result;
    }

    /// <summary>
    /// Spec coordinates are mm from the top-left with y pointing down, while Revit uses feet with y
    /// pointing up. For example, (10, 10) on the 297 mm sheet becomes (10/304.8, 287/304.8).
    /// </summary>
    private static XYZ P(double x, double y) => new(x * Mm, (297 - y) * Mm, 0);

    private static void Near(XYZ expected, XYZ actual)
    {
        Assert.Equal(expected.X, actual.X, 9);
        Assert.Equal(expected.Y, actual.Y, 9);
    }

    [Fact]
    public void TitleBlockIsDrawnSavedLoadedAndPlacedOnASheet()
    {
        using var s = new RevitSession();
        var logo = Path.Combine(s.Dir, "_logo.png");
        File.WriteAllBytes(logo, Png);

        var (ok, msg) = Create(s, Spec(), logo);

        Assert.True(ok, msg);
        Assert.StartsWith("Membrete «Membrete Prueba» creado. Se cargó al proyecto y se creó la lámina A101.", msg);
        // Without a seed file, the sheet_number text cannot become a label. It stays as sample
        // text and is counted once.
        Assert.Contains("1 campo(s) automático(s) quedaron como texto de ejemplo", msg);
        // The logo file is deleted once it has been imported.
        Assert.False(File.Exists(logo));

        var fam = s.App.OpenDocumentFile(Path.Combine(s.Dir, "Membretes", "Membrete Prueba.rfa"));
        var curves = s.All<CurveElement>(fam);
        var frame = Assert.Single(curves, c => c.LineStyle?.Name == "BK Marco");
        Near(P(10, 10), frame.GeometryCurve.GetEndPoint(0));
        Near(P(410, 10), frame.GeometryCurve.GetEndPoint(1));
        var edges = curves.Where(c => c.LineStyle?.Name == "BK Borde de corte").ToList();
        // The single "edge" line becomes all four sides of the sheet outline. The first side
        // starts at the lower-left corner in Revit and the third at the upper-right.
        Assert.Equal(4, edges.Count);
        Near(P(0, 297), edges[0].GeometryCurve.GetEndPoint(0));
        Near(P(420, 0), edges[2].GeometryCurve.GetEndPoint(0));
        // The closed four-point polygon yields four division lines and also a solid-filled region.
        Assert.Equal(4, curves.Count(c => c.LineStyle?.Name == "BK Divisiones"));

        var region = Assert.Single(s.All<FilledRegion>(fam));
        var solid = (FilledRegionType)fam.GetElement(region.GetTypeId())!;
        Assert.True(((FillPatternElement)fam.GetElement(solid.ForegroundPatternId)!).GetFillPattern().IsSolidFill);

        var image = Assert.Single(s.All<ImageInstance>(fam));
        // The image width comes from logo.w, 40 mm.
        Assert.Equal(40 * Mm, image.Width, 9);
        Assert.Equal(ImageTypeStatus.Imported, ((ImageType)fam.GetElement(image.GetTypeId())!).Status);

        var title = Assert.Single(s.All<TextNote>(fam), t => t.Text == "PROYECTO");
        // The note is placed size × 1.35 above the spec's y: 3.5 × 1.35 = 4.725 mm, so y 265.275
        // from the top.
        Near(P(20, 270 - 3.5 * 1.35), title.Coord);
        var type = fam.GetElement(title.GetTypeId())!;
        // The type name encodes the size, N for bold, and the hex colour.
        Assert.Equal("BK 3.5mm N #0000FF", type.Name);
        Assert.Equal(3.5 * Mm, type.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(), 9);
        // Revit packs colour as R + G·256 + B·65536, so #0000FF gives 255·65536 = 16711680.
        Assert.Equal(255 * 65536, type.get_Parameter(BuiltInParameter.LINE_COLOR).AsInteger());
        Assert.Single(s.All<TextNote>(fam), t => t.Text == "A-101");

        var family = Assert.Single(s.All<Family>(s.Project));
        Assert.Equal("Membrete Prueba", family.Name);
        var sheet = Assert.Single(s.All<ViewSheet>(s.Project));
        Assert.Equal("A101", sheet.SheetNumber);
        Assert.Single(s.All<FamilyInstance>(s.Project), i => i.OwnerViewId == sheet.Id && family.GetFamilySymbolIds().Contains(i.GetTypeId()));
    }

    [Fact]
    public void SizeOutOfRangeOrNoTemplateSavesNothing()
    {
        using var s = new RevitSession();
        var spec = Spec();
        spec["width"] = 40;
        // Both 40 and 3001 mm widths must fail the size check before anything is drawn.
        Assert.Equal((false, "Las medidas de la hoja no son válidas."), Create(s, spec));
        spec["width"] = 3001;
        Assert.False(Create(s, spec).Ok);

        s.App.FamilyTemplatePath = Path.Combine(s.Dir, "Membretes");
        // With FamilyTemplatePath pointing where no Titleblocks template exists, the run fails and
        // leaves no .rfa behind.
        Assert.Equal((false, "No se encontró la plantilla de familia de cuadro de rotulación de Revit (Bloques de título / Titleblocks)."), Create(s, Spec()));
        Assert.False(File.Exists(Path.Combine(s.Dir, "Membretes", "Membrete Prueba.rfa")));
    }

    [Fact]
    public void HiddenEdgeIsWhite()
    {
        using var s = new RevitSession();
        var spec = Spec();
        // A hidden edge is still drawn but in white, while the other styles keep their own colour.
        spec["edgeVisible"] = false;

        Assert.True(Create(s, spec).Ok);

        var fam = s.App.OpenDocumentFile(Path.Combine(s.Dir, "Membretes", "Membrete Prueba.rfa"));
        var edge = Assert.Single(s.All<GraphicsStyle>(fam), g => g.Name == "BK Borde de corte").GraphicsStyleCategory.LineColor;
        Assert.Equal((255, 255, 255), (edge.Red, edge.Green, edge.Blue));
        var frame = Assert.Single(s.All<GraphicsStyle>(fam), g => g.Name == "BK Marco").GraphicsStyleCategory.LineColor;
        Assert.Equal((0x11, 0x22, 0x33), (frame.Red, frame.Green, frame.Blue));
    }

    [Fact]
    public void ParamTextIsLinkedToTheSeedLabelElseStaysText()
    {
        using var s = new RevitSession();
        // Semilla: etiquetas en columnas de 20 mm, en el orden de SeedParamOrder
        var seed = s.App.NewFamilyDocument(Path.Combine(s.App.FamilyTemplatePath, "Titleblocks", "New Size.rft"));
        using (var txn = new Transaction(seed, "semilla"))
        {
            txn.Start();
            var view = s.All<View>(seed).First();
            var textType = s.All<TextNoteType>(seed).First();
            TextElement.CreateLabel(seed, view.Id, new XYZ(0, 0, 0), textType.Id, "sheet_number");
            // The labels are 40 mm apart, so the handler can tell them apart by position.
            TextElement.CreateLabel(seed, view.Id, new XYZ(40 * Mm, 0, 0), textType.Id, "project_name");
            txn.Commit();
        }
        var seedPath = Path.Combine(s.Dir, "BIMkitz_Etiquetas_Membrete.rfa");
        seed.SaveAs(seedPath, new SaveAsOptions());
        var spec = Spec();
        // "client" has no label in the seed, so it must stay plain text, right-aligned because its
        // anchor is "end".
        spec["texts"]!.AsArray().Add(JsonNode.Parse("""{ "x": 200, "y": 270, "size": 2.5, "text": "CLIENTE", "style": "value", "anchor": "end", "bold": false, "param": "client" }"""));

        var (ok, msg) = Create(s, spec, seed: seedPath);

        Assert.True(ok, msg);
        Assert.Contains("1 campo(s) automático(s) quedaron como texto de ejemplo", msg);
        var fam = s.App.OpenDocumentFile(Path.Combine(s.Dir, "Membretes", "Membrete Prueba.rfa"));
        // Only sheet_number becomes a label. Its type name writes the colour as decimal R-G-B
        // rather than hex.
        var label = Assert.Single(s.All<TextElement>(fam), t => t is not TextNote);
        Assert.Equal("sheet_number", label.LabelParameter);
        Near(P(120, 270 - 2.5 * 1.35), label.Coord);
        Assert.Equal("BK etiqueta 2.5mm 0-0-255", fam.GetElement(label.GetTypeId())!.Name);
        // A text that became a label must not also remain as a TextNote.
        Assert.DoesNotContain(s.All<TextNote>(fam), t => t.Text == "A-101");
        Assert.Equal(HorizontalTextAlignment.Right, Assert.Single(s.All<TextNote>(fam), t => t.Text == "CLIENTE").HorizontalAlignment);
    }
}
