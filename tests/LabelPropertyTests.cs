/*
 * Builds label settings from a label file and an override file against a real layer, then checks
 * the label expression and flags, and repeats this with no files at all.
 */
using System.IO;
using System.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Xunit;

namespace ValteZo.Tests
{
    public class LabelPropertyTests
    {
        [Fact]
        public async Task OverrideAndAttributePositionsShapeTheLabel()
        {
            string dir = Pro.Data();
            Pro.Run(dir, "", "2d_bc_M01_L.shp");
            var layer = (FeatureLayer)MapView.Active.Map.Layers[0];
            string labelFile = Path.Combine(dir, "2d_bc_L.txt");
            string overrideFile = Path.Combine(dir, "override.txt");
            File.WriteAllText(labelFile, "Attributes == 3, 1, 7 ! 7 is past the last field\nBuffer == ON\nBox == ON\n");
            File.WriteAllText(overrideFile, "Box == OFF ! replaces the label file's\n! Buffer == OFF\n");

            var prop = new LabelProperty();
            prop.ParseTextFile(labelFile);
            prop.ApplyOverride(overrideFile);

            // Positions 3 and 1 give Name and Type in that order and 7 is dropped; the override's
            // Box OFF wins, while its commented-out Buffer line changes nothing.
            Assert.Equal("[Name] + '\\n' + [Type]", await prop.GetPythonExpression(layer));
            Assert.True(prop.buffer);
            Assert.False(prop.box);

            var noFiles = new LabelProperty();
            noFiles.ParseTextFile("");
            noFiles.ApplyOverride(Path.Combine(dir, "missing.txt"));

            // An empty path and a missing file leave the defaults of attribute 1 only, with both
            // flags off.
            Assert.Equal("[Type]", await noFiles.GetPythonExpression(layer));
            Assert.False(noFiles.buffer || noFiles.box);
        }
    }
}
