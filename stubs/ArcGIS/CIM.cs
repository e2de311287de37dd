// Stand-in for ArcGIS Pro's Cartographic Information Model (ArcGIS.Core.CIM): the classes and properties ValteZo builds and reads.
using System.Text.Json.Serialization;

namespace ArcGIS.Core.CIM
{
    /// <summary>
    /// Only four members, where ArcGIS's esriGeometryType also has multipoint and others, so here
    /// polyline is 2 and polygon is 3 instead of 3 and 4.
    /// </summary>
    public enum esriGeometryType { esriGeometryNull, esriGeometryPoint, esriGeometryPolyline, esriGeometryPolygon }
    public enum SimpleFillStyle { Solid }
    /// <summary>
    /// Three styles only, where ArcGIS's SimpleMarkerStyle has more, such as Cross and Diamond.
    /// </summary>
    public enum SimpleMarkerStyle { Circle, Square, Triangle }
    public enum LineCapStyle { Round }
    public enum LineJoinStyle { Round }
    public enum Simple3DLineStyle { Strip }
    public enum PlacementEndings { Custom }
    public enum LabelExpressionEngine { Python }

    public class CIMObject
    {
        public CIMObject Clone() => (CIMObject)MemberwiseClone();
    }

    public class CIMColor : CIMObject { public double[] Values { get; set; } }
    public class CIMColorRamp : CIMObject { public CIMColor[] Colors { get; set; } }

    public class CIMSymbol : CIMObject { }
    public class CIMMultiLayerSymbol : CIMSymbol { public CIMSymbolLayer[] SymbolLayers { get; set; } }
    public class CIMPolygonSymbol : CIMMultiLayerSymbol { }
    public class CIMLineSymbol : CIMMultiLayerSymbol { }
    public class CIMPointSymbol : CIMMultiLayerSymbol { }
    public class CIMSymbolReference : CIMObject { public CIMSymbol Symbol { get; set; } }

    public class CIMTextSymbol : CIMSymbol
    {
        public string FontFamilyName { get; set; }
        public string FontStyleName { get; set; }
        public double Height { get; set; }
        public CIMPolygonSymbol Symbol { get; set; }
        public double HaloSize { get; set; }
        public CIMPolygonSymbol HaloSymbol { get; set; }
        public CIMCallout Callout { get; set; }
    }

    public class CIMCallout : CIMObject { }
    public class CIMBackgroundCallout : CIMCallout { public CIMPolygonSymbol BackgroundSymbol { get; set; } public CIMTextMargin Margin { get; set; } }
    public class CIMTextMargin : CIMObject { public double Bottom { get; set; } public double Left { get; set; } public double Right { get; set; } public double Top { get; set; } }

    public class CIMSymbolLayer : CIMObject { public bool Enable { get; set; } }
    public class CIMSolidFill : CIMSymbolLayer { public CIMColor Color { get; set; } }

    public class CIMSolidStroke : CIMSymbolLayer
    {
        public CIMColor Color { get; set; }
        public bool ColorLocked { get; set; }
        public LineCapStyle CapStyle { get; set; }
        public LineJoinStyle JoinStyle { get; set; }
        public Simple3DLineStyle LineStyle3D { get; set; }
        public double MiterLimit { get; set; }
        public double Width { get; set; }
        public bool CloseCaps3D { get; set; }
    }

    public class CIMHatchFill : CIMSymbolLayer
    {
        public double Rotation { get; set; }
        public double Separation { get; set; }
        public CIMLineSymbol LineSymbol { get; set; }
    }

    public class CIMMarker : CIMSymbolLayer
    {
        public double Size { get; set; }
        public double Rotation { get; set; }
        public CIMMarkerPlacement MarkerPlacement { get; set; }
    }

    public class CIMVectorMarker : CIMMarker { public CIMMarkerGraphic[] MarkerGraphics { get; set; } }
    public class CIMMarkerGraphic : CIMObject { public CIMSymbol Symbol { get; set; } }
    public class CIMMarkerPlacement : CIMObject { public bool AngleToLine { get; set; } }

    public class CIMMarkerPlacementAtRatioPositions : CIMMarkerPlacement
    {
        public double BeginPosition { get; set; }
        public double EndPosition { get; set; }
        public bool FlipFirst { get; set; }
        public double Offset { get; set; }
        public double[] PositionArray { get; set; }
    }

    public class CIMMarkerPlacementAlongLineSameSize : CIMMarkerPlacement
    {
        public PlacementEndings Endings { get; set; }
        public double OffsetAlongLine { get; set; }
        public double[] PlacementTemplate { get; set; }
    }

    /// <summary>
    /// Only two renderer types are registered for the type property, so a layer document with any
    /// other renderer does not read as it would in ArcGIS Pro.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(CIMSimpleRenderer), "CIMSimpleRenderer")]
    [JsonDerivedType(typeof(CIMUniqueValueRenderer), "CIMUniqueValueRenderer")]
    public class CIMRenderer : CIMObject { }
    public class CIMSimpleRenderer : CIMRenderer { }
    public class CIMUniqueValueRenderer : CIMRenderer { public string[] Fields { get; set; } public CIMUniqueValueGroup[] Groups { get; set; } }
    public class CIMUniqueValueGroup : CIMObject { public CIMUniqueValueClass[] Classes { get; set; } }
    public class CIMUniqueValueClass : CIMObject { public string Label { get; set; } public CIMUniqueValue[] Values { get; set; } public CIMSymbolReference Symbol { get; set; } }
    public class CIMUniqueValue : CIMObject { public string[] FieldValues { get; set; } }

    public class CIMLabelClass : CIMObject
    {
        public string Expression { get; set; }
        public LabelExpressionEngine ExpressionEngine { get; set; }
        public CIMSymbolReference TextSymbol { get; set; }
    }

    public class CIMFeatureLayer : CIMObject
    {
        public CIMRenderer Renderer { get; set; }
        public CIMLabelClass[] LabelClasses { get; set; }
    }

    public class CIMLayerDocument : CIMObject { public CIMFeatureLayer[] LayerDefinitions { get; set; } }
}
