using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using BelleVel.Commands;
using Xunit;

namespace BelleVel.Tests;

public class MaterialTests
{
    /// <summary>
    /// These helpers assume the property exists and has one connected asset. If not, the
    /// null-forgiving access fails the test with an exception rather than an assertion.
    /// </summary>
    private static Asset Map(Asset asset, string property) => asset.FindByName(property)!.GetSingleConnectedAsset()!;
    private static string PathOf(Asset map, string property) => ((AssetPropertyString)map.FindByName(property)!).Value;

    [Fact]
    public void MaterialGetsCategoryAndEachMapAndIsReusedByName()
    {
        using var s = new RevitSession();
        var results = new List<(bool Ok, string Msg)>();
        var handler = new CreateMaterialHandler
        {
            MaterialName = "Roble Natural", Category = "Madera",
            DiffusePath = s.Write("diffuse_1k.jpg", "d"), NormalPath = s.Write("normal_dx_1k.jpg", "n"), RoughnessPath = s.Write("roughness_1k.jpg", "r"),
            OnCompleted = (ok, msg) => results.Add((ok, msg))
        };

        handler.Execute(s.UI);
        // The second run reuses both the material and its appearance asset by name, yet it reports
        // "creado" both times.
        handler.Execute(s.UI);

        Assert.Equal(new[] { (true, "Material «Roble Natural» creado en el proyecto."), (true, "Material «Roble Natural» creado en el proyecto.") }, results);
        var mat = Assert.Single(s.All<Material>(s.Project));
        Assert.Equal("Madera", mat.MaterialCategory);
        var assetElem = Assert.Single(s.All<AppearanceAssetElement>(s.Project));
        Assert.Equal(assetElem.Id, mat.AppearanceAssetId);
        Assert.Equal("Roble Natural", assetElem.Name);

        var asset = assetElem.GetRenderingAsset();
        Assert.Equal(handler.DiffusePath, PathOf(Map(asset, Generic.GenericDiffuse), UnifiedBitmap.UnifiedbitmapBitmap));
        var bump = Map(asset, Generic.GenericBumpMap);
        Assert.Equal(handler.NormalPath, PathOf(bump, BumpMap.BumpmapBitmap));
        // The normal map must be flagged as NormalMap, otherwise Revit would treat it as a height
        // bump.
        Assert.Equal((int)BumpmapType.NormalMap, ((AssetPropertyInteger)bump.FindByName(BumpMap.BumpmapType)!).Value);
        var gloss = Map(asset, Generic.GenericGlossiness);
        Assert.Equal(handler.RoughnessPath, PathOf(gloss, UnifiedBitmap.UnifiedbitmapBitmap));
        // Roughness is wired into glossiness, which is its opposite, so the bitmap has to be
        // inverted.
        Assert.True(((AssetPropertyBoolean)gloss.FindByName(UnifiedBitmap.UnifiedbitmapInvert)!).Value);
    }

    [Fact]
    public void MapWithoutFileIsLeftUnconnected()
    {
        using var s = new RevitSession();
        // NormalPath points to a missing file and RoughnessPath is never set. Both cases must
        // leave their slots with no connected asset.
        new CreateMaterialHandler { MaterialName = "Yeso", Category = "Acabados", DiffusePath = s.Write("diffuse_1k.jpg", "d"), NormalPath = Path.Combine(s.Dir, "falta.jpg") }.Execute(s.UI);

        var asset = Assert.Single(s.All<AppearanceAssetElement>(s.Project)).GetRenderingAsset();
        Assert.Equal(0, asset.FindByName(Generic.GenericBumpMap)!.NumberOfConnectedProperties);
        Assert.Equal(0, asset.FindByName(Generic.GenericGlossiness)!.NumberOfConnectedProperties);
    }

    [Fact]
    public void MapOfAnotherSchemaIsReplaced()
    {
        using var s = new RevitSession();
        var baseAsset = s.App.GetAssets(AssetType.Appearance)[0];
        // An existing "Yeso" asset already has a UnifiedBitmap on the bump slot. The handler must
        // reuse that asset element but put a bump-map asset carrying the normal path in place of
        // that bitmap.
        baseAsset.FindByName(Generic.GenericBumpMap)!.AddConnectedAsset("UnifiedBitmapSchema");
        using (var t = new Transaction(s.Project, "base")) { t.Start(); AppearanceAssetElement.Create(s.Project, "Yeso", baseAsset); t.Commit(); }

        var handler = new CreateMaterialHandler { MaterialName = "Yeso", NormalPath = s.Write("normal_dx_1k.jpg", "n") };
        handler.Execute(s.UI);

        var bump = Map(Assert.Single(s.All<AppearanceAssetElement>(s.Project)).GetRenderingAsset(), Generic.GenericBumpMap);
        Assert.Equal(handler.NormalPath, PathOf(bump, BumpMap.BumpmapBitmap));
    }

    [Fact]
    public void NoProjectReportsFailure()
    {
        using var s = new RevitSession(openProject: false);
        (bool Ok, string Msg)? result = null;
        new CreateMaterialHandler { MaterialName = "Roble", OnCompleted = (ok, msg) => result = (ok, msg) }.Execute(s.UI);
        // With no project, failure is reported through OnCompleted, not a dialog.
        Assert.Equal((false, "Abre un proyecto de Revit para crear el material."), result);
    }
}
