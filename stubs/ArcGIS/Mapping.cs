// Stand-in for ArcGIS Pro's mapping: the map and its layers (made from real shapefiles and GeoPackage tables), the selections the
// host makes, the symbols and colours ValteZo builds, unique value renderers over a layer's real values, and .lyrx layer documents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Mapping
{
    public class Layer
    {
        internal Layer(string name) => Name = name;

        public string Name { get; private set; }

        public void SetName(string name) => Name = name;
    }

    public class BasicFeatureLayer : Layer
    {
        private readonly FeatureClass featureClass;
        private Selection selection = new Selection(new List<long>());

        internal BasicFeatureLayer(string name, FeatureClass featureClass) : base(name) => this.featureClass = featureClass;

        public esriGeometryType ShapeType => featureClass.ShapeType;
        public FeatureClass GetTable() => featureClass;
        public Selection GetSelection() => selection;
        public RowCursor Search(QueryFilter queryFilter) => featureClass.Search(queryFilter, true);

        // Selects the features with the filter's object ids, as the user does on the map, and publishes the selection change.
        public Selection Select(QueryFilter queryFilter)
        {
            var ids = new List<long>();
            using (RowCursor cursor = Search(queryFilter))
            {
                while (cursor.MoveNext())
                {
                    ids.Add(cursor.Current.GetObjectID());
                }
            }
            selection = new Selection(ids);
            MapSelectionChangedEvent.Publish();
            return selection;
        }
    }

    public class FeatureLayer : BasicFeatureLayer
    {
        private CIMFeatureLayer definition;

        internal FeatureLayer(string name, FeatureClass featureClass) : base(name, featureClass)
        {
            var textSymbol = SymbolFactory.Instance.ConstructTextSymbol(ColorFactory.Instance.BlackRGB, 10, "Tahoma", "Regular");
            definition = new CIMFeatureLayer
            {
                Renderer = new CIMSimpleRenderer(),
                LabelClasses = new[] { new CIMLabelClass { TextSymbol = new CIMSymbolReference { Symbol = textSymbol } } },
            };
        }

        public bool IsLabelVisible { get; private set; }

        public void SetLabelVisibility(bool visible) => IsLabelVisible = visible;
        /// <summary>
        /// Returns the stored definition itself, so changes to it reach the layer without
        /// SetDefinition, whereas ArcGIS returns a copy.
        /// </summary>
        public CIMFeatureLayer GetDefinition() => definition;
        public void SetDefinition(CIMFeatureLayer layerDefinition) => definition = layerDefinition;
        public void SetRenderer(CIMRenderer renderer) => definition.Renderer = renderer;

        // One class for each distinct value of the fields in the layer's table, coloured in turn from the ramp.
        public CIMRenderer CreateRenderer(UniqueValueRendererDefinition rendererDefinition)
        {
            string[] fields = rendererDefinition.ValueFields.ToArray();
            CIMColor[] colors = rendererDefinition.ColorRamp.Colors;
            CIMUniqueValueClass[] classes = GetTable().rows
                .Select(row => fields.Select(f => Convert.ToString(row[f], CultureInfo.InvariantCulture)).ToArray())
                .GroupBy(values => string.Join(", ", values))
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select((group, i) => new CIMUniqueValueClass
                {
                    Label = group.Key,
                    Values = new[] { new CIMUniqueValue { FieldValues = group.First() } },
                    Symbol = new CIMSymbolReference { Symbol = SymbolFactory.Tint(rendererDefinition.SymbolTemplate.Symbol, colors[i % colors.Length]) },
                }).ToArray();
            return new CIMUniqueValueRenderer { Fields = fields, Groups = new[] { new CIMUniqueValueGroup { Classes = classes } } };
        }
    }

    public class Map
    {
        private readonly List<Layer> layers = new List<Layer>();

        public IReadOnlyList<Layer> Layers => layers.AsReadOnly();

        /// <summary>
        /// There are no group layers here, so this list equals Layers.
        /// </summary>
        public IReadOnlyList<Layer> GetLayersAsFlattenedList() => layers.ToList();

        /// <summary>
        /// Layers are appended, so the newest layer is last in Layers, whereas ArcGIS's CreateLayer
        /// puts a new layer at the top by default.
        /// </summary>
        internal void AddLayer(Layer layer) => layers.Add(layer);
    }

    public class MapView
    {
        private IReadOnlyList<Layer> selectedLayers = new List<Layer>();

        internal MapView(Map map) => Map = map;

        public static MapView Active { get; internal set; }
        public Map Map { get; }

        /// <summary>
        /// SelectLayers below stores the list as given, with no check that the layers are in this
        /// map and no selection-changed event raised.
        /// </summary>
        public IReadOnlyList<Layer> GetSelectedLayers() => selectedLayers;

        // Selects layers in the Contents pane.
        public void SelectLayers(IReadOnlyCollection<Layer> layers) => selectedLayers = layers.ToList();
    }

    public class LayerFactory
    {
        public static LayerFactory Instance { get; } = new LayerFactory();

        // A shapefile becomes a layer named as its file; a GeoPackage table <file.gpkg>/<table> one named main.<table>.
        public Layer CreateLayer(Uri dataUri, Map map)
        {
            string path = dataUri.LocalPath;
            int gpkg = path.IndexOf(".gpkg/", StringComparison.OrdinalIgnoreCase);
            FeatureLayer layer = gpkg < 0
                ? new FeatureLayer(Path.GetFileNameWithoutExtension(path), FeatureClass.FromShapefile(path))
                : new FeatureLayer("main." + path.Substring(gpkg + 6), FeatureClass.FromGeoPackage(path.Substring(0, gpkg + 5), path.Substring(gpkg + 6)));
            map.AddLayer(layer);
            return layer;
        }
    }

    public class ColorFactory
    {
        public static ColorFactory Instance { get; } = new ColorFactory();

        public CIMColor BlackRGB => CreateRGBColor(0, 0, 0);
        public CIMColor WhiteRGB => CreateRGBColor(255, 255, 255);
        public CIMColor RedRGB => CreateRGBColor(255, 0, 0);
        public CIMColor BlueRGB => CreateRGBColor(0, 0, 255);

        public CIMColor CreateRGBColor(double red, double green, double blue, double alpha = 100) => new CIMColor { Values = new[] { red, green, blue, alpha } };
    }

    public class SymbolFactory
    {
        public static SymbolFactory Instance { get; } = new SymbolFactory();

        public CIMPolygonSymbol ConstructPolygonSymbol() => ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(130, 130, 130), SimpleFillStyle.Solid);

        // A polygon symbol's layers: its stroke, then its fill.
        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color, SimpleFillStyle fillStyle)
        {
            var stroke = new CIMSolidStroke { Enable = true, Color = ColorFactory.Instance.BlackRGB, Width = 0.7 };
            return new CIMPolygonSymbol { SymbolLayers = new CIMSymbolLayer[] { stroke, new CIMSolidFill { Enable = true, Color = color } } };
        }

        public CIMTextSymbol ConstructTextSymbol(CIMColor color, double size, string fontFamilyName, string fontStyleName)
        {
            return new CIMTextSymbol { FontFamilyName = fontFamilyName, FontStyleName = fontStyleName, Height = size, Symbol = ConstructPolygonSymbol(color, SimpleFillStyle.Solid) };
        }

        // A marker's graphic holds a polygon symbol of its colour.
        public CIMMarker ConstructMarker(CIMColor color, double size, SimpleMarkerStyle markerStyle)
        {
            // markerStyle is ignored: every style gives the same vector marker, where ArcGIS draws
            // a circle, square or triangle.
            var graphic = new CIMMarkerGraphic { Symbol = ConstructPolygonSymbol(color, SimpleFillStyle.Solid) };
            return new CIMVectorMarker { Enable = true, Size = size, MarkerGraphics = new[] { graphic } };
        }

        public CIMPointSymbol ConstructPointSymbol(CIMColor color, double size, SimpleMarkerStyle markerStyle)
        {
            return new CIMPointSymbol { SymbolLayers = new CIMSymbolLayer[] { ConstructMarker(color, size, markerStyle) } };
        }

        // A copy of the symbol in another colour: its fills, a line's strokes, hatch lines and a point's marker.
        internal static CIMSymbol Tint(CIMSymbol symbol, CIMColor color)
        {
            if (!(symbol is CIMMultiLayerSymbol multiLayer))
            {
                return symbol;
            }
            var copy = (CIMMultiLayerSymbol)multiLayer.Clone();
            copy.SymbolLayers = multiLayer.SymbolLayers.Select(l => (CIMSymbolLayer)l.Clone()).ToArray();
            foreach (CIMSymbolLayer layer in copy.SymbolLayers)
            {
                if (layer is CIMSolidFill fill)
                {
                    fill.Color = color;
                }
                else if (layer is CIMSolidStroke stroke && copy is CIMLineSymbol)
                {
                    stroke.Color = color;
                }
                else if (layer is CIMHatchFill hatch)
                {
                    hatch.LineSymbol = (CIMLineSymbol)Tint(hatch.LineSymbol, color);
                }
                else if (layer is CIMVectorMarker marker && copy is CIMPointSymbol)
                {
                    marker.MarkerGraphics = marker.MarkerGraphics.Select(g => new CIMMarkerGraphic { Symbol = Tint(g.Symbol, color) }).ToArray();
                }
            }
            return copy;
        }
    }

    public class UniqueValueRendererDefinition
    {
        public List<string> ValueFields { get; set; }
        public CIMSymbolReference SymbolTemplate { get; set; }
        public CIMColorRamp ColorRamp { get; set; }
    }

    public class ColorRampStyleItem
    {
        public string Name { get; internal set; }
        public CIMColorRamp ColorRamp { get; internal set; }
    }

    public class StyleProjectItem : Item
    {
        internal List<ColorRampStyleItem> ColorRamps { get; } = new List<ColorRampStyleItem>();

        // The project's ArcGIS Colors style, with the colour ramps that ValteZo asks for.
        internal static StyleProjectItem ArcGISColors()
        {
            // Only these two ramps exist, so a search for any other ramp name finds nothing.
            var style = new StyleProjectItem { Name = "ArcGIS Colors" };
            style.ColorRamps.Add(Ramp("Pastels", 190, 232, 255, 255, 235, 175, 211, 255, 190, 255, 190, 232, 233, 207, 255));
            style.ColorRamps.Add(Ramp("Basic Random", 230, 0, 0, 0, 112, 255, 56, 168, 0, 255, 170, 0, 169, 0, 230));
            return style;
        }

        private static ColorRampStyleItem Ramp(string name, params double[] rgb)
        {
            var colors = Enumerable.Range(0, rgb.Length / 3).Select(i => ColorFactory.Instance.CreateRGBColor(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2]));
            return new ColorRampStyleItem { Name = name, ColorRamp = new CIMColorRamp { Colors = colors.ToArray() } };
        }
    }

    public static class StyleHelper
    {
        public static IList<ColorRampStyleItem> SearchColorRamps(StyleProjectItem style, string searchString)
        {
            return style.ColorRamps.Where(r => r.Name.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }
    }

    // A .lyrx file: a JSON layer document.
    public class LayerDocument
    {
        private readonly string path;

        public LayerDocument(string layerFileUri) => path = layerFileUri;

        public CIMLayerDocument GetCIMLayerDocument()
        {
            // Only properties declared by the CIM classes here are read, and the rest of the
            // file's JSON is skipped.
            return JsonSerializer.Deserialize<CIMLayerDocument>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
    }
}

namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapSelectionChangedEventArgs : EventArgs { }

    public static class MapSelectionChangedEvent
    {
        private static readonly Dictionary<SubscriptionToken, Action<MapSelectionChangedEventArgs>> subscribers = new Dictionary<SubscriptionToken, Action<MapSelectionChangedEventArgs>>();

        public static SubscriptionToken Subscribe(Action<MapSelectionChangedEventArgs> action)
        {
            var token = new SubscriptionToken();
            subscribers[token] = action;
            return token;
        }

        public static void Unsubscribe(SubscriptionToken token) => subscribers.Remove(token);

        internal static void Publish()
        {
            foreach (var action in subscribers.Values.ToList())
            {
                action(new MapSelectionChangedEventArgs());
            }
        }
    }
}
