// Stand-in for ArcGIS Pro's data access (ArcGIS.Core.Data): tables of real shapefiles and GeoPackage tables, read whole.
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Core.CIM;
using Microsoft.Data.Sqlite;
using NetTopologySuite.IO.Esri;

namespace ArcGIS.Core.Data
{
    public enum FileSystemDatastoreType { Shapefile }

    public class FileSystemConnectionPath
    {
        public FileSystemConnectionPath(Uri path, FileSystemDatastoreType type)
        {
            Path = path;
            Type = type;
        }

        public Uri Path { get; }
        public FileSystemDatastoreType Type { get; }
    }

    public class Datastore
    {
        private readonly string connectionString;
        private readonly object connector;

        internal Datastore(string connectionString, object connector)
        {
            this.connectionString = connectionString;
            this.connector = connector;
        }

        public string GetConnectionString() => connectionString;
        public object GetConnector() => connector;
    }

    public class FileSystemDatastore : Datastore
    {
        private readonly string folder;

        public FileSystemDatastore(FileSystemConnectionPath path) : base("DATABASE=" + path.Path.LocalPath, path)
        {
            folder = path.Path.LocalPath;
        }

        public T OpenDataset<T>(string name) where T : Table
        {
            return (T)(Table)FeatureClass.FromShapefile(System.IO.Path.Combine(folder, name + ".shp"));
        }
    }

    public class Field
    {
        public string Name { get; internal set; }
    }

    public class TableDefinition
    {
        private readonly IReadOnlyList<Field> fields;

        internal TableDefinition(IEnumerable<string> names) => fields = names.Select(n => new Field { Name = n }).ToList();

        public IReadOnlyList<Field> GetFields() => fields;
    }

    public class QueryFilter
    {
        public IReadOnlyList<long> ObjectIDs { get; set; }
    }

    public class Selection
    {
        private readonly IReadOnlyList<long> ids;

        internal Selection(IReadOnlyList<long> ids) => this.ids = ids;

        public IReadOnlyList<long> GetObjectIDs() => ids;
    }

    public class Row : IDisposable
    {
        private readonly Table table;
        private readonly object[] values;

        internal Row(Table table, object[] values)
        {
            this.table = table;
            this.values = values;
        }

        public object this[string fieldName] => values[table.IndexOf(fieldName)];
        /// <summary>
        /// The first value is taken as the object id, rather than a named object id field as in
        /// ArcGIS.
        /// </summary>
        public long GetObjectID() => Convert.ToInt64(values[0]);
        /// <summary>
        /// Disposing does nothing here, because rows are held in memory.
        /// </summary>
        public void Dispose() { }
    }

    public class Feature : Row
    {
        internal Feature(Table table, object[] values) : base(table, values) { }
    }

    public class RowCursor : IDisposable
    {
        private readonly IEnumerator<Row> rows;

        internal RowCursor(IEnumerable<Row> rows) => this.rows = rows.GetEnumerator();

        public Row Current => rows.Current;
        public bool MoveNext() => rows.MoveNext();
        public void Dispose() => rows.Dispose();
    }

    public class Table
    {
        private readonly string name;
        private readonly Datastore datastore;
        private readonly List<string> fields;
        internal readonly List<Row> rows = new List<Row>();

        internal Table(string name, Datastore datastore, List<string> fields)
        {
            this.name = name;
            this.datastore = datastore;
            this.fields = fields;
        }

        public string GetName() => name;
        public Datastore GetDatastore() => datastore;
        public TableDefinition GetDefinition() => new TableDefinition(fields);
        internal int IndexOf(string field) => fields.FindIndex(f => string.Equals(f, field, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// useRecyclingCursor is ignored: each row is its own object, where an ArcGIS recycling
        /// cursor reuses one; a null filter or an empty id list gives every row.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter, bool useRecyclingCursor)
        {
            var ids = queryFilter?.ObjectIDs;
            return new RowCursor(rows.Where(r => ids == null || ids.Count == 0 || ids.Contains(r.GetObjectID())));
        }
    }

    public class FeatureClass : Table
    {
        internal FeatureClass(string name, Datastore datastore, List<string> fields, esriGeometryType shapeType) : base(name, datastore, fields)
        {
            ShapeType = shapeType;
        }

        internal esriGeometryType ShapeType { get; }

        private static esriGeometryType GeometryType(string name)
        {
            name = name.ToUpperInvariant();
            // Matching by substring turns multipoint data into point, whereas ArcGIS keeps
            // multipoint as its own type; names that match nothing give esriGeometryNull.
            return name.Contains("POINT") ? esriGeometryType.esriGeometryPoint
                : name.Contains("LINE") ? esriGeometryType.esriGeometryPolyline
                : name.Contains("POLYGON") ? esriGeometryType.esriGeometryPolygon
                : esriGeometryType.esriGeometryNull;
        }

        // Fields: object id (FID, from 0), shape, then the .dbf's fields in order.
        internal static FeatureClass FromShapefile(string shpPath)
        {
            string folder = System.IO.Path.GetDirectoryName(shpPath);
            var datastore = new FileSystemDatastore(new FileSystemConnectionPath(new Uri(folder), FileSystemDatastoreType.Shapefile));
            using (var reader = Shapefile.OpenRead(shpPath))
            {
                var fields = new List<string> { "FID", "Shape" };
                fields.AddRange(reader.Fields.Select(f => f.Name));
                var fc = new FeatureClass(System.IO.Path.GetFileNameWithoutExtension(shpPath), datastore, fields, GeometryType(reader.ShapeType.ToString()));
                while (reader.Read())
                {
                    var values = new List<object> { (long)fc.rows.Count, reader.Geometry };
                    values.AddRange(reader.Fields.Select(f => f.Value));
                    fc.rows.Add(new Feature(fc, values.ToArray()));
                }
                return fc;
            }
        }

        // Fields: the table's own columns (fid, geometry, then the rest), read through SQLite.
        internal static FeatureClass FromGeoPackage(string gpkgPath, string table)
        {
            using (var connection = new SqliteConnection($"Data Source={gpkgPath};Mode=ReadOnly"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT geometry_type_name FROM gpkg_geometry_columns WHERE table_name = $table";
                command.Parameters.AddWithValue("$table", table);
                var geometry = GeometryType(Convert.ToString(command.ExecuteScalar()));
                command.CommandText = $"SELECT * FROM \"{table}\" ORDER BY 1";
                using (var reader = command.ExecuteReader())
                {
                    var fields = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    var fc = new FeatureClass(table, new Datastore($"DATABASE={gpkgPath};", null), fields, geometry);
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        fc.rows.Add(new Feature(fc, values));
                    }
                    return fc;
                }
            }
        }
    }
}
