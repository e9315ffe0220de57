/*
 * Builds a Revit title-block family from a JSON layout given in millimetres, running as an
 * external event handler and reporting the result through OnCompleted. Execute creates a family
 * document from a title-block template. It can also open a seed family and map its parametric
 * labels by position. Then, in one transaction, it draws lines, polygons, fills, a logo and texts
 * in the family's drawing view. The family is saved to OutputPath and then either loaded into the
 * active project, with an optional new sheet, or opened when no project is active. SpecJson and
 * OutputPath must be set before the event is raised; when a logo file exists, it is deleted at the
 * end of every run, whatever the outcome.
 */
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelleVel.Commands;

/// <summary>
/// Crea una familia de cuadro de rotulación con el diseño recibido: tamaño,
/// marco, divisiones, rellenos, logo y textos.
/// - líneas como DetailCurve en subcategorías con color y grosor,
/// - logo como ImageInstance,
/// - cada campo automático copia su etiqueta de la familia semilla; si no se
///   puede, queda como texto de ejemplo.
/// La familia se guarda, se carga en el proyecto y, si se pide, se crea una lámina.
/// </summary>
public class CreateTitleBlockHandler : IExternalEventHandler
{
    /// <summary>
    /// Revit stores lengths in feet; every millimetre value from the spec is multiplied by this
    /// factor (304.8 mm per foot).
    /// </summary>
    private const double MmToFt = 1.0 / 304.8;
    /// <summary>Orden de las etiquetas en la semilla: índice = posición en columna de 20 mm.</summary>
    public static readonly string[] SeedParamOrder = { "sheet_number", "sheet_name", "project_name", "project_number", "client", "address", "date", "drawn_by", "designed_by", "checked_by", "approved_by", "scale" };

    /// <summary>
    /// One text entry from the spec, with position and size in mm from the top-left corner. Param,
    /// when present, is looked up among the seed labels; MaxWidth 0 means no box width.
    /// </summary>
    private class Txt
    {
        public double X, Y, Size, MaxWidth;
        public string? Text, Style, Anchor, Param;
        public bool Bold;
    }

    /// <summary>
    /// A polyline from the spec, with Points as [x, y] pairs in mm. Closed adds a segment from the
    /// last point back to the first, and Fill requests a solid filled region over the points.
    /// </summary>
    private class Poly
    {
        public bool Closed;
        public bool Fill;
        public string? Style;
        public List<double[]> Points = new();
    }

    /// <summary>
    /// The layout JSON. width, height, styles, lines, polys and texts are read with GetProperty, so
    /// a missing one throws and ends in the failure report.
    /// </summary>
    public string? SpecJson { get; set; }
    /// <summary>
    /// The saved family path; its folder is created if missing and an existing file is overwritten.
    /// </summary>
    public string? OutputPath { get; set; }
    public string? LogoPath { get; set; }
    /// <summary>
    /// Optional seed family; it is ignored when empty or not found on disk.
    /// </summary>
    public string? SeedPath { get; set; }
    /// <summary>
    /// Honoured only when the family could be loaded into a project.
    /// </summary>
    public bool CreateSheet { get; set; }
    /// <summary>
    /// Receives the success flag and the user message passed to Done.
    /// </summary>
    public Action<bool, string>? OnCompleted { get; set; }

    public void Execute(UIApplication app)
    {
        // Declared outside the try so the catch can close whichever documents are still open when
        // a step fails.
        Document? famDoc = null;
        Document? seed = null;
        try
        {
            // A null spec parses as an empty object, which then fails at the width lookup and
            // reaches the catch.
            using var doc = JsonDocument.Parse(SpecJson ?? "{}");
            var s = doc.RootElement;
            var name = s.TryGetProperty("name", out var nm) ? nm.GetString()! : "Membrete SelmeVia";
            double W = s.GetProperty("width").GetDouble(), H = s.GetProperty("height").GetDouble();
            var font = s.TryGetProperty("font", out var fo) ? fo.GetString()! : "Arial";

            // Rejects either side below 50 mm or above 3000 mm; for example, 420 × 297 passes.
            // Nothing has been opened yet, so returning here needs no cleanup.
            if (W < 50 || H < 50 || W > 3000 || H > 3000) { Done(false, "Las medidas de la hoja no son válidas."); return; }

            var templatePath = FindTitleBlockTemplate(app.Application);
            if (templatePath == null) { Done(false, "No se encontró la plantilla de familia de cuadro de rotulación de Revit (Bloques de título / Titleblocks)."); return; }
            famDoc = app.Application.NewFamilyDocument(templatePath);
            // Revit's minimum curve length; AddLine drops any segment at or below it.
            var tol = app.Application.ShortCurveTolerance;
            var warnings = new List<string>();

            // refs counts texts bound to a parameter, and linked counts those that received a
            // copied seed label. The gap between them becomes a warning at the end.
            int refs = 0, linked = 0;
            Dictionary<string, ElementId>? seedLabels = null;
            // A seed that fails to open or read only adds a warning; bound texts then fall back to
            // plain text notes.
            if (!string.IsNullOrEmpty(SeedPath) && File.Exists(SeedPath))
            {
                try
                {
                    seed = app.Application.OpenDocumentFile(SeedPath);
                    seedLabels = ReadSeedLabels(seed);
                }
                catch (Exception ex) { warnings.Add($"No se pudo leer la familia semilla de etiquetas ({ex.Message})."); }
            }

            // All drawing happens inside this transaction; if anything throws before Commit,
            // disposing it rolls the changes back and the catch closes the documents.
            using (var txn = new Transaction(famDoc, "SelmeVia: membrete"))
            {
                txn.Start();
                var view = GetDrawingView(famDoc);
                if (view == null) throw new InvalidOperationException("La plantilla no tiene una vista para dibujar.");
                // Clears the template's curves and text notes so the layout starts from an empty
                // view. Elements that cannot be deleted stay, and the leftover lines are reused
                // below as the sheet edge.
                var old = new FilteredElementCollector(famDoc).OfClass(typeof(CurveElement)).ToElementIds()
                    .Concat(new FilteredElementCollector(famDoc).OfClass(typeof(TextNote)).ToElementIds())
                    .Where(id => DocumentValidation.CanDeleteElement(famDoc, id)).ToList();
                if (old.Count > 0) famDoc.Delete(old);

                // mm desde arriba-izquierda → pies, con Y hacia arriba
                void Pt(double x, double y, out XYZ p) => p = new XYZ(x * MmToFt, (H - y) * MmToFt, 0);

                // Subcategorías de hoja con color y grosor de la paleta
                var catTitle = famDoc.OwnerFamily.FamilyCategory; // Title Blocks (Bloques de título)
                // Each entry under styles (frame, division, edge, accent) carries a colour "c" and
                // a line width "w" in mm.
                var styles = s.GetProperty("styles");
                var lineStyles = new Dictionary<string, GraphicsStyle>();
                // Maps each spec role to a subcategory of the family category. A role missing from
                // styles gets no subcategory, and its lines fall back as AddLine describes.
                var roles = new Dictionary<string, string>
                {
                    { "frame", "BK Marco" }, { "division", "BK Divisiones" }, { "edge", "BK Borde de corte" }, { "accent", "BK Acento" }
                };
                foreach (var kv in roles)
                    if (styles.TryGetProperty(kv.Key, out var st))
                    {
                        // Reuses a subcategory that already has this name, because creating a
                        // duplicate name would throw.
                        var sub = catTitle.SubCategories.Contains(kv.Value) ? catTitle.SubCategories.get_Item(kv.Value) : famDoc.Settings.Categories.NewSubcategory(catTitle, kv.Value);
                        // El borde de corte solo marca el formato: en la lámina final
                        // no debe reservar una franja gris alrededor.
                        bool edgeHidden = kv.Key == "edge" && s.TryGetProperty("edgeVisible", out var ev) && ev.ValueKind == JsonValueKind.False;
                        // A hidden edge is painted white instead of being removed, so the lines
                        // still exist and are still realigned below. A missing colour defaults to
                        // black.
                        sub.LineColor = edgeHidden ? new Color(255, 255, 255) : ToColor(st.TryGetProperty("c", out var cc) ? cc.GetString()! : "#000000");
                        // PenFor maps the width to a pen by bands. For example, 0.3 mm falls in
                        // the ≤ 0.35 band and gives pen 4, a missing width uses 0.25 mm and gives
                        // pen 3, and anything above 1.4 mm gives pen 12.
                        sub.SetLineWeight(PenFor(st.TryGetProperty("w", out var ww) ? ww.GetDouble() : 0.25), GraphicsStyleType.Projection);
                        // The projection style is what detail curves accept as their LineStyle.
                        lineStyles[kv.Key] = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                    }

                // Draws one spec segment as a detail curve in the drawing view, styled by role.
                void AddLine(double x1, double y1, double x2, double y2, string? style)
                {
                    // Pt turns mm from the top-left into feet with Y upward. With H = 297, the
                    // point (10, 20) becomes (10/304.8, 277/304.8, 0) ft.
                    Pt(x1, y1, out var p1); Pt(x2, y2, out var p2);
                    // Line.CreateBound rejects curves shorter than Revit's tolerance, so
                    // zero-length or tiny segments are skipped silently.
                    if (p1.DistanceTo(p2) <= tol) return;
                    var dc = famDoc!.FamilyCreate.NewDetailCurve(view, Line.CreateBound(p1, p2));
                    // Falls back to the division style when the requested role has none; if
                    // division is missing too, the curve keeps the default style.
                    if (lineStyles.TryGetValue(style ?? "division", out var gs) || lineStyles.TryGetValue("division", out gs)) dc.LineStyle = gs;
                }

                // Las 4 líneas de la plantilla que no se pudieron borrar se
                // mueven al borde real de la hoja.
                var edgeLines = new FilteredElementCollector(famDoc, view.Id).OfClass(typeof(CurveElement)).Cast<CurveElement>()
                    .Where(ce => !old.Contains(ce.Id) && ce.GeometryCurve is Line).ToList();
                bool edgeAligned = false;
                // Only exactly four leftover straight lines are treated as the border rectangle.
                // Otherwise the edge is drawn from the spec's lines instead.
                if (edgeLines.Count == 4)
                {
                    // Spec Y grows downward, so the mm point (0, H) is the bottom-left corner in
                    // model space.
                    Pt(0, H, out var bottomLeft); Pt(W, H, out var bottomRight); Pt(W, 0, out var topRight); Pt(0, 0, out var topLeft);
                    var corners = new[] { bottomLeft, bottomRight, topRight, topLeft };
                    try
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            // Line i runs from corner i to corner i+1, and the modulo closes the
                            // rectangle from topLeft back to bottomLeft. Which template line gets
                            // which side depends only on the collector's order.
                            edgeLines[i].SetGeometryCurve(Line.CreateBound(corners[i], corners[(i + 1) % 4]), true);
                            if (lineStyles.TryGetValue("edge", out var eg)) edgeLines[i].LineStyle = eg;
                        }
                        // Set only after all four succeed. If one throws partway, the earlier
                        // lines stay moved, edgeAligned stays false, and the spec's edge lines are
                        // drawn as well.
                        edgeAligned = true;
                    }
                    catch (Exception ex) { warnings.Add($"No se pudo ajustar el borde de la plantilla ({ex.Message})."); }
                }

                // Líneas
                foreach (var ln in s.GetProperty("lines").EnumerateArray())
                {
                    // Each line is an array [x1, y1, x2, y2, style].
                    var style = ln[4].GetString();
                    if (edgeAligned && style == "edge") continue; // ya movida al borde real
                    AddLine(ln[0].GetDouble(), ln[1].GetDouble(), ln[2].GetDouble(), ln[3].GetDouble(), style);
                }

                // Rellenos sólidos
                var solidRegionType = FindSolidFilledRegionType(famDoc);
                foreach (var pl in s.GetProperty("polys").EnumerateArray())
                {
                    var poly = new Poly { Closed = pl.GetProperty("closed").GetBoolean(), Fill = pl.GetProperty("fill").GetBoolean(), Style = pl.GetProperty("style").GetString() };
                    foreach (var pt in pl.GetProperty("points").EnumerateArray()) poly.Points.Add(new[] { pt[0].GetDouble(), pt[1].GetDouble() });
                    // An open polyline with 4 points gives 3 segments. A closed one gives 4, and
                    // the modulo wraps the last segment back to point 0.
                    int segs = poly.Points.Count - (poly.Closed ? 0 : 1);
                    for (int k = 0; k < segs; k++)
                    {
                        var a = poly.Points[k]; var b = poly.Points[(k + 1) % poly.Points.Count];
                        AddLine(a[0], a[1], b[0], b[1], poly.Style);
                    }
                    // The fill loop always closes over all points, even for an open outline. It
                    // needs at least three points and a solid region type.
                    if (poly.Fill && solidRegionType != ElementId.InvalidElementId && poly.Points.Count >= 3)
                    {
                        try
                        {
                            var loop = new CurveLoop();
                            for (int k = 0; k < poly.Points.Count; k++)
                            {
                                var a = poly.Points[k]; var b = poly.Points[(k + 1) % poly.Points.Count];
                                Pt(a[0], a[1], out var p1); Pt(b[0], b[1], out var p2);
                                loop.Append(Line.CreateBound(p1, p2));
                            }
                            // Any failure creating the region is ignored; the outline lines drawn
                            // above remain.
                            FilledRegion.Create(famDoc, solidRegionType, view.Id, new List<CurveLoop> { loop });
                        }
                        catch { /* relleno opcional */ }
                    }
                }

                // Logo: imagen importada (queda dentro de la familia)
                if (!string.IsNullOrEmpty(LogoPath) && File.Exists(LogoPath) && s.TryGetProperty("logo", out var logo) && logo.ValueKind == JsonValueKind.Object)
                {
                    try
                    {
                        // The logo box is given as x, y, w, h in mm from the top-left.
                        var lx = logo.GetProperty("x").GetDouble(); var ly = logo.GetProperty("y").GetDouble();
                        var lw = logo.GetProperty("w").GetDouble(); var lh = logo.GetProperty("h").GetDouble();
                        // The image is imported into the family, so it is saved with the .rfa.
                        var itype = ImageType.Create(famDoc, new ImageTypeOptions(LogoPath, false, ImageTypeSource.Import));
                        // The image is placed by its centre. For example, a box at (10, 10) sized
                        // 40 × 20 centres at (30, 20) mm.
                        Pt(lx + lw / 2, ly + lh / 2, out var center);
                        var img = ImageInstance.Create(famDoc, view, itype.Id, new ImagePlacementOptions(center, BoxPlacement.Center));
                        // Only the width is set from the spec; h is used just to find the centre.
                        img.Width = lw * MmToFt;
                    }
                    catch (Exception ex) { warnings.Add($"El logo no se pudo insertar ({ex.Message})."); }
                }

                // Textos: vinculados a campos de referencia (copiados de la
                // semilla ordenada) o fijos
                var texts = new List<Txt>();
                // x, y, size, text, style, anchor and bold are required for each entry. param and
                // maxWidth are optional.
                foreach (var t in s.GetProperty("texts").EnumerateArray())
                    texts.Add(new Txt
                    {
                        X = t.GetProperty("x").GetDouble(), Y = t.GetProperty("y").GetDouble(), Size = t.GetProperty("size").GetDouble(),
                        Text = t.GetProperty("text").GetString() ?? "", Style = t.GetProperty("style").GetString(),
                        Anchor = t.GetProperty("anchor").GetString(), Bold = t.GetProperty("bold").GetBoolean(),
                        Param = t.TryGetProperty("param", out var pa) && pa.ValueKind == JsonValueKind.String ? pa.GetString() : null,
                        MaxWidth = t.TryGetProperty("maxWidth", out var mw) ? mw.GetDouble() : 0
                    });
                // Caches keyed by a name built from size, bold and colour, so repeated
                // combinations reuse a single type.
                var labelTypeCache = new Dictionary<string, ElementId>();
                // Tipo base: el primero de la familia.
                var baseType = new FilteredElementCollector(famDoc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault();
                var typeCache = new Dictionary<string, ElementId>();

                // Returns a text note type matching the entry's size, bold and colour, creating it
                // on first use from the family's first text type and setting font, size, bold,
                // background, leader offset and colour.
                ElementId GetLabelTextType(Txt tx)
                {
                    // The colour comes from the style the entry names (default "value"), or black
                    // when that style or its colour is absent.
                    var hex = styles.TryGetProperty(tx.Style ?? "value", out var ts) && ts.TryGetProperty("c", out var tc) ? tc.GetString()! : "#000000";
                    // For example, size 2.5, bold and black give the key "BK 2.5mm N #000000".
                    var key = $"BK {tx.Size:0.##}mm{(tx.Bold ? " N" : "")} {hex}";
                    if (typeCache.TryGetValue(key, out var cached)) return cached;
                    // Looks for an existing type with that name first, because Duplicate throws on
                    // a name already in use.
                    var tt = new FilteredElementCollector(famDoc!).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(x => x.Name == key)
                        ?? (TextNoteType)baseType!.Duplicate(key);
                    tt.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(tx.Size * MmToFt);
                    tt.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(font);
                    tt.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(tx.Bold ? 1 : 0);
                    tt.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
                    tt.get_Parameter(BuiltInParameter.LEADER_OFFSET_SHEET)?.Set(0.0);
                    var col = ToColor(hex);
                    // Revit encodes colour as red + green·256 + blue·65536. For example, #FF0000
                    // gives 255 and #0000FF gives 16711680.
                    tt.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(col.Red + col.Green * 256 + col.Blue * 65536);
                    typeCache[key] = tt.Id;
                    return tt.Id;
                }

                // GetLabelTextType dereferences baseType, so texts are processed only when the
                // template has at least one text type.
                if (baseType == null)
                {
                    warnings.Add("La plantilla no trae tipos de texto: se dibujaron solo las líneas.");
                }
                else
                {
                    foreach (var tx in texts)
                    {
                        // Entries with blank text and no param produce nothing.
                        if (string.IsNullOrWhiteSpace(tx.Text) && tx.Param == null) continue;
                        // Lowers the point by 1.35 × size because notes are top-aligned. For
                        // example, y 20 with size 2.5 places the note at 23.375 mm from the top.
                        Pt(tx.X, tx.Y - tx.Size * 1.35, out var p);
                        // An anchor of "middle" gives centre, "end" gives right, and any other
                        // value gives left.
                        var ha = tx.Anchor == "middle" ? HorizontalTextAlignment.Center : tx.Anchor == "end" ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left;
                        // The type is resolved even for bound texts, because it is needed when the
                        // label copy fails.
                        var typeId = GetLabelTextType(tx);
                        if (tx.Param != null)
                        {
                            refs++;
                            // When a seed label exists for the parameter and copies successfully,
                            // no text note is created for this entry.
                            if (seedLabels != null && seedLabels.TryGetValue(tx.Param, out var seedId))
                            {
                                var hex = styles.TryGetProperty(tx.Style ?? "value", out var ts) && ts.TryGetProperty("c", out var tc) ? tc.GetString()! : "#000000";
                                if (CopyLabel(seed!, seedId, famDoc, view, p, ha, tx, font, ToColor(hex), labelTypeCache) != null)
                                {
                                    linked++;
                                    continue;
                                }
                            }
                            // A bound text with no sample text and no seed label leaves nothing in
                            // the family, though it still counts in refs.
                            if (string.IsNullOrWhiteSpace(tx.Text)) continue;
                        }
                        var opts = new TextNoteOptions(typeId) { HorizontalAlignment = ha, VerticalAlignment = VerticalTextAlignment.Top };
                        TextNote.Create(famDoc, view.Id, p, tx.Text, opts);
                    }
                }
                txn.Commit();
            }
            // The seed is closed without saving once its labels have been copied.
            if (seed != null) { seed.Close(false); seed = null; }

            // Creates the output folder if needed before saving.
            Directory.CreateDirectory(Path.GetDirectoryName(OutputPath!)!);
            famDoc.SaveAs(OutputPath!, new SaveAsOptions { OverwriteExistingFile = true });

            // Integración con el proyecto: cargar + (opcional) lámina
            var outMsg = $"Guardado en: {OutputPath}";
            // No open document, or an active family document, leads to the else branch.
            var target = app.ActiveUIDocument?.Document;
            if (target != null && !target.IsFamilyDocument)
            {
                // The family document is closed right after loading, whether or not LoadFamily
                // returned a family.
                var loaded = famDoc.LoadFamily(target, new FamilyLoadOptions());
                famDoc.Close(false);
                famDoc = null;
                if (CreateSheet && loaded != null)
                {
                    ViewSheet sheet;
                    using (var txn = new Transaction(target, "SelmeVia: lámina con membrete"))
                    {
                        txn.Start();
                        var ids = loaded.GetFamilySymbolIds();
                        // Uses the first type of the loaded family; with none, InvalidElementId
                        // makes a sheet without a title block.
                        var symId = ids.FirstOrDefault();
                        sheet = ViewSheet.Create(target, symId ?? ElementId.InvalidElementId);
                        txn.Commit();
                    }
                    // A failure switching the active view is ignored; the sheet still exists.
                    try { app.ActiveUIDocument!.ActiveView = sheet; } catch { }
                    outMsg = $"Se cargó al proyecto y se creó la lámina {sheet.SheetNumber}.";
                }
                else outMsg = $"Se cargó al proyecto. {outMsg}";
            }
            else // si no hay proyecto: la abrimos en la ventana de Revit
            {
                famDoc.Close(false);
                famDoc = null;
                // If opening fails, the message keeps only the saved path.
                try { app.OpenAndActivateDocument(OutputPath!); outMsg = $"Se abrió la familia (no hay un proyecto activo). {outMsg}"; } catch { }
            }

            var msg = $"Membrete «{name}» creado. {outMsg}";
            if (refs > 0 && linked < refs)
                warnings.Add($"{refs - linked} campo(s) automático(s) quedaron como texto de ejemplo: Revit no permite crear etiquetas por código. Para que cambien solos, en la familia usa Crear › Etiqueta sobre cada uno.");
            if (warnings.Count > 0) msg += " " + string.Join(" ", warnings);
            Done(true, msg);
        }
        catch (Exception ex)
        {
            // Each close is guarded separately, so a failure closing one document does not skip
            // the other or the report.
            try { famDoc?.Close(false); } catch { }
            try { seed?.Close(false); } catch { }
            Done(false, $"No se pudo crear el membrete: {ex.Message}");
        }
        finally
        {
            // Runs on every outcome, including early returns: the logo file is consumed by this
            // handler.
            try { if (!string.IsNullOrEmpty(LogoPath) && File.Exists(LogoPath)) File.Delete(LogoPath); } catch { }
        }
    }

    public string GetName() => "SelmeVia Crear Membrete";

    private void Done(bool ok, string msg)
    {
        // Only failures show a dialog; success is reported through the callback alone.
        if (!ok) TaskDialog.Show("SelmeVia Láminas", msg);
        OnCompleted?.Invoke(ok, msg);
    }

    /// <summary>
    /// Looks for a title-block .rft, trying FamilyTemplatePath and then this Revit version's shared
    /// Family Templates folder (Spanish, English, then root). The first root that yields a match
    /// wins.
    /// </summary>
    private static string? FindTitleBlockTemplate(Autodesk.Revit.ApplicationServices.Application app)
    {
        var roots = new List<string>();
        try { if (!string.IsNullOrEmpty(app.FamilyTemplatePath)) roots.Add(app.FamilyTemplatePath); } catch { }
        var revitRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "RVT " + app.VersionNumber, "Family Templates");
        roots.Add(Path.Combine(revitRoot, "Spanish"));
        roots.Add(Path.Combine(revitRoot, "English"));
        roots.Add(revitRoot);

        foreach (var root in roots.Where(Directory.Exists))
        {
            string[] all;
            // Roots that cannot be listed are skipped.
            try { all = Directory.GetFiles(root, "*.rft", SearchOption.AllDirectories); } catch { continue; }
            // En la carpeta de Cuadro de rotulación / Bloques de título, preferir la de tamaño neutro.
            var tb = all.Where(f => { var d = Path.GetFileName(Path.GetDirectoryName(f))!.ToLowerInvariant(); return d.Contains("título") || d.Contains("titulo") || d.Contains("titleblock") || d.Contains("title block"); }).ToList();
            // Among files whose parent folder name matches a title-block folder, it prefers one
            // named "nuevo" or "new size"; otherwise it takes the first match in listing order.
            var neutro = tb.FirstOrDefault(f => { var n = Path.GetFileNameWithoutExtension(f).ToLowerInvariant(); return n.Contains("nuevo") || n.Contains("new size"); });
            if (neutro != null) return neutro;
            if (tb.Count > 0) return tb[0];
        }
        return null;
    }

    /// <summary>
    /// Prefers a sheet, then drafting, legend and floor plan views, then any non-template real
    /// view. It returns null when none exists.
    /// </summary>
    private static View? GetDrawingView(Document doc)
    {
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser && v.ViewType != ViewType.Internal && v.ViewType != ViewType.Undefined).ToList();
        foreach (var vt in new[] { ViewType.DrawingSheet, ViewType.DraftingView, ViewType.Legend, ViewType.FloorPlan })
        {
            var v = views.FirstOrDefault(x => x.ViewType == vt);
            if (v != null) return v;
        }
        return views.FirstOrDefault();
    }

    /// <summary>
    /// Returns a solid filled region type, duplicating one if needed, or InvalidElementId on
    /// failure. The duplication needs the open transaction it is called from.
    /// </summary>
    private static ElementId FindSolidFilledRegionType(Document doc)
    {
        // Tipo de región rellena con patrón sólido oscuro.
        try
        {
            // 1) uno que ya tenga patrón sólido
            foreach (FilledRegionType rt in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)))
            {
                var pat = doc.GetElement(rt.ForegroundPatternId) as FillPatternElement;
                // The first type whose foreground pattern is solid wins, keeping its existing
                // colour.
                if (pat != null && pat.GetFillPattern().IsSolidFill) return rt.Id;
            }
            // 2) duplicar el primero y asignarle el patrón sólido
            var baseType = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).FirstElement() as FilledRegionType;
            var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
            if (baseType != null && solid != null)
            {
                // Copies the first region type and gives it the solid pattern and a fixed dark
                // colour.
                var t = (FilledRegionType)baseType.Duplicate("BK Sólido");
                t.ForegroundPatternId = solid.Id;
                t.ForegroundPatternColor = new Color(30, 41, 59);
                return t.Id;
            }
        }
        catch { }
        // Any exception ends here, and the caller then skips every fill.
        return ElementId.InvalidElementId;
    }

    /// <summary>
    /// Lee las etiquetas de la semilla: su posición X, en columnas de 20 mm,
    /// da el índice del parámetro en SeedParamOrder.
    /// </summary>
    private static Dictionary<string, ElementId> ReadSeedLabels(Document seed)
    {
        // Keys are SeedParamOrder names, and the first label found in each 20 mm column wins.
        var map = new Dictionary<string, ElementId>();
        // Text notes are excluded, so only the other text elements, the labels, are mapped.
        foreach (TextElement te in new FilteredElementCollector(seed).OfClass(typeof(TextElement)).Where(e => e is not TextNote))
        {
            // For example, a label at X = 40 mm gives 40/20 = 2, which maps to "project_name", and
            // 49 mm rounds to 2 as well. Indexes outside 0–11 are ignored.
            int idx = (int)Math.Round(te.Coord.X / MmToFt / 20);
            if (idx >= 0 && idx < SeedParamOrder.Length && !map.ContainsKey(SeedParamOrder[idx])) map[SeedParamOrder[idx]] = te.Id;
        }
        return map;
    }

    /// <summary>
    /// Copia una etiqueta paramétrica de la semilla a la vista, la coloca y le
    /// asigna un tipo de texto con el tamaño, la fuente, la negrita y el color
    /// pedidos. Devuelve null si no se pudo.
    /// </summary>
    private static ElementId? CopyLabel(Document seed, ElementId labelId, Document target, View view, XYZ at, HorizontalTextAlignment ha, Txt tx, string font, Color color, Dictionary<string, ElementId> typeCache)
    {
        // Any failure returns null, so the caller falls back to a plain text note.
        try
        {
            TextElement src = (TextElement)seed.GetElement(labelId);
            var srcView = seed.GetElement(src.OwnerViewId) as View;
            // Copies the label between documents from its owner view into the target view without
            // a transform; it is moved into place afterwards.
            var newIds = ElementTransformUtils.CopyElements(srcView!, new List<ElementId> { labelId }, view, Transform.Identity, new CopyPasteOptions());
            var newId = newIds.FirstOrDefault();
            if (newId == null) return null;
            var n = (TextElement)target.GetElement(newId);
            // Alignment changes are attempted one by one, and refusals are ignored.
            try { n.HorizontalAlignment = ha; } catch { }
            try { n.VerticalAlignment = VerticalTextAlignment.Top; } catch { }
            // Sets a box width only when MaxWidth exceeds 2 mm, so 0 leaves the copied width.
            if (tx.MaxWidth > 2) { try { n.Width = tx.MaxWidth * MmToFt; } catch { } } // caja de la columna
            // Moves by the difference between the target point and the copy's current coordinate,
            // so the label's anchor lands exactly at the given point.
            ElementTransformUtils.MoveElement(target, newId, at - n.Coord);
            // Tipo propio por tamaño, negrita y color, duplicado del tipo copiado.
            string key = $"BK etiqueta {tx.Size:0.##}mm{(tx.Bold ? " N" : "")} {color.Red}-{color.Green}-{color.Blue}";
            // The cache is shared by all labels in one run and keyed by size, bold and RGB.
            if (!typeCache.TryGetValue(key, out var typeId))
            {
                var baseType = target.GetElement(n.GetTypeId()) as ElementType;
                // Matches only types of the same .NET class as the label's type, so a text note
                // type with the same name is not picked.
                var t = new FilteredElementCollector(target).WhereElementIsElementType().FirstOrDefault(e => e.Name == key && e.GetType() == baseType!.GetType()) as ElementType ?? baseType!.Duplicate(key);
                t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(tx.Size * MmToFt);
                t.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(font);
                t.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(tx.Bold ? 1 : 0);
                t.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
                t.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(color.Red + color.Green * 256 + color.Blue * 65536);
                typeId = t.Id; typeCache[key] = typeId;
            }
            // If the type change fails, the label keeps its copied type but still counts as
            // linked.
            try { n.ChangeTypeId(typeId); } catch { }
            return newId;
        }
        catch { return null; }
    }

    /// <summary>
    /// Convierte un color hexadecimal (#RRGGBB); negro si no es válido.
    /// </summary>
    private static Color ToColor(string hex)
    {
        try
        {
            // A leading '#' is optional, and a short form such as "#FFF" fails the length check
            // and gives black.
            hex = (hex ?? "#000000").TrimStart('#');
            if (hex.Length != 6) return new Color(0, 0, 0);
            // Non-hex digits make Convert.ToByte throw, and the catch returns black.
            return new Color(Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));
        }
        catch { return new Color(0, 0, 0); }
    }

    /// <summary>
    /// Grosor de línea en mm → número de pluma de Revit.
    /// </summary>
    private static int PenFor(double mm) =>
        mm <= 0.13 ? 1 : mm <= 0.18 ? 2 : mm <= 0.25 ? 3 : mm <= 0.35 ? 4 : mm <= 0.5 ? 5 : mm <= 0.7 ? 6 : mm <= 1.0 ? 8 : mm <= 1.4 ? 10 : 12;
}
