// Stand-in for ArcGIS Pro's desktop framework: the add-in's host (Config.daml, module, buttons), its project, dialogs on the console,
// geoprocessing tool dialogs that print their values, and the queued task that runs the work at once on the calling thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using ProjNet.CoordinateSystems;

namespace System.Windows
{
    public enum MessageBoxButton { OK, YesNo }
    public enum MessageBoxResult { OK, Yes, No }
}

namespace ArcGIS.Core.Events
{
    public class SubscriptionToken { }
}

namespace ArcGIS.Core.Geometry
{
    public class SpatialReference
    {
        public string Wkt { get; internal set; }
    }

    public static class SpatialReferenceBuilder
    {
        // Throws, as ArcGIS Pro does, when the WKT is missing or invalid.
        public static SpatialReference CreateSpatialReference(string wkt)
        {
            return new SpatialReference { Wkt = new CoordinateSystemFactory().CreateFromWkt(wkt).WKT };
        }
    }
}

namespace ArcGIS.Desktop.Framework
{
    public class AddInInfo
    {
        public string Name { get; internal set; }
        public string Version { get; internal set; }
    }

    // Reads the add-in's Config.daml from the running program's folder and creates its module and buttons by their DAML ids.
    public static class FrameworkApplication
    {
        private static XDocument daml;
        private static readonly Dictionary<string, object> plugIns = new Dictionary<string, object>();

        private static XDocument Daml => daml ?? (daml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml")));

        public static IReadOnlyList<AddInInfo> GetAddInInfos()
        {
            return Daml.Root.Elements().Where(e => e.Name.LocalName == "AddInInfo")
                .Select(e => new AddInInfo { Name = e.Elements().First(n => n.Name.LocalName == "Name").Value, Version = (string)e.Attribute("version") })
                .ToList();
        }

        public static Contracts.Module FindModule(string id) => (Contracts.Module)GetPlugIn(id);

        public static ICommand GetPlugInWrapper(string id) => (ICommand)GetPlugIn(id);

        private static object GetPlugIn(string id)
        {
            if (!plugIns.TryGetValue(id, out object plugIn))
            {
                XElement element = Daml.Descendants().First(e => (string)e.Attribute("id") == id);
                Assembly assembly = Assembly.Load(Path.GetFileNameWithoutExtension((string)Daml.Root.Attribute("defaultAssembly")));
                Type type = assembly.GetType($"{Daml.Root.Attribute("defaultNamespace")?.Value}.{element.Attribute("className")?.Value}", true);
                plugIns[id] = plugIn = Activator.CreateInstance(type, true);
            }
            return plugIn;
        }
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class Module
    {
        protected virtual bool CanUnload() => true;
    }

    public abstract class Button : ICommand
    {
        protected virtual void OnClick() { }

        /// <summary>
        /// Handlers are dropped and CanExecute is always true, so a DAML condition or a button's
        /// Enabled state, which ArcGIS applies, has no effect here.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => OnClick();
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    public static class MessageBox
    {
        public static System.Windows.MessageBoxResult Show(string messageText, string caption)
        {
            Console.WriteLine($"[{caption}] {messageText}");
            return System.Windows.MessageBoxResult.OK;
        }

        // Yes/No: the answer is the next input line, "y" for yes.
        public static System.Windows.MessageBoxResult Show(string messageText, string caption, System.Windows.MessageBoxButton button)
        {
            Show(messageText, caption);
            if (button == System.Windows.MessageBoxButton.OK)
            {
                return System.Windows.MessageBoxResult.OK;
            }
            // End of input, or any answer not starting with y, counts as No.
            return Console.ReadLine()?.Trim().ToLowerInvariant().StartsWith("y") == true ? System.Windows.MessageBoxResult.Yes : System.Windows.MessageBoxResult.No;
        }
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    public static class QueuedTask
    {
        public static Task Run(Action action) => Run(() => { action(); return true; });

        public static Task Run(Func<Task> function)
        {
            try
            {
                return function();
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        public static Task<T> Run<T>(Func<T> function)
        {
            try
            {
                return Task.FromResult(function());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
    }
}

namespace ArcGIS.Desktop.Core
{
    public class Item
    {
        public string Name { get; internal set; }
        public string Path { get; internal set; }
    }

    public class Project
    {
        /// <summary>
        /// Every project starts with only the ArcGIS Colors style, not the maps, styles and other
        /// items of an opened .aprx.
        /// </summary>
        private readonly List<Item> items = new List<Item> { StyleProjectItem.ArcGISColors() };

        public static Project Current { get; private set; }
        public string URI { get; private set; }

        public IEnumerable<T> GetItems<T>() where T : Item => items.OfType<T>();

        // Opens the project with one map, active in its map view.
        public static Task<Project> OpenAsync(string path)
        {
            // The .aprx file is not read: only its full path is kept, and one new empty map
            // becomes the active view.
            Current = new Project { URI = System.IO.Path.GetFullPath(path) };
            MapView.Active = new MapView(new Map());
            return Task.FromResult(Current);
        }
    }
}

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public static class Geoprocessing
    {
        public static IReadOnlyList<string> MakeValueArray(params object[] values)
        {
            return values.Select(v => v switch
            {
                null => "",
                bool b => b ? "true" : "false",
                Layer layer => layer.Name,
                ArcGIS.Core.Geometry.SpatialReference sr => sr.Wkt,
                _ => Convert.ToString(v),
            }).ToList();
        }

        public static void OpenToolDialog(string toolPath, IEnumerable<string> values)
        {
            Console.WriteLine($"{toolPath}({string.Join(", ", values.Select(v => $"\"{v}\""))})");
        }
    }
}

namespace ArcGIS.Desktop.Catalog
{
    public static class ItemFilters
    {
        public const string Files_All = "esri_browseDialogFilters_browseFiles";
    }

    // Prints its title and reads a line of paths, separated by ';'; an empty line cancels.
    public class OpenItemDialog
    {
        public string Title { get; set; }
        public string InitialLocation { get; set; }
        public bool MultiSelect { get; set; }
        public string Filter { get; set; }
        public IEnumerable<Item> Items { get; private set; } = new List<Item>();

        public bool? ShowDialog()
        {
            Console.WriteLine(Title);
            // Filter and InitialLocation are ignored, and paths are taken as typed, even when no
            // such file exists.
            string[] paths = (Console.ReadLine() ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Items = paths.Take(MultiSelect ? paths.Length : 1).Select(p => new Item { Name = Path.GetFileName(p), Path = Path.GetFullPath(p) }).ToList();
            return paths.Length > 0;
        }
    }
}
