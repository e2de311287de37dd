/*
 * Each test copies the fixtures to a new folder, runs the host with a script of console commands
 * (click a button, select layers, list layers) and checks what it prints, mostly the arcNORROVEX
 * dialog call lines and the layer rows. Some tests then read the map through MapView.Active or
 * reread files the run wrote. Steps inside a test depend on their order, because later runs see
 * the files and layers that earlier steps changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;
using Xunit;

namespace ValteZo.Tests
{
    public class JobTests
    {
        [Fact]
        public void LoadsTheAddInAndShowsItsVersion()
        {
            // The expected version comes from the AddInInfo element of Config.daml in the build
            // folder; matching on LocalName ignores the element's XML namespace.
            string version = (string)XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml")).Root.Elements().First(e => e.Name.LocalName == "AddInInfo").Attribute("version");

            string output = Pro.Run(Pro.Data(), "click ValteZo_ButtonAbout\n");

            Assert.Contains("Loaded add-in module ValteZo_Module: Module1", output);
            // The trailing newline makes the version the whole rest of its output line.
            Assert.Contains($"Version: {version}\n", output);
        }

        [Fact]
        public void ConfigureProjectShowsTheSettings()
        {
            string dir = Pro.Data();
            string config = Path.Combine(dir, "M01_config.txt");

            // With the fixture config the third argument starts with the projection text; the same
            // file is then edited and finally deleted, and each later run reads it from the same
            // folder.
            Assert.Contains("arcNORROVEX.configureModel(\"/x/model\", \"/x/bin/norrovex.exe\", \"PROJCS[\"GDA94 / MGA zone 55\"", Pro.Run(dir, "click ValteZo_ButtonConfigureProject\n"));
            File.WriteAllText(config, File.ReadAllText(config).Replace("PROJCS[", "PROJXX["));
            // Breaking the PROJCS keyword keeps both paths but empties the projection argument.
            Assert.Contains("arcNORROVEX.configureModel(\"/x/model\", \"/x/bin/norrovex.exe\", \"\", \"false\", \"false\", \"false\")", Pro.Run(dir, "click ValteZo_ButtonConfigureProject\n"));
            File.Delete(config);
            // Without the config file the model and executable paths are empty as well.
            Assert.Contains("arcNORROVEX.configureModel(\"\", \"\", \"\", \"false\", \"false\", \"false\")", Pro.Run(dir, "click ValteZo_ButtonConfigureProject\n"));
        }

        [Fact]
        public void ToolButtonsOpenTheirDialogs()
        {
            // All four buttons are clicked in one run, so every expected call line is searched for
            // in the same output.
            string output = Pro.Run(Pro.Data(), "click ValteZo_ButtonArrToNorrovex\nclick ValteZo_ButtonRun\nclick ValteZo_ButtonImportEmpty\nclick ValteZo_ButtonLoadTlf\n");

            Assert.Contains("arcNORROVEX.arrToNorrovex()\n", output);
            Assert.Contains("arcNORROVEX.runNorrovex(\"\", \"/x/bin/norrovex.exe\")", output);
            Assert.Contains("arcNORROVEX.importEmpty(\"/x/model/NORROVEX/model/gis/empty\", \"\", \"\", \"false\", \"false\", \"false\")", output);
            Assert.Contains("arcNORROVEX.loadFromTlf(\"\")", output);
        }

        [Fact]
        public void IncrementAndInsertTakeTheSelectedShapefileLayer()
        {
            // The first pass selects the layer by its plain name, the second by a name with a
            // main. prefix, and the last with no name at all.
            string input = "select 2d_code_M01_R\nclick ValteZo_ButtonIncrementLayer\nclick ValteZo_ButtonInsertNorrovexAttributes\n"
                + "select main.2d_code_M01_R\nclick ValteZo_ButtonIncrementLayer\nselect\nclick ValteZo_ButtonIncrementLayer\n";
            // A shapefile and a GeoPackage layer of the same name are loaded, and only lines
            // starting with arcNORROVEX are kept, in the order they were printed.
            string[] dialogs = Pro.Run(Pro.Data(), input, "2d_code_M01_R.shp", "M01.gpkg/2d_code_M01_R").Split('\n').Where(l => l.StartsWith("arcNORROVEX")).ToArray();

            // Only the plain-name selection passes a layer name; the prefixed and empty selections
            // both give an empty first argument.
            Assert.Equal(new[]
            {
                "arcNORROVEX.incrementLayer(\"2d_code_M01_R\", \"\", \"\", \"false\", \"false\")",
                "arcNORROVEX.insertNorrovexAttributes(\"/x/model/NORROVEX/model/gis/empty\", \"2d_code_M01_R\", \"\", \"\")",
                "arcNORROVEX.incrementLayer(\"\", \"\", \"\", \"false\", \"false\")",
                "arcNORROVEX.incrementLayer(\"\", \"\", \"\", \"false\", \"false\")",
            }, dialogs);
        }

        [Fact]
        public void GpkgNamingDropsMainFromGeoPackageLayers()
        {
            string dir = Pro.Data();
            string output = Pro.Run(dir, "click ValteZo_ButtonGpkgNaming\nlayers\n", "1d_nwk_M01_L.shp", "M01.gpkg/2d_code_M01_R", "M01.gpkg/1d_nwk_M01_L");

            // After the naming button no listed layer still carries a main. prefix.
            Assert.DoesNotContain("main.", output);
            // A shapefile's source is its folder and the layer name, while a GeoPackage layer's is
            // the package path, a semicolon and the layer name.
            Assert.Contains($"1d_nwk_M01_L | esriGeometryPolyline | DATABASE={dir} 1d_nwk_M01_L", output);
            Assert.Contains($"2d_code_M01_R | esriGeometryPolygon | DATABASE={dir}/M01.gpkg; 2d_code_M01_R", output);
            Assert.Contains($"1d_nwk_M01_L | esriGeometryPolyline | DATABASE={dir}/M01.gpkg; 1d_nwk_M01_L", output);
        }

        [Fact]
        public void StyleCurrentStylesTheSelectedLayers()
        {
            string input = "click ValteZo_ButtonStyleCurrent\nlayers\nselect 2d_bc_M01_L 2d_code_M01_R\nclick ValteZo_ButtonStyleCurrent\nlayers\n";
            string output = Pro.Run(Pro.Data(), input, "2d_bc_M01_L.shp", "2d_code_M01_R.shp", "1d_nwk_M01_L.shp");

            // Three layers are listed twice, so four simple-renderer rows means all three stayed
            // unstyled after the click with nothing selected, and only the unselected 1d_nwk_M01_L
            // stayed simple after the second click.
            Assert.Equal(4, output.Split('\n').Count(l => l.Contains("| CIMSimpleRenderer |")));
            Assert.Contains("2d_bc_M01_L | esriGeometryPolyline | DATABASE=", output);
            // The two selected layers end with unique-value renderers keyed on Type and on Code.
            Assert.Contains("| CIMUniqueValueRenderer Type: HQ, QT |", output);
            Assert.Contains("| CIMUniqueValueRenderer Code: 0, 1 |", output);
        }

        [Fact]
        public void StyleOpenLayersStylesEveryLayerThatMatches()
        {
            // Only rows containing " | " describe layers, and the three are then checked by
            // position.
            string[] layers = Pro.Run(Pro.Data(), "click ValteZo_ButtonStyleOpenLayers\nlayers\n", "1d_nwk_M01_L.shp", "M01.gpkg/2d_code_M01_R", "gis/M01_PLOT_P.shp")
                .Split('\n').Where(l => l.Contains(" | ")).ToArray();

            Assert.EndsWith("| CIMUniqueValueRenderer Type: C, R | labels off", layers[0]);
            Assert.EndsWith("| CIMUniqueValueRenderer Code: 0, 1 | labels off", layers[1]);
            // The plot layer keeps a simple renderer, and every layer has its labels off.
            Assert.EndsWith("| CIMSimpleRenderer | labels off", layers[2]);
            // The first class of the first map layer's unique-value renderer must draw its line
            // with a vector marker as the first symbol layer.
            var arrowLine = (CIMLineSymbol)((CIMUniqueValueRenderer)((FeatureLayer)MapView.Active.Map.Layers[0]).GetDefinition().Renderer).Groups[0].Classes[0].Symbol.Symbol;
            Assert.IsType<CIMVectorMarker>(arrowLine.SymbolLayers[0]);
        }

        [Fact]
        public void LabelTogglesTheSelectedLayersLabels()
        {
            string input = "select 1d_nwk_M01_L 2d_code_M01_R\nclick ValteZo_ButtonLabel\nlayers\n";
            string output = Pro.Run(Pro.Data(), input, "1d_nwk_M01_L.shp", "2d_code_M01_R.shp");

            // One selected layer's label joins two attributes with a newline, and the other's
            // shows a single attribute.
            Assert.Contains("| labels on: [ID] + '\\n' + [Type]\n", output);
            Assert.Contains("| labels on: [Code]\n", output);
            var layers = MapView.Active.Map.Layers.Cast<FeatureLayer>().Select(l => (CIMTextSymbol)l.GetDefinition().LabelClasses[0].TextSymbol.Symbol).ToArray();
            // The first map layer is boxed with a background callout and no halo, and the second
            // has a halo of 2 and no callout.
            Assert.True(layers[0].Callout is CIMBackgroundCallout && layers[0].HaloSize == 0);
            Assert.True(layers[1].Callout is null && layers[1].HaloSize == 2);

            // A fresh copy and two clicks in one run check that a second click turns the labels
            // back off.
            Pro.Run(Pro.Data(), "select 1d_nwk_M01_L 2d_code_M01_R\nclick ValteZo_ButtonLabel\nclick ValteZo_ButtonLabel\n", "1d_nwk_M01_L.shp", "2d_code_M01_R.shp");
            Assert.DoesNotContain(MapView.Active.Map.Layers.Cast<FeatureLayer>(), l => l.IsLabelVisible);
        }

        [Fact]
        public void TuplotWritesTheInterfaceFileForTheSelection()
        {
            string dir = Pro.Data();
            string intFile = Path.Combine(dir, "M01.int");

            // An empty answer to the prompt writes no interface file.
            Pro.Run(dir, "click ValteZo_ButtonTuplot\n\n");
            Assert.False(File.Exists(intFile));

            // Giving the .tpc path and answering n writes the file with empty sections but adds no
            // plot layer.
            Assert.DoesNotContain("M01_PLOT_P |", Pro.Run(dir, $"click ValteZo_ButtonTuplot\n{dir}/M01.tpc\nn\nlayers\n"));
            Assert.Contains("[GEOMETRY]\n\n[/GEOMETRY]", File.ReadAllText(intFile));

            // Answering y adds the M01_PLOT_P layer, and the sections stay empty while nothing is
            // selected.
            Assert.Contains("M01_PLOT_P |", Pro.Run(dir, $"click ValteZo_ButtonTuplot\n{dir}/M01.tpc\ny\nlayers\n"));
            Assert.Contains("[GEOMETRY]\n\n[/GEOMETRY]", File.ReadAllText(intFile));
            Assert.Contains("[SELECTION]\n\n[/SELECTION]", File.ReadAllText(intFile));

            ((BasicFeatureLayer)MapView.Active.Map.Layers.Single()).Select(new QueryFilter { ObjectIDs = new long[] { 0, 2 } });
            // Selecting object ids 0 and 2 on the only layer updates the file without another run,
            // giving one point geometry line and the rows PT1 and PT3.
            Assert.Contains("[GEOMETRY]\npoint\n[/GEOMETRY]", File.ReadAllText(intFile));
            Assert.Contains("[SELECTION]\nPT1,Q,M01\nPT3,Q,M01\n[/SELECTION]", File.ReadAllText(intFile));
        }
    }
}
