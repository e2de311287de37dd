/*
 * Toolbar buttons for an ArcGIS Pro add-in; most gather a few values from ArcNorrovexLibrary
 * settings or the current layer and open a geoprocessing tool dialog prefilled with them, while
 * others style, label or rename layers directly. The TUPLOT button does more: it lets the user
 * pick TPC files, optionally adds the GIS layers those files point to, and writes an interface
 * file describing the current plot-layer selection. It then starts a Python script with that file
 * and keeps rewriting the file on every map selection change until the file disappears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Events;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using System.Linq;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace ValteZo
{
    /// <summary>
    /// Shows the version of the add-in whose registered name is "ValteZo", or a blank version if no
    /// such add-in is found.
    /// </summary>
    internal class ButtonAbout : Button
    {
        protected override void OnClick()
        {
            var addinInfos = FrameworkApplication.GetAddInInfos();
            string version = "";
            foreach (AddInInfo addin in addinInfos)
            {
                // A null entry ends the scan rather than being skipped, so add-ins listed after it
                // are never checked.
                if (addin is null)
                {
                    break;
                }
                else if (addin.Name == "ValteZo")
                {
                    // There is no break here, so if several entries share the name, the last one's
                    // version is shown.
                    version = addin.Version;
                }
            }
            MessageBox.Show($"This is a beta version of the ArcNORROVEX addin.\nVersion: {version}", "ArcNORROVEX");
        }
    }

    /// <summary>
    /// Prefills the configureModel tool with stored folder, executable and projection settings; the
    /// three flags start unticked.
    /// </summary>
    internal class ButtonConfigureProject : Button
    {
        protected override void OnClick()
        {
            string norrovexFolder = ArcNorrovexLibrary.LoadSettings("NORROVEX Folder");
            string norrovexExe = ArcNorrovexLibrary.LoadSettings("NORROVEX Exe");
            string projection = ArcNorrovexLibrary.LoadSettings("PROJECTION");

            bool addToProject = false;
            bool addSelectTrace = false;
            bool importEmpty = false;

            ArcNorrovexLibrary arcNorrovexLibrary = new ArcNorrovexLibrary();
            // `.Result` blocks the click handler until the spatial reference has been built from
            // the stored projection string.
            SpatialReference p = arcNorrovexLibrary.SpatialReferenceFromString(projection).Result;

            // MakeValueArray values are positional, so their order must match the tool's parameter
            // order; reordering them here would fill the wrong fields.
            IReadOnlyList<string> configureModelParams = Geoprocessing.MakeValueArray(norrovexFolder, norrovexExe, p, addToProject, addSelectTrace, importEmpty);
            Geoprocessing.OpenToolDialog("arcNORROVEX.configureModel", configureModelParams);
        }
    }

    /// <summary>
    /// Opens the arrToNorrovex tool with no preset values.
    /// </summary>
    internal class ButtonArrToNorrovex : Button
    {
        protected override void OnClick()
        {
            IReadOnlyList<string> arrtoNorrovexParams = Geoprocessing.MakeValueArray();
            Geoprocessing.OpenToolDialog("arcNORROVEX.arrToNorrovex", arrtoNorrovexParams);
        }
    }

    internal class ButtonIncrementLayer : Button
    {
        protected override void OnClick()
        {
            BasicFeatureLayer basicFeatureLayer = ArcNorrovexLibrary.GetCurrentLayerBasic();
            string geom = "";
            string newGeom = "";
            bool addAttributes = false;
            bool createSelectedOnly = false;
            // The current layer fills the first parameter; the empty strings and false flags leave
            // the remaining fields for the user to set.
            IReadOnlyList<string> incrementLayerParams = Geoprocessing.MakeValueArray(basicFeatureLayer, geom, newGeom, addAttributes, createSelectedOnly);
            Geoprocessing.OpenToolDialog("arcNORROVEX.incrementLayer", incrementLayerParams);
        }
    }

    internal class ButtonInsertNorrovexAttributes : Button
    {
        protected override void OnClick()
        {
            string norrovexFolder = ArcNorrovexLibrary.LoadSettings("NORROVEX Folder");
            // Example: a folder setting of C:\models gives C:\models\NORROVEX\model\gis\empty as
            // the first tool parameter.
            string emptyFolder = Path.Combine(norrovexFolder, "NORROVEX", "model", "gis", "empty");

            BasicFeatureLayer basicFeatureLayer = ArcNorrovexLibrary.GetCurrentLayerBasic();
            string geometry = "";
            string newGeom = "";

            IReadOnlyList<string> inserttuflowattributesParams = Geoprocessing.MakeValueArray(emptyFolder, basicFeatureLayer, geometry, newGeom);
            Geoprocessing.OpenToolDialog("arcNORROVEX.insertNorrovexAttributes", inserttuflowattributesParams);
        }
    }

    /// <summary>
    /// Styles each layer returned by GetCurrentLayers, one call per layer.
    /// </summary>
    internal class ButtonStyleCurrent : Button
    {
        protected override void OnClick()
        {
            List<FeatureLayer> featureLayers = ArcNorrovexLibrary.GetCurrentLayers();
            // Nothing happens when no layers are returned.
            if (featureLayers.Count == 0)
            {
                return; //no layers found
            }

            foreach (FeatureLayer fl in featureLayers)
            {
                ArcNorrovexLibrary.StyleNorrovexLayer(fl);
            }
        }
    }

    internal class ButtonStyleOpenLayers : Button
    {
        protected override void OnClick()
        {
            MapView mapView = MapView.Active;

            if (mapView is null)
            {
                return;
            }

            // The flattened list includes layers nested inside group layers, not only top-level
            // ones.
            IReadOnlyList<Layer> layers = mapView.Map.GetLayersAsFlattenedList();

            for (int i = 0; i < layers.Count; i++)
            {
                try
                {
                    // Non-feature layers are passed on as null by the `as` cast, and any exception
                    // is swallowed, so one failing layer does not stop the rest from being styled.
                    ArcNorrovexLibrary.StyleNorrovexLayer(layers[i] as FeatureLayer);
                }
                catch
                {

                }
            }
        }
    }

    /// <summary>
    /// Labels each layer returned by GetCurrentLayers.
    /// </summary>
    internal class ButtonLabel : Button
    {
        protected override void OnClick()
        {
            List<FeatureLayer> featureLayers = ArcNorrovexLibrary.GetCurrentLayers();
            if (featureLayers.Count == 0)
            {
                return; //no layers found
            }

            foreach (FeatureLayer fl in featureLayers)
            {
                ArcNorrovexLibrary.LabelLayer(fl);
            }
        }
    }

    /// <summary>
    /// Tries the gpkg rename on every layer of the active map, including nested ones.
    /// </summary>
    internal class ButtonGpkgNaming : Button
    {
        protected override void OnClick()
        {
            MapView mapView = MapView.Active;

            if (mapView is null)
            {
                return;
            }

            IReadOnlyList<Layer> layers = mapView.Map.GetLayersAsFlattenedList();

            for (int i = 0; i < layers.Count; i++)
            {
                try
                {
                    // As in the styling loop, a failing or non-feature layer is skipped silently
                    // so the remaining layers are still processed.
                    ArcNorrovexLibrary.RenameGpkgLayer(layers[i] as FeatureLayer);
                }
                catch
                {

                }
            }
        }
    }

    internal class ButtonRun : Button
    {
        protected override void OnClick()
        {
            string norrovexExe = ArcNorrovexLibrary.LoadSettings("NORROVEX Exe");
            string tlfFile = string.Empty;

            // The TLF path is left empty for the user to choose in the dialog.
            IReadOnlyList<string> runNorrovexParams = Geoprocessing.MakeValueArray(tlfFile, norrovexExe);
            Geoprocessing.OpenToolDialog("arcNORROVEX.runNorrovex", runNorrovexParams);
        }
    }

    internal class ButtonImportEmpty : Button
    {
        protected override void OnClick()
        {
            string norrovexFolder = ArcNorrovexLibrary.LoadSettings("NORROVEX Folder");
            // The same empty-files folder path as in the attribute button is built here, so both
            // tools look in one place.
            string emptyFolder = Path.Combine(norrovexFolder, "NORROVEX", "model", "gis", "empty");
            string files = string.Empty;
            string existingGisFolder = string.Empty;

            bool flattenOutput = false;
            bool addSelectedEmptiesToProject = false;
            bool addAllEmptiesToProject = false;


            // Only the folder is prefilled; the file list, target folder and all three flags are
            // left for the user.
            IReadOnlyList<string> importEmptyParams = Geoprocessing.MakeValueArray(emptyFolder, files, existingGisFolder, flattenOutput, addSelectedEmptiesToProject, addAllEmptiesToProject);
            Geoprocessing.OpenToolDialog("arcNORROVEX.importEmpty", importEmptyParams);
        }
    }

    /// <summary>
    /// Opens the loadFromTlf tool with an empty folder field.
    /// </summary>
    internal class ButtonLoadTlf : Button
    {
        protected override void OnClick()
        {
            string norrovexFolder = string.Empty;
            IReadOnlyList<string> loadTlfParams = Geoprocessing.MakeValueArray(norrovexFolder);
            Geoprocessing.OpenToolDialog("arcNORROVEX.loadFromTlf", loadTlfParams);
        }
    }

    /// <summary>
    /// Launches the external plot script and keeps an interface file in sync with the map selection
    /// while that file exists.
    /// </summary>
    internal class ButtonTuplot : Button
    {
        /// <summary>
        /// Token of the selection-changed subscription; it is needed later to unsubscribe once the
        /// interface file is gone.
        /// </summary>
        private SubscriptionToken selectionEventToken;
        /// <summary>
        /// Path of the interface file; its existence is the signal that the selection should keep
        /// being written.
        /// </summary>
        private string intFile;

        protected override void OnClick()
        {
            // The Python path is built relative to the folder that holds the host application's
            // entry assembly.
            String tuFolder = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).AbsolutePath);
            if (tuFolder is null)
            {
                return;
            }
            // Uri.AbsolutePath percent-encodes characters such as spaces, so the path is decoded
            // before being combined.
            tuFolder = System.Uri.UnescapeDataString(tuFolder);
            String pythonPath = Path.Combine(tuFolder, "Python\\envs\\arcgispro-py3\\python.exe");
            String scriptPath = Path.Combine(ArcNorrovexLibrary.ToolboxPath(), "toolboxes\\Scripts\\tkinter_tuPlot.py");

            System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Only a bare file name is built, for example "1234.pid" for process id 1234; the
            // script receives it as given.
            String pidFile = string.Format("{0}.pid", currentProcess.Id);

            string tpcFiles = GetTpcFiles();
            string[] delim = { ";;" };
            // A cancelled dialog yields an empty string, which splits to zero entries and ends the
            // click here.
            string[] bits = tpcFiles.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (bits.Count() == 0)
            {
                return;
            }
            // Only the first chosen file drives layer loading and the interface file name, but all
            // chosen files are passed to the script.
            string tpcFile = bits[0];

            loadGISLayers(tpcFile);
            // Example: C:\run\a.tpc gives C:\run\a.int.
            intFile = Path.ChangeExtension(tpcFile, ".int");
            CreateInterfaceFile(intFile);

            // cmd /c strips the outermost quote pair, leaving each of the five arguments
            // individually quoted so paths containing spaces stay whole.
            string cmdLine = string.Format("/c \"\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\"\"", pythonPath, scriptPath, intFile, tpcFiles, pidFile);
            var proc = new System.Diagnostics.ProcessStartInfo("cmd", cmdLine);
            proc.RedirectStandardOutput = true;
            proc.RedirectStandardError = true;
            proc.UseShellExecute = false;
            // The script runs without a console window.
            proc.CreateNoWindow = true;
            System.Diagnostics.Process exe = new System.Diagnostics.Process();
            exe.StartInfo = proc;
            exe.Start();
            // Subscribing after the first write means each later selection change rewrites the
            // same interface file.
            selectionEventToken = MapSelectionChangedEvent.Subscribe(OnMapSelectionChangedEvent);
        }

        /// <summary>
        /// Returns the chosen paths joined by ";;", or an empty string when the dialog is cancelled
        /// or nothing is chosen.
        /// </summary>
        private string GetTpcFiles()
        {
            OpenItemDialog dlg = new OpenItemDialog
            {
                Title = "TPC File",
                InitialLocation = "C:\\",
                MultiSelect = true,
                Filter = ItemFilters.Files_All
            };

            // ShowDialog returns a nullable bool, so only an explicit true counts as confirmation.
            bool? result = dlg.ShowDialog();

            List<string> tpcFiles = new List<string>();
            if (result == true)
            {
                foreach (Item x in dlg.Items)
                {
                    string path = x.Path;
                    tpcFiles.Add(path);
                }
            }

            return String.Join(";;", tpcFiles);
        }

        /// <summary>
        /// Only top-level map layers are searched, so plot layers inside group layers are not
        /// found; the first matching layer with a non-empty selection is used.
        /// </summary>
        private void CreateInterfaceFile(string intFile)
        {
            IReadOnlyList<long> oids = null;
            IEnumerable<Layer> plotSelLayers = MapView.Active.Map.Layers;
            string src = null;
            string type = string.Empty;
            string attLines = "\n";
            for (int i = 0; i < plotSelLayers.Count(); i++)
            {
                try
                {
                    // Layers that are not BasicFeatureLayer become null and are skipped.
                    BasicFeatureLayer bfl = plotSelLayers.ElementAt(i) as BasicFeatureLayer;
                    if (bfl is null)
                    {
                        continue;
                    }
                    string layerName = bfl.Name;
                    if (IsNorrovexType(layerName))
                    {
                        // Layers with no selected features are skipped so a later matching layer
                        // can supply the selection.
                        oids = ArcNorrovexLibrary.GetLayerSelectionIds(bfl).Result;
                        if (oids.Count == 0)
                        {
                            continue;
                        }
                        src = ArcNorrovexLibrary.GetDataSource(bfl).Result;

                        if (bfl.ShapeType == ArcGIS.Core.CIM.esriGeometryType.esriGeometryPoint)
                        {
                            type = "point";
                        }
                        else if (bfl.ShapeType == ArcGIS.Core.CIM.esriGeometryType.esriGeometryPolyline)
                        {
                            type = "line";
                        }
                        else if (bfl.ShapeType == ArcGIS.Core.CIM.esriGeometryType.esriGeometryPolygon)
                        {
                            type = "region";
                        }
                        else
                        {
                            // For an unsupported geometry the method returns without writing,
                            // leaving any earlier interface file unchanged.
                            return; //Not supported
                        }
                        // Stops at the first usable layer, so at most one layer's selection is
                        // written.
                        break; //found selection and datasource, quit ending loop.
                    }
                }
                catch
                {
                }
            }

            // When no layer qualified, src stays null and the file is written with an empty
            // geometry and a selection section holding only a newline.
            if (src != null)
            {
                List<string> fldNames = new List<string>() { "ID", "Type", "Source" };
                List<List<String>> attList = ArcNorrovexLibrary.GetShapeFileAttributesFromOID(src, oids, fldNames).Result;
                List<string> attStrings = new List<string>();
                foreach (List<String> att in attList)
                {
                    if (att.Count > 0)
                    {
                        attStrings.Add(String.Join(",", att.ToArray()));
                    }
                }
                // The trailing newline puts the closing tag on its own line; example: two selected
                // rows give "a,b,c\nd,e,f\n".
                attLines = String.Join("\n", attStrings.ToArray()) + "\n";
            }
            // The bracketed section tags and the "!" comment lines form the file layout the script
            // reads.
            string updatedInt = string.Format("!set the geometry of the selected plot layer (point, line, region, multiple)\n[GEOMETRY]\n{0}\n[/GEOMETRY]\n!the GIS attribute data for the selection, the same as it appears in the _PLOT_ layer (ID,Type,Source)\n[SELECTION]\n{1}[/SELECTION]", type, attLines);
            System.IO.File.WriteAllText(intFile, updatedInt);
        }

        /// <summary>
        /// True for names ending in a space or underscore, PLOT, a space or underscore, then P, L
        /// or R, in any case; "model_PLOT_P" matches, "model_PLOT_PX" does not.
        /// </summary>
        private bool IsNorrovexType(string name)
        {
            Regex pattern = new Regex(@"[\s_]PLOT[\s_][PLR]$", RegexOptions.IgnoreCase);
            return pattern.IsMatch(name);
        }

        /// <summary>
        /// Imports up to three plot layers, one per geometry type, each resolved from its own TPC
        /// entry.
        /// </summary>
        private void loadGISLayers(string tpcFile)
        {
            // Answering No skips all layer loading, but the interface file is still created
            // afterwards.
            if (MessageBox.Show("Open GIS Layers?", "TUPLOT", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }
            if (!File.Exists(tpcFile))
            {
                return;
            }
            string[] tpcLines = File.ReadAllLines(tpcFile);
            // Each geometry is checked independently, so a TPC file can trigger one, two or three
            // imports.
            if (needGISPoints(tpcLines))
            {
                ArcNorrovexLibrary.importLayer(getGISPath(tpcFile, tpcLines, "points"));
            }
            if (needGISLines(tpcLines))
            {
                ArcNorrovexLibrary.importLayer(getGISPath(tpcFile, tpcLines, "lines"));
            }
            if (needGISRegions(tpcLines))
            {
                ArcNorrovexLibrary.importLayer(getGISPath(tpcFile, tpcLines, "regions"));
            }
        }

        /// <summary>
        /// Returns true when a node count or reporting point count is positive, or when any key
        /// contains "2D Point" regardless of its value.
        /// </summary>
        private bool needGISPoints(string[] lines)
        {
            foreach (string line in lines)
            {
                string[] delim = { "==" };
                // Lines split on "==" into a key in bits[0] and a value in bits[1]; example:
                // "Number 1D Nodes == 12" gives the value 12, which is positive, so the method
                // returns true.
                string[] bits = line.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                if (bits.Count() > 0)
                {
                    Regex isNumNodes = new Regex(@"Number 1D Nodes", RegexOptions.IgnoreCase);
                    if (isNumNodes.IsMatch(bits[0]))
                    {
                        try
                        {
                            // A line without "==" has no bits[1] and a non-numeric value fails
                            // conversion; both exceptions are caught below.
                            if (Convert.ToInt32(bits[1].Trim()) > 0)
                            {
                                return true;
                            }
                        }
                        catch
                        {
                            // This continue also skips the remaining key checks for the same line.
                            continue; //protect value error
                        }
                    }
                    Regex isNumPtsAttrib = new Regex(@"Number Reporting Location Points", RegexOptions.IgnoreCase);
                    if (isNumPtsAttrib.IsMatch(bits[0]))
                    {
                        try
                        {
                            if (Convert.ToInt32(bits[1].Trim()) > 0)
                            {
                                return true;
                            }
                        }
                        catch
                        {
                            continue; //protect value error
                        }
                    }
                    // The pattern matches anywhere within the key, so longer keys containing "2D
                    // Point" also count.
                    Regex is2dPt = new Regex(@"2D Point", RegexOptions.IgnoreCase);
                    if (is2dPt.IsMatch(bits[0]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mirrors the point check for channel counts, reporting line counts and "2D Line" keys.
        /// </summary>
        private bool needGISLines(string[] lines)
        {
            foreach (string line in lines)
            {
                string[] delim = { "==" };
                string[] bits = line.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                if (bits.Count() > 0)
                {
                    Regex isNumChannels = new Regex(@"Number 1D Channels", RegexOptions.IgnoreCase);
                    if (isNumChannels.IsMatch(bits[0]))
                    {
                        try
                        {
                            if (Convert.ToInt32(bits[1].Trim()) > 0)
                            {
                                return true;
                            }
                        }
                        catch
                        {
                            continue; //protect value error
                        }
                    }
                    Regex isNumLinesAttrib = new Regex(@"Number Reporting Location Lines", RegexOptions.IgnoreCase);
                    if (isNumLinesAttrib.IsMatch(bits[0]))
                    {
                        try
                        {
                            if (Convert.ToInt32(bits[1].Trim()) > 0)
                            {
                                return true;
                            }
                        }
                        catch
                        {
                            continue; //protect value error
                        }
                    }
                    Regex is2dLn = new Regex(@"2D Line", RegexOptions.IgnoreCase);
                    if (is2dLn.IsMatch(bits[0]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only the presence of a "2D Region" key matters here; no count is read.
        /// </summary>
        private bool needGISRegions(string[] lines)
        {
            foreach (string line in lines)
            {
                string[] delim = { "==" };
                string[] bits = line.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                if (bits.Count() > 0)
                {
                    Regex is2dReg = new Regex(@"2D Region", RegexOptions.IgnoreCase);
                    if (is2dReg.IsMatch(bits[0]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the full path from the first line whose key matches the requested geometry, or
        /// an empty string for an unknown geometry or when no line matches.
        /// </summary>
        private string getGISPath(string tpcFile, string[] lines, string geom)
        {
            Regex pattern;
            if (geom == "points")
            {
                pattern = new Regex(@"GIS Plot Layer Points", RegexOptions.IgnoreCase);
            }
            else if (geom == "lines")
            {
                pattern = new Regex(@"GIS Plot Layer Lines", RegexOptions.IgnoreCase);
            }
            else if (geom == "regions")
            {
                pattern = new Regex(@"GIS Plot Layer Regions", RegexOptions.IgnoreCase);
            }
            else
            {
                return string.Empty;
            }
            foreach (string line in lines)
            {
                string[] delim = { "==" };
                string[] bits = line.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                if (bits.Count() > 0)
                {
                    if (pattern.IsMatch(bits[0]))
                    {
                        string relPath = bits[1].Trim();
                        // Relative values resolve against the TPC file's folder, with ".."
                        // segments normalised; example: C:\run\results\x.tpc with ..\gis\p.shp
                        // gives C:\run\gis\p.shp. A rooted value replaces the folder entirely.
                        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(tpcFile), relPath));
                    }
                }
            }
            // Callers pass this empty string on to importLayer as it is.
            return string.Empty;
        }

        /// <summary>
        /// Runs on every map selection change while subscribed.
        /// </summary>
        private void OnMapSelectionChangedEvent(ArcGIS.Desktop.Mapping.Events.MapSelectionChangedEventArgs obj)
        {
            // A missing interface file ends the session: the handler unsubscribes and clears both
            // fields, so later selection changes do nothing.
            if (!System.IO.File.Exists(intFile))
            {
                try
                {
                    ArcGIS.Desktop.Mapping.Events.MapSelectionChangedEvent.Unsubscribe(selectionEventToken);
                    selectionEventToken = null;
                }
                catch
                {

                }
                intFile = null;
                return;
            }
            // The rewrite is queued on QueuedTask so the layer and selection queries inside
            // CreateInterfaceFile run on that worker rather than in the event callback.
            QueuedTask.Run(() =>
            {
                CreateInterfaceFile(intFile);
            });
        }
    }
}
