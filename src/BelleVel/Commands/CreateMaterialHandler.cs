/*
 * Runs as an external event: Execute finds or creates a material and an appearance asset named by
 * MaterialName, then plugs each texture file that exists into the asset's diffuse, bump and
 * glossiness slots, all in one transaction. Asset edits go through an edit scope that is committed
 * before the transaction. Every outcome, exceptions included, goes through Done, which shows a
 * dialog only on failure and then calls OnCompleted.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

namespace BelleVel.Commands;

/// <summary>
/// Crea (o actualiza) un material del catálogo con su propio aspecto:
/// - mapa difuso en el difuso genérico,
/// - mapa normal como relieve de tipo normal,
/// - rugosidad invertida como brillo.
/// </summary>
public class CreateMaterialHandler : IExternalEventHandler
{
    /// <summary>
    /// These are read only when Execute runs, so set them before raising the event; a null name or
    /// category becomes an empty string.
    /// </summary>
    public string? MaterialName { get; set; }
    public string? Category { get; set; }
    public string? DiffusePath { get; set; }
    public string? NormalPath { get; set; }
    public string? RoughnessPath { get; set; }
    public Action<bool, string>? OnCompleted { get; set; }

    public void Execute(UIApplication app)
    {
        try
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument) { Done(false, "Abre un proyecto de Revit para crear el material."); return; }
            var name = MaterialName ?? "";

            using (var txn = new Transaction(doc, "BIMkitz: material"))
            {
                txn.Start();
                // A material whose name matches exactly (case-sensitive) is reused, so a second
                // run with the same name updates it instead of adding another.
                var mat = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name)
                    ?? (Material)doc.GetElement(Material.Create(doc, name))!;
                mat.MaterialCategory = Category ?? "";

                // If no library asset has a generic diffuse property, First throws; the catch
                // reports it, and the transaction, disposed without Commit, is rolled back.
                var assetElem = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, name)
                    ?? AppearanceAssetElement.Create(doc, name, app.Application.GetAssets(AssetType.Appearance).First(a => a.FindByName(Generic.GenericDiffuse) != null));
                mat.AppearanceAssetId = assetElem.Id;

                using (var scope = new AppearanceAssetEditScope(doc))
                {
                    var asset = scope.Start(assetElem.Id);
                    SetMap(asset, Generic.GenericDiffuse, "UnifiedBitmapSchema", UnifiedBitmap.UnifiedbitmapBitmap, DiffusePath);
                    var bump = SetMap(asset, Generic.GenericBumpMap, "BumpMapSchema", BumpMap.BumpmapBitmap, NormalPath);
                    if (bump != null) ((AssetPropertyInteger)bump.FindByName(BumpMap.BumpmapType)!).Value = (int)BumpmapType.NormalMap;
                    var gloss = SetMap(asset, Generic.GenericGlossiness, "UnifiedBitmapSchema", UnifiedBitmap.UnifiedbitmapBitmap, RoughnessPath);
                    // Inverting turns roughness into gloss, so a texel of 0.8 roughness reads as
                    // 0.2.
                    if (gloss != null) ((AssetPropertyBoolean)gloss.FindByName(UnifiedBitmap.UnifiedbitmapInvert)!).Value = true;
                    // Edits to the copy returned by Start take effect only here; leaving the using
                    // block without this call drops them.
                    scope.Commit(true);
                }
                txn.Commit();
            }
            Done(true, $"Material «{name}» creado en el proyecto.");
        }
        catch (Exception ex)
        {
            Done(false, $"No se pudo crear el material: {ex.Message}");
        }
    }

    public string GetName() => "BIMkitz Crear Material";

    private void Done(bool ok, string msg)
    {
        if (!ok) TaskDialog.Show("BIMkitz Materiales", msg);
        OnCompleted?.Invoke(ok, msg);
    }

    /// <summary>
    /// Conecta a la propiedad un mapa de bits del esquema dado con la ruta de la
    /// textura (reemplaza un mapa de otro esquema). Devuelve el mapa, o null si la textura no está.
    /// </summary>
    private static Asset? SetMap(Asset asset, string property, string schema, string pathProperty, string? path)
    {
        // A missing file leaves the slot as it was and returns null, so the caller skips its extra
        // setting.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        var prop = asset.FindByName(property)!;
        // A connected map that lacks the path property belongs to another schema and is removed; a
        // matching map is kept, and only its path changes.
        if (prop.NumberOfConnectedProperties > 0 && prop.GetSingleConnectedAsset()!.FindByName(pathProperty) == null) prop.RemoveConnectedAsset();
        if (prop.NumberOfConnectedProperties == 0) prop.AddConnectedAsset(schema);
        var map = prop.GetSingleConnectedAsset()!;
        ((AssetPropertyString)map.FindByName(pathProperty)!).Value = path;
        return map;
    }
}
