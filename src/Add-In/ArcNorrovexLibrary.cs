/*
 * Helpers for an ArcGIS Pro add-in that read a key==value settings file kept beside the current
 * project, parse command lines of the same form, fetch selected features and attributes, and
 * restyle or label feature layers. StyleNorrovexLayer is the styling entry point: it either builds
 * a unique-value renderer on a field chosen by the layer's name and geometry, or copies the
 * renderer from a matching .lyrx file under the folder ToolboxPath returns. LabelLayer switches
 * labels on or off, building the expression and text symbol from a label text file found under
 * that same folder. Many ArcGIS calls are wrapped in QueuedTask.Run, and many helpers catch every
 * exception and return null, an empty string or an empty list, so callers must test for those
 * values.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace ValteZo
{
    /// <summary>
    /// Stateless static helpers, apart from SpatialReferenceFromString, which is an instance
    /// method.
    /// </summary>
    public class ArcNorrovexLibrary
    {
        /// <summary>
        /// Returns the value for an exact, case-sensitive key match from the project's settings
        /// file, or default_return when the file or the key is absent.
        /// </summary>
        public static string LoadSettings(string key, string default_return = "")
        {
            string projectPath = ArcGIS.Desktop.Core.Project.Current.URI;
            // Drops the last five characters of the project URI, the length of ".aprx", and
            // appends "_config.txt", so C:\p\flood.aprx becomes C:\p\flood_config.txt.
            string cfgPath = projectPath.Substring(0, projectPath.Length - 5) + "_config.txt";

            if (!File.Exists(cfgPath))
            {
                return default_return;
            }

            // Index 0 holds the keys and index 1 the values, both in file order, so the same index
            // pairs a key with its value.
            List<List<string>> cfgList = ReadConfigFile(cfgPath);
            List<string> keyList = cfgList[0];
            List<string> valList = cfgList[1];

            int idx = 0;
            bool found = false;
            // Stops at the first match, so when a key appears twice the earlier line's value wins.
            foreach (string k in keyList)
            {
                if (k == key)
                {
                    found = true;
                    break;
                }
                idx++;
            }
            if (found)
            {
                return valList[idx];
            }
            else
            {
                return default_return;
            }
        }

        /// <summary>
        /// Reads every line of the file and splits each at its first "==" into a trimmed key and a
        /// trimmed value, returning the two lists in that order.
        /// </summary>
        private static List<List<string>> ReadConfigFile(string FilePath)
        {
            string[] del = { "==" };
            
            string[] lines = File.ReadAllLines(FilePath);

            List<string> keyList = new List<string>();
            List<string> valList = new List<string>();
            foreach (string line in lines)
            {
                // A count of 2 keeps any later "==" inside the value, so "a==b==c" gives key "a"
                // and value "b==c"; RemoveEmptyEntries means "==x" yields a single part.
                string[] split = line.Split(del, 2, StringSplitOptions.RemoveEmptyEntries);
                // Lines without a non-empty part on both sides of "==", such as blank lines or
                // plain text, add nothing, so the two lists always keep the same length.
                if (split.Length < 2)
                {
                    continue;
                }
                keyList.Add(split[0].Trim());
                valList.Add(split[1].Trim());
            }
            return new List<List<string>> { keyList, valList };
        }

        /// <summary>
        /// Splits a command line into { command, attribute }; either entry is an empty string when
        /// it is missing or was ruled out by a "!" comment marker.
        /// </summary>
        public static string[] StripCommand(string text)
        {
            string[] del = { "==" };
            // With no count, every "==" splits, so "A == b == c" yields three parts and only the
            // first two are examined.
            string[] split1 = text.Split(del, StringSplitOptions.RemoveEmptyEntries);

            string command = string.Empty;
            string attribute = string.Empty;

            if (split1.Length >= 2)
            {
                Regex comment = new Regex("!");

                // Any "!" in the left part, wherever it sits, leaves the command empty.
                if (!comment.IsMatch(split1[0]))
                {
                    command = split1[0].Trim();
                }
                // A right part without "!" is used whole; otherwise only its text before the first
                // "!" is kept, so "A == file.shp ! note" gives attribute "file.shp".
                if (!comment.IsMatch(split1[1]))
                {
                    attribute = split1[1].Trim();
                }
                else
                {
                    // Reuses the delimiter array with "!" so the attribute can be cut at the
                    // comment marker.
                    del[0] = "!";
                    string[] split2 = split1[1].Split(del, StringSplitOptions.RemoveEmptyEntries);
                    if (split2.Length >= 1)
                    {
                        attribute = split2[0].Trim();
                    }
                }
            }

            else if (split1.Length == 1)
            {
                // A line with no "==" can still yield a command, and its attribute stays empty.
                Regex comment = new Regex("!");

                if (!comment.IsMatch(split1[0]))
                {
                    command = split1[0].Trim();
                }
            }
            return new string[] { command, attribute };
        }

        /// <summary>
        /// Builds the spatial reference from a text description on the queued thread and yields
        /// null when SpatialReferenceBuilder rejects the text.
        /// </summary>
        public async Task<SpatialReference> SpatialReferenceFromString(string projection)
        {
            return await QueuedTask.Run<SpatialReference>(() => {
                try
                {
                    return SpatialReferenceBuilder.CreateSpatialReference(projection);

                }
                catch
                {
                    return null;
                }
            });
        }
        
        /// <summary>
        /// Gets the object IDs of the layer's current selection and then reads those features,
        /// returning null when any step throws.
        /// </summary>
        public static async Task<List<Feature>> GetLayerSelection(BasicFeatureLayer layer)
        {
            return await QueuedTask.Run<List<Feature>>(() => {
                try
                {
                    // Blocks on the helper tasks with .Result so the whole lookup completes inside
                    // this single queued call.
                    IReadOnlyList<long> selectedIds = GetSelectedIds(layer.GetSelection()).Result;
                    return GetSelectedFeatures(layer, selectedIds).Result;
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Returns only the object IDs of the layer's selection, or null when reading the selection
        /// fails.
        /// </summary>
        public static async Task<IReadOnlyList<long>> GetLayerSelectionIds(BasicFeatureLayer layer)
        {
            return await QueuedTask.Run<IReadOnlyList<long>>(() => {
                try
                {
                    return GetSelectedIds(layer.GetSelection()).Result;
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Returns the feature passed in, as a Row, on the queued thread; the index argument is not
        /// read.
        /// </summary>
        public static async Task<Row> GetFeatureAttribute(Feature feature, int index)
        {
            return await QueuedTask.Run<Row>(() => {
                try
                {
                    return feature;
                }
                catch (Exception e)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Builds a path for the layer's data: the text after the first '=' of its datastore
        /// connection string, combined with the layer name. Returns an empty string for a null
        /// layer or on any failure.
        /// </summary>
        public static async Task<string> GetDataSource(BasicFeatureLayer theLayer)
        {
            return await QueuedTask.Run<string>(() => {
                try
                {
                    if (theLayer == null)
                    {
                        return string.Empty;
                    }
                    
                    var name = theLayer.Name;
                    // Split('=')[1] keeps only the text between the first and second '=', so
                    // anything that follows a later '=' is cut off.
                    var connStr = theLayer.GetTable().GetDatastore().GetConnectionString().Split('=')[1];
                    
                    Regex re = new Regex(@"\.gpkg;", RegexOptions.IgnoreCase);

                    // A match on ".gpkg;" marks a GeoPackage source, whose connection text and
                    // layer name both need reshaping before they can be combined.
                    if (re.IsMatch(connStr))
                    {
                        // Drops a leading "main." from the layer name, so "main.2d_bc" becomes
                        // "2d_bc".
                        re = new Regex(@"^main\.", RegexOptions.IgnoreCase);
                        if (re.IsMatch(name))
                        {
                            name = re.Split(name)[1];
                        }
                        // Removes double quotes and backslashes from either end of the name.
                        name = name.Trim('\"', '\\');

                        // Keeps only the text before the first ';', which is the .gpkg file path.
                        connStr = connStr.Split(';')[0];
                    }
                    
                    // If the connection text were "C:\d\m.gpkg;..." and the layer "main.2d_bc",
                    // the result is "C:\d\m.gpkg\2d_bc"; RenameGpkgLayer reads the name back out
                    // of this form.
                    return Path.Combine(connStr, name);

                }
                catch
                { 
                    return string.Empty;
                }
            });
        }

        /// <summary>
        /// Blocks on GetDataConnectionType; any layer whose connector Type is not exactly
        /// "Shapefile", including a null layer, returns false.
        /// </summary>
        public static bool IsShapefile(BasicFeatureLayer theLayer)
        {
            string type = GetDataConnectionType(theLayer).Result;
            if (type == "Shapefile")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens the shapefile at filePath and returns one list per matched object ID holding the
        /// requested fields' values as strings, in fieldNames order. Returns null on any failure,
        /// such as a field name not in the table.
        /// </summary>
        public static async Task<List<List<string>>> GetShapeFileAttributesFromOID(string filePath,
                                                               IReadOnlyList<long> objectIDs,
                                                               List<string> fieldNames)
        {
            return await QueuedTask.Run<List<List<string>>>(() =>
            {
                try
                {
                    string workspace = Path.GetDirectoryName(filePath);
                    string shapefile = Path.GetFileName(filePath);
                    // The folder is the workspace for the shapefile datastore and the file name is
                    // the dataset, so filePath must be a full path to the .shp.
                    RowCursor rc = SearchingATable(new FileSystemDatastore(new FileSystemConnectionPath(new Uri(workspace), FileSystemDatastoreType.Shapefile)).OpenDataset<FeatureClass>(shapefile), objectIDs);

                    List<List<string>> attrDB = new List<List<string>>();

                    // Rows come back in the cursor's order, which need not match the order of
                    // objectIDs, and IDs with no row are skipped.
                    while (rc.MoveNext())
                    {
                        List<string> entryList = new List<string>();

                        using (Feature feature = (Feature)rc.Current)
                        {
                            foreach (var field in fieldNames)
                            {
                                // Convert.ToString turns a null field value into an empty string,
                                // so every inner list has exactly fieldNames.Count entries.
                                entryList.Add(Convert.ToString(feature[field]));
                            }
                            attrDB.Add(entryList);
                        }       

                    }
                    return attrDB;
                }
                catch
                {
                    return null;
                }
            });
        }
        /// <summary>
        /// Searches the table for the given object IDs with a recycling cursor, where Current is
        /// reused at each MoveNext, so every row must be read before the cursor moves on.
        /// </summary>
        public static RowCursor SearchingATable(Table table, IReadOnlyList<long> objectIDs)
        {
            QueryFilter qf = new QueryFilter() { ObjectIDs = objectIDs };
            return table.Search(qf, true);
        }

        /// <summary>
        /// Adds a layer from the given URI to the active map view's map; being async void, callers
        /// cannot await it or observe its exceptions.
        /// </summary>
        public static async void importLayer(string uriLyr)
        {
            await QueuedTask.Run(() =>
            {
                return LayerFactory.Instance.CreateLayer(new Uri(uriLyr), MapView.Active.Map);
            });
        }

        public static string ToolboxPath()
        {
            // CodeBase yields a file URI, and AbsolutePath keeps percent-escapes such as %20,
            // which the unescape below restores.
            string assemblyFolder = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).AbsolutePath);
            if (assemblyFolder == null)
            {
                return string.Empty;
            }
            assemblyFolder = Uri.UnescapeDataString(assemblyFolder);

            var name = Path.GetFileName(assemblyFolder);

            // Goes two folders up from the assembly folder and appends Toolboxes plus the assembly
            // folder's own name, so C:\a\b\c gives C:\a\Toolboxes\c.
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(assemblyFolder)), "Toolboxes", name);
        }

        /// <summary>
        /// Adds one entry per selected layer in the active map view; the as-cast gives null for a
        /// layer that is not a FeatureLayer, and that null is still added. Returns an empty list
        /// when no map view is active.
        /// </summary>
        public static List<FeatureLayer> GetCurrentLayers() //returns a list of selected featurelayers 
        {
            List<FeatureLayer> current = new List<FeatureLayer>();
            MapView mapView = MapView.Active;

            if (mapView != null)
            {
                IReadOnlyList<Layer> layers = mapView.GetSelectedLayers();

                for (int i = 0; i < layers.Count; i++)
                {
                    try
                    {
                        FeatureLayer featureLayer = layers[i] as FeatureLayer;
                        current.Add(featureLayer);
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
            return current;
        }

        /// <summary>
        /// Returns the first selected layer, in selection order, that is a FeatureLayer backed by a
        /// shapefile, or null when there is none or no map view is active.
        /// </summary>
        public static FeatureLayer GetCurrentLayer() //returns a single featurelayer that is selected and is a shapefile
        {
            FeatureLayer current = null;
            MapView mapView = MapView.Active;

            if (mapView != null)
            {
                IReadOnlyList<Layer> layers = mapView.GetSelectedLayers();

                for (int i = 0; i < layers.Count; i++)
                {
                    
                    try
                    {
                        FeatureLayer featureLayer = layers[i] as FeatureLayer;
                        // A non-feature layer becomes null here, and IsShapefile returns false for
                        // null, so it is passed over.
                        if (IsShapefile(featureLayer))
                        {
                            current = featureLayer;
                            break;
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
            return current;
        }

        /// <summary>
        /// Same search as GetCurrentLayer but with a BasicFeatureLayer cast, so any selected basic
        /// feature layer backed by a shapefile qualifies.
        /// </summary>
        public static BasicFeatureLayer GetCurrentLayerBasic() //returns a single featurelayer that is selected and is a shapefile
        {
            BasicFeatureLayer current = null;
            MapView mapView = MapView.Active;

            if (mapView != null)
            {
                IReadOnlyList<Layer> layers = mapView.GetSelectedLayers();

                for (int i = 0; i < layers.Count; i++)
                {

                    try
                    {
                        BasicFeatureLayer basicFeatureLayer = layers[i] as BasicFeatureLayer;
                        if (IsShapefile(basicFeatureLayer))
                        {
                            current = basicFeatureLayer;
                            break;
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
            return current;
        }

        /// <summary>
        /// Chooses the styling path from the data source's file name: names matching one of the
        /// listed patterns get a field-driven unique-value renderer, and all others take a renderer
        /// from a .lyrx file. Does nothing when the data source cannot be resolved.
        /// </summary>
        public static async void StyleNorrovexLayer(FeatureLayer layer)
        {
            string dataSource = await GetDataSource(layer);
            if (dataSource == string.Empty)
            {
                return;
            }

            // The dispatch tests the data source's file name, while StyleNorrovexLayerFromField
            // tests layer.Name, so both must carry the pattern for a field renderer to be applied.
            string filename = Path.GetFileName(dataSource);

            esriGeometryType geom = layer.ShapeType;

            List<string> check = new List<string>
            {
                    "_bcc_check_R", "_1d_to_2d_check_R", "_2d_to_2d_check_R", "_sac_check_R",
                    "2d_bc", "2d_mat", "2d_soil", "1d_bc", "1d_nwk[be]?", "1d_mh", "1d_pit", "1d_nd"
            };
            // Joins the patterns into one unanchored alternation, so a match anywhere counts;
            // "1d_nwk[be]?" covers 1d_nwk, 1d_nwkb and 1d_nwke, in any letter case.
            var regCheck = new Regex($@"({string.Join("|", check)})", RegexOptions.IgnoreCase);
            if (regCheck.IsMatch(filename))
            {
                StyleNorrovexLayerFromField(layer, geom);
            }
            else
            {
                StyleNorrovexLayerFromLyrx(layer);
            }
        }

        /// <summary>
        /// Toggles labels: when they are hidden it rebuilds the first label class from a label file
        /// and then shows them, otherwise it only hides them.
        /// </summary>
        public static async void LabelLayer(FeatureLayer layer)
        {
            

            await QueuedTask.Run(async () =>
            {
                if (!layer.IsLabelVisible) //currently not on
                {
                    
                    // Only the first label class is changed, and the whole array is written back
                    // to the definition below.
                    CIMFeatureLayer lyrDefn = layer.GetDefinition() as CIMFeatureLayer;
                    List<CIMLabelClass> listLabelClasses = lyrDefn.LabelClasses.ToList();
                    CIMLabelClass theLabelClass = listLabelClasses.FirstOrDefault();

                    // A layer-specific label file comes first; when none matches, the default file
                    // path is used, which may itself be empty.
                    string labelFile = GetLabelFile(layer);
                    if (labelFile == string.Empty)
                    {
                        labelFile = GetDefaultLabel();
                    }
                    LabelProperty prop = new LabelProperty();
                    prop.ParseTextFile(labelFile);

                    string overrideFile = GetOverrideLabel();
                    // The override file is applied after the main file is parsed, so its settings
                    // are layered over the parsed ones.
                    prop.ApplyOverride(overrideFile);
                    
                    theLabelClass.ExpressionEngine = LabelExpressionEngine.Python;
                    theLabelClass.Expression = await prop.GetPythonExpression(layer);

                    // buffer wins over box, so a halo is used when both are set.
                    Label labEffect;
                    if (prop.buffer)
                    {
                        labEffect = Label.HALO;
                    }
                    else if (prop.box)
                    {
                        labEffect = Label.BOX;
                    }
                    else
                    {
                        labEffect = Label.NO_EFFECTS;
                    }
                    CIMTextSymbol ts = await CreateTextSymbol(labEffect);
                    
                    theLabelClass.TextSymbol.Symbol = ts;
                    // The edited class is an element of listLabelClasses, so writing that list
                    // back and calling SetDefinition is what stores the change on the layer.
                    lyrDefn.LabelClasses = listLabelClasses.ToArray();
                    layer.SetDefinition(lyrDefn);

                    // Visibility is switched on only after the new definition is set.
                    layer.SetLabelVisibility(true);
                }
                else
                {
                    layer.SetLabelVisibility(false);
                }
            });
        }

        /// <summary>
        /// Builds a black 10 pt Arial Regular text symbol, adding a white halo or a white
        /// background box according to labelEffect; NO_EFFECTS adds neither.
        /// </summary>
        private static Task<CIMTextSymbol> CreateTextSymbol(Label labelEffect)
        {
            return QueuedTask.Run(() =>
            {
                // Define a cim polygon symbol with white fill and no outline
                CIMPolygonSymbol polySymbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.WhiteRGB, SimpleFillStyle.Solid);
                (polySymbol.SymbolLayers[0] as CIMSolidStroke).Color = ColorFactory.Instance.CreateRGBColor(0, 0, 0, 0);

                //Create a text symbol, call it "Arial", "Regular", color of black with a size of 10
                CIMTextSymbol ts = SymbolFactory.Instance.ConstructTextSymbol(ColorFactory.Instance.BlackRGB, 10, "Arial", "Regular");

                // The halo uses the white polygon symbol with its outline made fully transparent
                // (alpha 0), so only the white fill shows around the text.
                if (labelEffect == Label.HALO)
                {
                    //Give it a halo. Here we set halo symbol to a polySymbol and increase the halo size to 2
                    ts.HaloSize = 2;
                    ts.HaloSymbol = polySymbol;
                }
                else if (labelEffect == Label.BOX)
                {
                    // Set the label to have a white background
                    CIMPolygonSymbol backSymbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.WhiteRGB, SimpleFillStyle.Solid);
                    // A white background callout with a margin of 2 on each side draws a box
                    // behind the label.
                    CIMBackgroundCallout callOut = new CIMBackgroundCallout { BackgroundSymbol = backSymbol, Margin = new CIMTextMargin { Bottom = 2, Left = 2, Right = 2, Top = 2 } };
                    ts.Callout = callOut;
                }

                return ts;
            });
        }
        
        /// <summary>
        /// Picks the value field by position, fields[2] to fields[5], according to geometry and
        /// layer-name pattern, then applies a unique-value renderer; tests run in order and the
        /// first match returns. Layers matching no branch are left unchanged.
        /// </summary>
        private static async void StyleNorrovexLayerFromField(FeatureLayer layer, esriGeometryType geom)
        {
            List<string> fields = await GetFieldNames(layer);
            // An empty list means the field names could not be read, so the layer is left as is.
            if (fields.Count == 0)
            {
                return;
            }

            string field;
            // Point layers named 1d_bc or 1d_mh get circles and 1d_pit, 1d_nwk variants or 1d_nd
            // get squares; 1d_bc uses the third field, the others the fourth.
            if (geom == esriGeometryType.esriGeometryPoint)
            {
                Regex re = new Regex("1d_bc", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[2];
                    UniqueValueRendererPoint(layer, field, Symbol.CIRCLE);
                    return;
                }
                re = new Regex("1d_mh", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[3];
                    UniqueValueRendererPoint(layer, field, Symbol.CIRCLE);
                    return;
                }
                // The unique-value helpers return tasks that are not awaited here, so the renderer
                // is applied later on the queued thread.
                re = new Regex("1d_pit|1d_nwk[be]?|1d_nd", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[3];
                    UniqueValueRendererPoint(layer, field, Symbol.SQUARE);
                    return;
                }
            }
            else if (geom == esriGeometryType.esriGeometryPolyline)
            {
                Regex re = new Regex("1d_nwk[be]?", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[3];
                    UniqueValueRendererLine(layer, field, Symbol.ARROW);
                    return;
                }
                re = new Regex("2d_bc", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[2];
                    UniqueValueRendererLine(layer, field, Symbol.NONE);
                    return;
                }
            }
            else if (geom == esriGeometryType.esriGeometryPolygon)
            {
                // A polygon layer whose name matches 1d_bc is caught by this first test and gets
                // double hatching on fields[2].
                Regex re = new Regex("2d_mat|2d_soil|1d_bc", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[2];
                    UniqueValueRendererRegion(layer, field, Fill.DOUBLE_HATCHED);
                    return;
                }

                // The check layers use solid fills, each on its own field index: _bcc_check_R uses
                // fields[5], the two _to_2d_ layers fields[4] and _sac_check_R fields[3].
                re = new Regex("_bcc_check_R", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[5];
                    UniqueValueRendererRegion(layer, field, Fill.SOLID);
                    return;
                }

                re = new Regex("_1d_to_2d_check_R", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[4];
                    UniqueValueRendererRegion(layer, field, Fill.SOLID);
                    return;
                }

                re = new Regex("_2d_to_2d_check_R", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[4];
                    UniqueValueRendererRegion(layer, field, Fill.SOLID);
                    return;
                }

                re = new Regex("_sac_check_R", RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    field = fields[3];
                    UniqueValueRendererRegion(layer, field, Fill.SOLID);
                }
            }
        }
        
        /// <summary>
        /// Sets a unique-value renderer on one field using the "Pastels" ramp and a polygon
        /// template, with hatching added for the hatched fill styles.
        /// </summary>
        private static Task UniqueValueRendererRegion(FeatureLayer featureLayer, string fieldName, Fill fillStyle)
        {
            return QueuedTask.Run(() =>
            {
                //Define a set of fields to generate unique values on
                List<string> fields = new List<string>();
                fields.Add(fieldName);

                //Set up a symbol with a CIMHatchFill for each symbol layer
                CIMPolygonSymbol polySymbol = SymbolFactory.Instance.ConstructPolygonSymbol();
                // SOLID and NONE keep the default polygon symbol from ConstructPolygonSymbol.
                if (fillStyle == Fill.SINGLE_HATCHED || fillStyle == Fill.DOUBLE_HATCHED)
                {
                    CIMHatchFill hatch = new CIMHatchFill()
                    {
                        Enable = true,
                        Rotation = 45,
                        Separation = 5,
                        LineSymbol = CreateLineSymbol().Result
                    };

                    // Replaces symbol layer 1 with a 45° hatch at separation 5; CreateTextSymbol
                    // treats layer 0 of this default symbol as the outline stroke, so the fill
                    // sits at index 1.
                    polySymbol.SymbolLayers[1] = hatch;

                    // DOUBLE_HATCHED appends a second hatch at 315°, which crosses the first at
                    // right angles.
                    if (fillStyle == Fill.DOUBLE_HATCHED)
                    {
                        CIMHatchFill hatch2 = new CIMHatchFill()
                        {
                            Enable = true,
                            Rotation = 315,
                            Separation = 5,
                            LineSymbol = CreateLineSymbol().Result
                        };
                        var hatches = new CIMSymbolLayer[] { hatch2 };
                        var layers = polySymbol.SymbolLayers.Concat(hatches).ToArray();
                        polySymbol.SymbolLayers = layers;
                    }
                }

                CIMSymbolReference symRef = new CIMSymbolReference { Symbol = polySymbol };

                // Looked up by name in the project's "ArcGIS Colors" style.
                ColorRampStyleItem colorRampStyle = GetColorRampFromName("Pastels").Result;
                UniqueValueRendererDefinition uvrDef = new UniqueValueRendererDefinition
                {
                    ValueFields = fields,
                    SymbolTemplate = symRef,
                    ColorRamp = colorRampStyle.ColorRamp,
                };

                CIMUniqueValueRenderer uvr = (CIMUniqueValueRenderer)featureLayer.CreateRenderer(uvrDef);
                featureLayer.SetRenderer(uvr);
            });
        }

        /// <summary>
        /// Sets a unique-value renderer on one field using a red size-6 circle or square template
        /// and the "Pastels" ramp; any other Symbol value returns with the layer unchanged.
        /// </summary>
        private static Task UniqueValueRendererPoint(FeatureLayer featureLayer, string fieldName, Symbol markerSymbol)
        {
            return QueuedTask.Run(() =>
            {
                //Define a set of fields to generate unique values on
                List<string> fields = new List<string>();
                fields.Add(fieldName);

                //Set up a point symbol
                CIMPointSymbol pointSymbol;
                if (markerSymbol == Symbol.CIRCLE)
                { 
                    pointSymbol = SymbolFactory.Instance.ConstructPointSymbol(
                                        ColorFactory.Instance.RedRGB, 6,
                                        SimpleMarkerStyle.Circle);
                }
                else if (markerSymbol == Symbol.SQUARE)
                {
                    pointSymbol = SymbolFactory.Instance.ConstructPointSymbol(
                                        ColorFactory.Instance.RedRGB, 6,
                                        SimpleMarkerStyle.Square);
                }
                else
                {
                    // ARROW and NONE have no point marker, so nothing is applied.
                    return;
                }
                CIMSymbolReference symRef = new CIMSymbolReference { Symbol = pointSymbol };

                //Generate unique value renderer with unique values for a color ramp 
                ColorRampStyleItem colorRampStyle = GetColorRampFromName("Pastels").Result;
                UniqueValueRendererDefinition uvrDef = new UniqueValueRendererDefinition
                {
                    ValueFields = fields,
                    SymbolTemplate = symRef,
                    ColorRamp = colorRampStyle.ColorRamp,
                };

                //Create renderer and set on Featurelayer
                CIMUniqueValueRenderer uvr = (CIMUniqueValueRenderer)featureLayer.CreateRenderer(uvrDef);
                featureLayer.SetRenderer(uvr);
            });
        }

        /// <summary>
        /// Sets a unique-value renderer on one field using the "Basic Random" ramp, with an arrowed
        /// line template for ARROW and a plain line for any other value.
        /// </summary>
        private static Task UniqueValueRendererLine(FeatureLayer featureLayer, string fieldName, Symbol markerSymbol)
        {
            return QueuedTask.Run(() =>
            {
                //Define a set of fields to generate unique values on
                List<string> fields = new List<string>();
                fields.Add(fieldName);

                //Set up a line symbol
                CIMLineSymbol lineSymbol;
                if (markerSymbol == Symbol.ARROW)
                {
                    lineSymbol = CreateArrowLineSymbol().Result;
                }
                else
                {
                    lineSymbol = CreateLineSymbol().Result;
                }

                CIMSymbolReference symRef = new CIMSymbolReference { Symbol = lineSymbol };

                //Generate unique value renderer with unique values for a color ramp 
                ColorRampStyleItem colorRampStyle = GetColorRampFromName("Basic Random").Result;
                UniqueValueRendererDefinition uvrDef = new UniqueValueRendererDefinition
                {
                    ValueFields = fields,
                    SymbolTemplate = symRef,
                    ColorRamp = colorRampStyle.ColorRamp,
                };

                //Create renderer and set on Featurelayer
                CIMUniqueValueRenderer uvr = (CIMUniqueValueRenderer)featureLayer.CreateRenderer(uvrDef);
                featureLayer.SetRenderer(uvr);
            });
        }

        /// <summary>
        /// Builds a line symbol with a single round-capped, round-joined solid stroke of width 2.
        /// </summary>
        private static Task<CIMLineSymbol> CreateLineSymbol()
        {  
            return QueuedTask.Run(() =>
            {  
                CIMLineSymbol lineSymbol = new CIMLineSymbol();

                lineSymbol.SymbolLayers = new CIMSymbolLayer[1]
                {
                    new CIMSolidStroke
                    {
                        // ColorLocked is false so the renderer's color ramp can recolor the stroke
                        // for each value.
                        Enable = true,
                        ColorLocked = false,
                        CapStyle = LineCapStyle.Round,
                        JoinStyle = LineJoinStyle.Round,
                        LineStyle3D = Simple3DLineStyle.Strip,
                        MiterLimit = 10,
                        Width = 2,
                        CloseCaps3D = false
                    }
                };

                return lineSymbol;
            });
        }
        /// <summary>
        /// Builds a width-2 stroke with an arrowhead marker, the marker layer listed before the
        /// stroke.
        /// </summary>
        private static Task<CIMLineSymbol> CreateArrowLineSymbol()
        { 
            return QueuedTask.Run(() => 
            {
                CIMLineSymbol lineSymbol = new CIMLineSymbol();

                // The array holds exactly two layers: the arrow marker from
                // CreateArrowMarkerPerSpecs, then the solid stroke.
                lineSymbol.SymbolLayers = new CIMSymbolLayer[2]
                {
                    CreateArrowMarkerPerSpecs(),
                    new CIMSolidStroke
                    {
                        Enable = true,
                        ColorLocked = false,
                        CapStyle = LineCapStyle.Round,
                        JoinStyle = LineJoinStyle.Round,
                        LineStyle3D = Simple3DLineStyle.Strip,
                        MiterLimit = 10,
                        Width = 2,
                        CloseCaps3D = false
                    }
                };

                return lineSymbol;
            });
        }

        /// <summary>
        /// Builds a black 12 pt triangle marker placed at the end of each line and turned to follow
        /// it, so it reads as an arrowhead.
        /// </summary>
        private static CIMMarker CreateArrowMarkerPerSpecs()
        {
            var markerDefn = SymbolFactory.Instance.ConstructMarker(ColorFactory.Instance.BlackRGB, 12d,
                                                                    SimpleMarkerStyle.Triangle) as CIMVectorMarker;
            // Turns the triangle by 270° relative to the line direction that AngleToLine applies.
            markerDefn.Rotation = 270d;

            var outline = (markerDefn.MarkerGraphics[0].Symbol as CIMPolygonSymbol)
                    .SymbolLayers[0] as CIMSolidStroke;
            // A zero-width outline leaves only the triangle's fill visible.
            outline.Width = 0d;
            // A PositionArray of { 1 } puts one marker at ratio 1, the end of the line.
            var markerPlacement = new CIMMarkerPlacementAtRatioPositions()
            {
                AngleToLine = true,
                BeginPosition = 4d,
                EndPosition = 4d,
                FlipFirst = false,
                Offset = 0d,
                PositionArray = new double[] { 1d },
            };
            markerDefn.MarkerPlacement = markerPlacement;

            return markerDefn;
        }

        /// <summary>
        /// Builds a black 5 pt circle marker placed at ratio positions -6 and 0 along a line.
        /// </summary>
        private static CIMMarker CreateCircleMarkerPerSpecs()
        {
            var markerDefn = SymbolFactory.Instance.ConstructMarker(ColorFactory.Instance.BlackRGB, 5d,
                                                                    SimpleMarkerStyle.Circle) as CIMVectorMarker;

            var markerPlacement = new CIMMarkerPlacementAtRatioPositions()
            {
                AngleToLine = true,
                BeginPosition = 4d,
                EndPosition = 4d,
                FlipFirst = false,
                Offset = 0d,
                PositionArray = new double[] { -6d, 0d },
            };
            markerDefn.MarkerPlacement = markerPlacement;

            return markerDefn;
        }

        /// <summary>
        /// Builds a blue 5 pt square marker repeated every 60 units along a line, starting 45 units
        /// in, with custom endings.
        /// </summary>
        private static CIMMarker CreateSquareMarkerPerSpecs()
        {
            var markerDefn = SymbolFactory.Instance.ConstructMarker(ColorFactory.Instance.BlueRGB, 5d,
                                                                    SimpleMarkerStyle.Square) as CIMVectorMarker;

            var markerPlacement = new CIMMarkerPlacementAlongLineSameSize()
            {
                AngleToLine = true,
                Endings = PlacementEndings.Custom,
                OffsetAlongLine = 45d,
                PlacementTemplate = new double[] { 60.0d },
            };
            markerDefn.MarkerPlacement = markerPlacement;

            return markerDefn;
        }

        /// <summary>
        /// Lists the layer table's field names in table order, or returns an empty list when the
        /// table or its definition cannot be read.
        /// </summary>
        public static Task<List<string>> GetFieldNames(FeatureLayer layer)
        {
            return QueuedTask.Run(() =>
            {
                try
                {
                    return layer.GetTable().GetDefinition().GetFields().Select(x => x.Name).ToList();
                }
                catch
                {
                    return new List<string>();
                }                
            });
        }

        /// <summary>
        /// Scans the Check, Inputs and TS_Res .lyrx folders in that order and copies the renderer
        /// of a file whose name pattern and geometry letter fit the layer.
        /// </summary>
        private static void StyleNorrovexLayerFromLyrx(FeatureLayer layer)
        {
            string tp = ToolboxPath();

            // ToolboxPath already ends in a Toolboxes folder, and these paths add a "toolboxes"
            // folder beneath it.
            var check = Path.Combine(tp, "toolboxes", "ToolData", "LayerFiles", "Check");
            var inputs = Path.Combine(tp, "toolboxes", "ToolData", "LayerFiles", "Inputs");
            var ts = Path.Combine(tp, "toolboxes", "ToolData", "LayerFiles", "TS_Res");

            List<string> foldersList = new List<string>
            {
                check, inputs, ts
            };

            foreach (string folder in foldersList)
            {
                // Directory.GetFiles throws if a folder is missing, and nothing here catches that.
                string[] files = Directory.GetFiles(folder, "*.lyrx");
                foreach (string lyrFile in files)
                {
                    string lyrFileNoExt = Path.GetFileNameWithoutExtension(Path.GetFileName(lyrFile));

                    // A file named "2d_mat_R.lyrx" splits into "2d", "mat" and "R".
                    string[] splitLyr = lyrFileNoExt.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                    // A file name with fewer than three parts ends the entire search, so later
                    // files and folders are not examined.
                    if (splitLyr.Length < 3)
                    {
                        return;
                    }

                    // The last part is the geometry letter: P for point, L for polyline, R for
                    // polygon; any other letter passes all three checks below.
                    string geomLyr = splitLyr[splitLyr.Length-1];
                    // Only the first two parts form the name pattern, so "2d_mat_R" matches any
                    // layer whose name contains "2d_mat", in any case.
                    lyrFileNoExt = splitLyr[0] + "_" + splitLyr[1];

                    //check to see if layer geometry matches the lyr geometry
                    if (geomLyr == "P" && layer.ShapeType != esriGeometryType.esriGeometryPoint)
                    {
                        continue;
                    }
                    if (geomLyr == "L" && layer.ShapeType != esriGeometryType.esriGeometryPolyline)
                    {
                        continue;
                    }
                    if (geomLyr == "R" && layer.ShapeType != esriGeometryType.esriGeometryPolygon)
                    {
                        continue;
                    }

                    // The pattern is unanchored and its text is treated as a regular expression,
                    // so characters such as '.' or '[' in a file name take their regex meaning.
                    Regex re = new Regex(lyrFileNoExt, RegexOptions.IgnoreCase);
                    if (re.IsMatch(layer.Name))
                    {
                        // The renderer change is queued and not awaited; it reads the first layer
                        // definition in the .lyrx document.
                        QueuedTask.Run(() =>
                        {
                            CIMFeatureLayer lyr = new LayerDocument(lyrFile).GetCIMLayerDocument().LayerDefinitions[0] as CIMFeatureLayer;
                            CIMRenderer renderer = lyr.Renderer;
                            layer?.SetRenderer(renderer);
                        });
                        // Break leaves only this folder's loop, so a match in a later folder also
                        // queues a renderer change.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up color ramps whose name contains colorRampName in the project's "ArcGIS Colors"
        /// style, preferring an exact name match and otherwise returning the first result; returns
        /// null when nothing matches.
        /// </summary>
        private static async Task<ColorRampStyleItem> GetColorRampFromName(string colorRampName)
        {
            string colorBrewerSchemesName = "ArcGIS Colors";

            //Get color ramps from style in the current project
            StyleProjectItem style = Project.Current.GetItems<StyleProjectItem>().First(s => s.Name == colorBrewerSchemesName);

            //Get first color ramp containing colorRampName
            IList<ColorRampStyleItem> colorRampList = await QueuedTask.Run(() => StyleHelper.SearchColorRamps(style, colorRampName));
            // First throws when the project holds no style with that name; that happens before
            // this check.
            if (colorRampList.Count == 0)
            {
                return null;
            }

            foreach (var item in colorRampList)
            {
                if (item.Name == colorRampName)
                {
                    return item;
                }
            }

            return colorRampList[0];
        }

        /// <summary>
        /// Reads the datastore connector's "Type" property by reflection and returns it as text, or
        /// an empty string for a null layer or on any failure.
        /// </summary>
        private static Task<string> GetDataConnectionType(BasicFeatureLayer theLayer)
        {
            return QueuedTask.Run(() => {
                try
                {
                    // Retrieve the property value as a string
                    return GetPropertyValue(theLayer.GetTable().GetDatastore().GetConnector(), "Type").ToString();
                }
                catch
                {
                    return string.Empty;
                }
            });
        }

        /// <summary>
        /// Returns the named public property's value from the instance, or an empty string when the
        /// type has no such property.
        /// </summary>
        private static object GetPropertyValue(object instance, string strPropertyName)
        {
            PropertyInfo prop = instance.GetType().GetProperty(strPropertyName);
            if (prop == null)
            {
                // Returning a string keeps the .ToString() call in GetDataConnectionType from
                // failing when the property is absent.
                return string.Empty;
            }
            return prop.GetValue(instance, null);
        }

        /// <summary>
        /// Returns the selection's object IDs, or null when reading them fails.
        /// </summary>
        private static Task<IReadOnlyList<long>> GetSelectedIds(ArcGIS.Core.Data.Selection selection)
        {
            return QueuedTask.Run(() =>
            {
                try
                {
                    return selection.GetObjectIDs();
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Reads the features with the given object IDs through the layer, including the layer's
        /// own filtering, and returns them in cursor order, or null on failure.
        /// </summary>
        private static Task<List<Feature>> GetSelectedFeatures(BasicFeatureLayer layer, IReadOnlyList<long> selectedIds)
        {
            return QueuedTask.Run(() =>
            {
                try
                {
                    List<Feature> selectedFeatures = new List<Feature>();

                    QueryFilter queryFilter = new QueryFilter
                    {
                        ObjectIDs = selectedIds,
                    };

                    // featureLayer is the feature layer to select features in
                    using (RowCursor rowCursor = layer.Search(queryFilter))
                    {
                        // Each Current row is kept in the result list after the cursor itself is
                        // disposed.
                        while (rowCursor.MoveNext())
                        {
                            Feature feature = rowCursor.Current as Feature;
                            selectedFeatures.Add(feature);
                        }
                    }
                    return selectedFeatures;
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Finds a label file for the layer in two passes: first files ending in a P, L or R
        /// geometry letter whose name and geometry both fit, then any file whose whole name matches
        /// the layer name. Returns an empty string when neither pass matches.
        /// </summary>
        private static string GetLabelFile(FeatureLayer layer)
        {
            string labelFolder = Path.Combine(ToolboxPath(), "toolboxes", "ToolData", "LabelFiles");
            string[] labelFiles = Directory.GetFiles(labelFolder, "*.txt");

            foreach (string lbl in labelFiles)
            {
                string lyrName = Path.GetFileNameWithoutExtension(Path.GetFileName(lbl));

                // For "1d_nwk_L.txt" the parts are "1d", "nwk" and "L".
                string[] splitLyr = lyrName.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                // A file name made only of underscores ends the whole search with an empty result.
                if (splitLyr.Length == 0)
                {
                    return string.Empty;
                }

                var lastSplitLyr = splitLyr[splitLyr.Length - 1];
                // The last part must be a single P, R or L, in either case, to take part in the
                // first pass.
                if (lastSplitLyr.Length == 1 && new Regex(@"[PRL]{1}$", RegexOptions.IgnoreCase).IsMatch(lastSplitLyr))
                {
                    // The remaining parts rejoined with "_" form the pattern, so "1d_nwk_L" gives
                    // "1d_nwk".
                    string[] splitLyrSeg = new string[splitLyr.Length - 1];
                    Array.Copy(splitLyr, 0, splitLyrSeg, 0, splitLyr.Length - 1);
                    lyrName = string.Join("_", splitLyrSeg);

                    //now check whether shapefile name matches the lbl file
                    Regex re = new Regex(lyrName, RegexOptions.IgnoreCase);
                    // The unanchored, case-insensitive match means any layer name containing the
                    // pattern fits.
                    if (re.IsMatch(layer.Name))
                    {
                        //check whether the shapefile geometry matches the lbl file geometry
                        if (lastSplitLyr == "P" && layer.ShapeType != esriGeometryType.esriGeometryPoint ||
                            lastSplitLyr == "L" && layer.ShapeType != esriGeometryType.esriGeometryPolyline ||
                            lastSplitLyr == "R" && layer.ShapeType != esriGeometryType.esriGeometryPolygon)
                        {
                            continue;
                        }
                        return lbl;
                    }
                }
            }

            // The fallback ignores geometry and uses the full file name as the pattern, so the
            // first match in GetFiles order wins.
            foreach (string lbl in labelFiles)
            {
                Regex re = new Regex(Path.GetFileNameWithoutExtension(Path.GetFileName(lbl)), RegexOptions.IgnoreCase);
                if (re.IsMatch(layer.Name))
                {
                    return lbl;
                }
            }

            //if unsuccessful, then return nothing
            return string.Empty;
        }

        /// <summary>
        /// Returns the path of "deafult.txt" in the label folder when it exists, otherwise an empty
        /// string.
        /// </summary>
        private static string GetDefaultLabel()
        {
            var defaultLbl = Path.Combine(ToolboxPath(), "toolboxes", "ToolData", "LabelFiles", "deafult.txt");
            if (File.Exists(defaultLbl))
            {
                return defaultLbl;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the path of override.txt in the label folder when it exists, otherwise an empty
        /// string.
        /// </summary>
        private static string GetOverrideLabel()
        {
            var overrideLbl = Path.Combine(ToolboxPath(), "toolboxes", "ToolData", "LabelFiles", "override.txt");
            if (File.Exists(overrideLbl))
            {
                return overrideLbl;
            }
            return string.Empty;
        }

        /// <summary>
        /// Renames a GeoPackage-backed layer to the table name that follows ".gpkg" in its data
        /// source path; other layers keep their names.
        /// </summary>
        public static async void RenameGpkgLayer(FeatureLayer layer)
        {
            await QueuedTask.Run(() =>
            {
                // GetDataSource runs on the queued thread too, and its result is awaited here with
                // .Result.
                string fullPath = GetDataSource(layer).Result;
                if (fullPath == string.Empty)
                {
                    return;
                }

                bool hasGpkg = false;
                Regex re = new Regex(@"\.gpkg", RegexOptions.IgnoreCase);
                if (re.IsMatch(fullPath))
                {
                    hasGpkg = true;
                }

                if (hasGpkg)
                {
                    // With "C:\d\m.gpkg\2d_bc" the split gives "C:\d\m" and "\2d_bc", and trimming
                    // slashes leaves "2d_bc" as the new name.
                    string[] splitFullPath = re.Split(fullPath);
                    if (splitFullPath.Length >= 2)
                    {
                        var newName = splitFullPath[1].Trim('\\', '/');
                        layer.SetName(newName);
                    }
                }

            });
        }

        /// <summary>
        /// Fill style for polygon unique-value renderers: SINGLE_HATCHED adds one 45° hatch,
        /// DOUBLE_HATCHED adds a crossing 315° hatch as well, and NONE and SOLID keep the plain
        /// fill.
        /// </summary>
        private enum Fill
        {
            NONE,
            SOLID,
            SINGLE_HATCHED,
            DOUBLE_HATCHED,
        }

        /// <summary>
        /// Template shape for unique-value renderers: CIRCLE and SQUARE apply to points, ARROW to
        /// lines, and NONE gives a plain line.
        /// </summary>
        private enum Symbol
        {
            NONE,
            ARROW,
            CIRCLE,
            SQUARE,
        }

        /// <summary>
        /// Text effect for labels, set from the label file: a white halo, a white background box,
        /// or no effect.
        /// </summary>
        private enum Label
        {
            NO_EFFECTS,
            HALO,
            BOX,
        }

    }
}
