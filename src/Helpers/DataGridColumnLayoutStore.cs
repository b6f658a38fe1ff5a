/*
 * Remembers each data grid's column order, width and hidden columns in one JSON file under
 * AppPaths.DataFolder, keyed by a layout key that matches regardless of case. LoadGrid and
 * SaveGrid both reread the whole file under the Gate lock. SaveGrid writes the whole file back
 * with only its one grid replaced, so saves for different keys within the process keep each
 * other's entries. Read and write failures are swallowed: a missing or unreadable file loads as
 * empty, and a failed write leaves the layout unsaved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace WelneLia.Helpers
{
    /// <summary>
    /// Persists DataGrid column order, visibility, and width per stable layout key.
    /// </summary>
    internal static class DataGridColumnLayoutStore
    {
        private const string FileName = "data-grid-column-layouts.json";
        /// <summary>
        /// Guards the read-modify-write of the shared file, and only orders callers inside this
        /// process.
        /// </summary>
        private static readonly object Gate = new object();

        public static GridLayoutDto LoadGrid(string layoutKey)
        {
            if (string.IsNullOrWhiteSpace(layoutKey))
                return null;

            lock (Gate)
            {
                var file = LoadFile();
                // Returns the DTO freshly deserialized on this call, so a caller's edits to it do
                // not reach the file unless passed back through SaveGrid.
                return file.Grids.TryGetValue(layoutKey, out var grid) ? grid : null;
            }
        }

        public static void SaveGrid(string layoutKey, IEnumerable<ColumnLayoutDto> columns)
        {
            if (string.IsNullOrWhiteSpace(layoutKey) || columns == null)
                return;

            // Columns that are null or have a blank key are dropped, and the rest are sorted by
            // DisplayIndex and copied. The stored list is therefore in on-screen order even if the
            // caller passed it unsorted.
            var ordered = columns
                .Where(column => !string.IsNullOrWhiteSpace(column?.Key))
                .OrderBy(column => column.DisplayIndex)
                .Select(column => new ColumnLayoutDto
                {
                    Key = column.Key,
                    DisplayIndex = column.DisplayIndex,
                    Width = column.Width,
                    Visible = column.Visible == false ? false : (bool?)null
                })
                .ToList();

            // If no usable column remains, nothing is written and any earlier layout for the key
            // stays as it was.
            if (ordered.Count == 0)
                return;

            lock (Gate)
            {
                var file = LoadFile();
                file.Grids[layoutKey] = new GridLayoutDto { Columns = ordered };
                SaveFile(file);
            }
        }

        private static LayoutFileDto LoadFile()
        {
            try
            {
                var path = GetPath();
                if (!File.Exists(path))
                    return new LayoutFileDto();

                using (var stream = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LayoutFileDto));
                    // If the JSON has no grids member, the serializer leaves Grids null, the
                    // foreach below throws, and the catch returns an empty file.
                    var read = serializer.ReadObject(stream) as LayoutFileDto ?? new LayoutFileDto();
                    // The serializer skips the initializer, so the entries are copied into a
                    // dictionary that ignores case.
                    var file = new LayoutFileDto();
                    foreach (var entry in read.Grids)
                        file.Grids[entry.Key] = entry.Value;
                    return file;
                }
            }
            catch { return new LayoutFileDto(); }
        }

        private static void SaveFile(LayoutFileDto dto)
        {
            try
            {
                var path = GetPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppPaths.DataFolder);
                // File.Create truncates any existing file, so the whole set of grids is rewritten
                // on each save.
                using (var stream = File.Create(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LayoutFileDto));
                    serializer.WriteObject(stream, dto ?? new LayoutFileDto());
                }
            }
            catch { }
        }

        private static string GetPath()
        {
            return Path.Combine(AppPaths.DataFolder, FileName);
        }

        [DataContract]
        private sealed class LayoutFileDto
        {
            /// <summary>
            /// Set to OrdinalIgnoreCase here and again by LoadFile, so layout keys match
            /// case-insensitively.
            /// </summary>
            [DataMember(Name = "grids")]
            public Dictionary<string, GridLayoutDto> Grids { get; set; } =
                new Dictionary<string, GridLayoutDto>(StringComparer.OrdinalIgnoreCase);
        }

        [DataContract]
        internal sealed class GridLayoutDto
        {
            [DataMember(Name = "columns")]
            public List<ColumnLayoutDto> Columns { get; set; } = new List<ColumnLayoutDto>();
        }

        [DataContract]
        internal sealed class ColumnLayoutDto
        {
            [DataMember(Name = "key")]
            public string Key { get; set; }

            [DataMember(Name = "displayIndex")]
            public int DisplayIndex { get; set; }

            [DataMember(Name = "width")]
            public double Width { get; set; } = -1;

            [DataMember(Name = "visible", EmitDefaultValue = false)]
            public bool? Visible { get; set; }
        }
    }
}
