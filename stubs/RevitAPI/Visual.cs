// Stand-in de la API de Revit 2025 (Autodesk.Revit.DB.Visual): un asset es una bolsa de
// propiedades con nombre; una propiedad puede llevar un asset conectado (un mapa de bits).
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance }
    public enum BumpmapType { HeightMap, NormalMap }

    public static class Generic
    {
        public static string GenericDiffuse => "generic_diffuse";
        public static string GenericBumpMap => "generic_bump_map";
        public static string GenericGlossiness => "generic_glossiness";
    }

    public static class UnifiedBitmap
    {
        public static string UnifiedbitmapBitmap => "unifiedbitmap_Bitmap";
        public static string UnifiedbitmapInvert => "unifiedbitmap_Invert";
    }

    public static class BumpMap
    {
        public static string BumpmapBitmap => "bumpmap_Bitmap";
        public static string BumpmapType => "bumpmap_Type";
    }

    public class AssetProperty
    {
        internal AssetProperty(string name) => Name = name;
        public string Name { get; }
        internal Asset? Connected { get; set; }
        public int NumberOfConnectedProperties => Connected == null ? 0 : 1;
        public Asset? GetSingleConnectedAsset() => Connected;

        /// <summary>Conecta un asset nuevo del esquema dado (UnifiedBitmapSchema o BumpMapSchema).</summary>
        public void AddConnectedAsset(string schemaId) => Connected = schemaId switch
        {
            "UnifiedBitmapSchema" => new Asset(schemaId, new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap), new AssetPropertyBoolean(UnifiedBitmap.UnifiedbitmapInvert)),
            "BumpMapSchema" => new Asset(schemaId, new AssetPropertyString(BumpMap.BumpmapBitmap), new AssetPropertyInteger(BumpMap.BumpmapType)),
            _ => throw new ArgumentException($"Esquema desconocido: {schemaId}")
        };

        public void RemoveConnectedAsset() => Connected = null;

        internal AssetProperty Copy()
        {
            var copy = (AssetProperty)MemberwiseClone();
            copy.Connected = Connected?.CopyAsset();
            return copy;
        }
    }

    public class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string name) : base(name) { }
        public string Value { get; set; } = "";
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        internal AssetPropertyBoolean(string name) : base(name) { }
        public bool Value { get; set; }
    }

    public class AssetPropertyInteger : AssetProperty
    {
        internal AssetPropertyInteger(string name) : base(name) { }
        public int Value { get; set; }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        internal AssetPropertyDouble(string name) : base(name) { }
        public double Value { get; set; }
    }

    public class Asset : AssetProperty
    {
        private readonly List<AssetProperty> _properties;
        internal Asset(string name, params AssetProperty[] properties) : base(name) => _properties = properties.ToList();
        public AssetProperty? FindByName(string name) => _properties.FirstOrDefault(p => p.Name == name);
        internal Asset CopyAsset() => new(Name, _properties.Select(p => p.Copy()).ToArray());

        /// <summary>El asset «Generic» de la biblioteca de aspectos de Revit.</summary>
        internal static Asset NewGeneric() => new("Generic", new AssetPropertyDouble(Generic.GenericDiffuse), new AssetPropertyDouble(Generic.GenericBumpMap), new AssetPropertyDouble(Generic.GenericGlossiness));
    }

    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document _doc;
        private AppearanceAssetElement? _element;
        private Asset? _editable;
        public AppearanceAssetEditScope(Document document) => _doc = document;

        public Asset Start(ElementId assetElementId)
        {
            _element = (AppearanceAssetElement)_doc.GetElement(assetElementId)!;
            return _editable = _element.Asset.CopyAsset();
        }

        /// <summary>
        /// updateMaterialsAndElements is ignored.
        /// </summary>
        public void Commit(bool updateMaterialsAndElements)
        {
            _doc.CheckModifiable();
            _element!.Asset = _editable!;
            _element = null;
        }

        public void Dispose() => _element = null;
    }
}

namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        [System.Text.Json.Serialization.JsonIgnore] internal Asset Asset { get; set; } = null!;
        public Asset GetRenderingAsset() => Asset;

        public static AppearanceAssetElement Create(Document document, string name, Asset asset)
        {
            if (GetAppearanceAssetElementByName(document, name) != null) throw new ArgumentException($"El nombre «{name}» ya está en uso.");
            return document.Add(new AppearanceAssetElement { Name = name, Asset = asset.CopyAsset() });
        }

        public static AppearanceAssetElement? GetAppearanceAssetElementByName(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().FirstOrDefault(a => a.Name == name);
    }
}
