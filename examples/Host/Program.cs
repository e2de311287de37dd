// The example host: plays ArcGIS Pro's part for the ValteZo add-in, on the console.
// dotnet run --project examples/Host -- <project.aprx> [<file.shp> | <file.gpkg>/<table>] ...
// then lines: select <layer> ..., pick <layer> <objectid> ..., click <DAML id>, layers, quit
using System;
using System.IO;
using System.Linq;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;

public static class Program
{
    /// <summary>
    /// Reads the project path, then one layer source per argument, then runs commands line by line
    /// until input ends or quit is read.
    /// </summary>
    public static void Main(string[] args)
    {
        // Must come before the layer loop, because opening the project sets MapView.Active, which
        // that loop adds to.
        Project.OpenAsync(args[0]).Wait();
        foreach (string data in args.Skip(1))
        {
            // Uri needs an absolute path, so relative arguments are resolved first; a failure here
            // ends the program, since it is outside the command loop's catch.
            LayerFactory.Instance.CreateLayer(new Uri(Path.GetFullPath(data)), MapView.Active.Map);
        }
        // The module is created on its first lookup; an unknown id throws here and stops the host
        // before any command runs.
        Console.WriteLine($"Loaded add-in module ValteZo_Module: {FrameworkApplication.FindModule("ValteZo_Module").GetType().Name}");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A blank line yields no words, so FirstOrDefault gives null and the case null branch
            // skips it.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "select":
                        MapView.Active.SelectLayers(words.Skip(1).Select(Find).ToList());
                        break;
                    case "pick":
                        ((BasicFeatureLayer)Find(words[1])).Select(new QueryFilter { ObjectIDs = words.Skip(2).Select(long.Parse).ToList() });
                        break;
                    case "click":
                        FrameworkApplication.GetPlugInWrapper(words[1]).Execute(null);
                        break;
                    case "layers":
                        MapView.Active.Map.Layers.OfType<FeatureLayer>().ToList().ForEach(l => Console.WriteLine(Describe(l)));
                        break;
                    case "quit":
                        return;
                    case null:
                        break;
                    default:
                        Console.WriteLine($"Unknown command: {words[0]}");
                        break;
                }
            }
            catch (Exception e)
            {
                // The loop goes on after any failing command.
                Console.WriteLine($"Error: {e.Message}");
            }
        }
    }

    private static Layer Find(string name)
    {
        // The match is exact and case-sensitive, and the first of several layers with the same
        // name wins.
        return MapView.Active.Map.Layers.FirstOrDefault(l => l.Name == name) ?? throw new ArgumentException($"no layer {name}");
    }

    // name | geometry | data source | renderer (type, field: values) | labels
    private static string Describe(FeatureLayer layer)
    {
        Table table = layer.GetTable();
        CIMFeatureLayer definition = layer.GetDefinition();
        string renderer = definition.Renderer.GetType().Name;
        if (definition.Renderer is CIMUniqueValueRenderer unique)
        {
            // Each class shows its first value set, so classes A and B of field TYPE read TYPE: A,
            // B.
            var values = unique.Groups.SelectMany(g => g.Classes).Select(c => string.Join(",", c.Values[0].FieldValues));
            renderer += $" {string.Join(",", unique.Fields)}: {string.Join(", ", values)}";
        }
        // Only the first label class is shown.
        string labels = layer.IsLabelVisible ? $"labels on: {definition.LabelClasses[0].Expression}" : "labels off";
        return $"{layer.Name} | {layer.ShapeType} | {table.GetDatastore().GetConnectionString()} {table.GetName()} | {renderer} | {labels}";
    }
}
