using ArcGIS.Desktop.Mapping;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ValteZo
{
    // A label file's settings, from lines "Command == Value ! comment": Attributes (positions, 1 being the layer's
    // first attribute), Buffer and Box (ON or OFF).
    public class LabelProperty
    {
        public bool buffer = false;
        public bool box = false;
        private List<int> attributes = new List<int> { 1 };

        public void ParseTextFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(filePath))
            {
                string[] commandValue = ArcNorrovexLibrary.StripCommand(line);
                string command = commandValue[0].ToLower();
                string value = commandValue[1];

                if (command == "attributes")
                {
                    attributes = value.Split(',').Select(a => int.TryParse(a, out int n) ? n : 0).ToList();
                }
                else if (command == "buffer")
                {
                    buffer = value.Equals("ON", StringComparison.OrdinalIgnoreCase);
                }
                else if (command == "box")
                {
                    box = value.Equals("ON", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        // The override file's settings replace the label file's.
        public void ApplyOverride(string filePath)
        {
            ParseTextFile(filePath);
        }

        // One attribute per line; attribute 1 is the field after the object id and shape.
        public async Task<string> GetPythonExpression(FeatureLayer layer)
        {
            List<string> fields = await ArcNorrovexLibrary.GetFieldNames(layer);
            IEnumerable<string> labels = attributes.Where(a => a > 0 && a + 1 < fields.Count).Select(a => $"[{fields[a + 1]}]");
            return string.Join(" + '\\n' + ", labels);
        }
    }
}
