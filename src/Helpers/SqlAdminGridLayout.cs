/*
 * Saves and restores a WPF DataGrid's column order, pixel widths and hidden state under a layout
 * key, through DataGridColumnLayoutStore. Each column is matched to its saved entry by a key from
 * ResolveColumnKey. The grid may also hold a one-pixel filler column that is kept at the last
 * display index. Save pins the filler before reading indexes and leaves it out, and Apply caps
 * restored indexes so they land before it. FreezeAutoWidthsToPixels separately turns auto or star
 * widths into fixed pixel widths taken from the rendered size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ColumnLayoutDto = WelneLia.Helpers.DataGridColumnLayoutStore.ColumnLayoutDto;

namespace WelneLia.Helpers
{
    /// <summary>Persists and restores SQL workspace grid column order and widths via <see cref="DataGridColumnLayoutStore"/>.</summary>
    internal static class SqlAdminGridLayout
    {
        /// <summary>
        /// IsFillerColumn compares against this key ignoring case, so the filler is found by key
        /// alone and not by its position or type.
        /// </summary>
        public const string FillerColumnKey = "@layout.filler";

        /// <summary>
        /// Built once and shared by every filler column; each cell renders only an empty Border.
        /// </summary>
        private static readonly DataTemplate FillerCellTemplate = CreateFillerCellTemplate();

        public static void Apply(DataGrid grid, string layoutKey)
        {
            // Apply changes nothing on a null grid, a blank key, a grid with no columns, or a
            // missing or empty saved layout.
            if (grid == null || string.IsNullOrWhiteSpace(layoutKey) || grid.Columns.Count == 0)
                return;

            var layout = DataGridColumnLayoutStore.LoadGrid(layoutKey);
            if (layout?.Columns == null || layout.Columns.Count == 0)
                return;

            // Columns that share a key take the first saved entry for it.
            var byKey = layout.Columns
                .Where(column => !string.IsNullOrWhiteSpace(column.Key))
                .GroupBy(column => column.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // This is the highest index a restored data column may take. With 5 columns including
            // the filler it is 5 - 2 = 3, leaving index 4 to the filler; without a filler it is 4.
            // Max(0, …) turns the -1 of a grid holding only the filler into 0.
            var lastDisplayIndex = Math.Max(0, grid.Columns.Count - (grid.Columns.Any(IsFillerColumn) ? 2 : 1));

            // Display indexes are set in saved order, so each move leaves the columns placed
            // before it where they are.
            var inSavedOrder = grid.Columns
                .OrderBy(column => byKey.TryGetValue(ResolveColumnKey(column), out var s) ? s.DisplayIndex : int.MaxValue)
                .ToList();
            // Columns without a saved entry were sorted last with int.MaxValue, and because
            // OrderBy is stable they keep their current relative order.
            foreach (var column in inSavedOrder)
            {
                // The filler's index is never set here, and columns with no saved entry keep
                // whatever position the earlier moves leave them in.
                if (IsFillerColumn(column) || !byKey.TryGetValue(ResolveColumnKey(column), out var saved))
                    continue;

                // A negative saved index is ignored, so the column keeps its place.
                if (saved.DisplayIndex >= 0)
                    column.DisplayIndex = Math.Min(saved.DisplayIndex, lastDisplayIndex);

                // Saved widths under 24 pixels, including 0, are not applied, so the column keeps
                // the width it already has.
                if (saved.Width >= 24)
                {
                    column.Width = new DataGridLength(saved.Width, DataGridLengthUnitType.Pixel);
                }

                // Only an explicit false hides a column; a null entry leaves visibility as it is
                // and does not show a column that starts hidden.
                if (saved.Visible.HasValue && saved.Visible.Value == false)
                    column.Visibility = Visibility.Collapsed;
            }

            // If the saved layout hid every data column, the first one is shown again so the grid
            // is never blank.
            EnsureAtLeastOneVisibleDataColumn(grid);
        }

        public static void Save(DataGrid grid, string layoutKey)
        {
            if (grid == null || string.IsNullOrWhiteSpace(layoutKey))
                return;

            if (grid.Columns.Count == 0)
                return;

            // With the filler pinned last, the data columns hold indexes 0 to count - 2, the same
            // range Apply caps to.
            PinFillerColumn(grid);

            // Fixed widths are stored as they are, while auto or star widths are stored as the
            // rendered width, never below MinWidth. Visible columns store null, and hidden or
            // collapsed ones store false.
            var columns = grid.Columns
                .Where(column => !IsFillerColumn(column))
                .Select(column => new ColumnLayoutDto
                {
                    Key = ResolveColumnKey(column),
                    DisplayIndex = column.DisplayIndex,
                    Width = column.Width.IsAbsolute
                        ? column.Width.Value
                        : Math.Max(column.MinWidth, column.ActualWidth),
                    Visible = column.Visibility == Visibility.Visible ? null : (bool?)false
                })
                .Where(column => !string.IsNullOrWhiteSpace(column.Key))
                .OrderBy(column => column.DisplayIndex)
                .ToList();

            // When only the filler exists, SaveGrid is not called.
            if (columns.Count == 0)
                return;

            DataGridColumnLayoutStore.SaveGrid(layoutKey, columns);
        }

        /// <summary>
        /// Adds a filler only when none exists, so repeated calls leave a single filler. Each call
        /// ends by moving it to the last display index.
        /// </summary>
        public static void EnsureFillerColumn(DataGrid grid)
        {
            if (grid == null)
                return;

            var existing = grid.Columns.FirstOrDefault(IsFillerColumn);
            if (existing == null)
            {
                existing = new DataGridTemplateColumn
                {
                    Header = string.Empty,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Pixel),
                    MinWidth = 1,
                    MaxWidth = 1,
                    CanUserReorder = false,
                    CanUserResize = false,
                    CanUserSort = false,
                    IsReadOnly = true,
                    CellTemplate = FillerCellTemplate
                };
                // The key is set before the column is added so IsFillerColumn already recognises
                // it.
                SetColumnKey(existing, FillerColumnKey);
                grid.Columns.Add(existing);
            }

            PinFillerColumn(grid);
        }

        /// <summary>
        /// Does nothing for a null grid or a grid without a filler. Otherwise the filler is moved
        /// to the last display index, and WPF shifts the other columns to make room.
        /// </summary>
        public static void PinFillerColumn(DataGrid grid)
        {
            var filler = grid?.Columns.FirstOrDefault(IsFillerColumn);
            if (filler == null || grid.Columns.Count == 0)
                return;

            var lastIndex = grid.Columns.Count - 1;
            if (filler.DisplayIndex != lastIndex)
                filler.DisplayIndex = lastIndex;
        }

        public static void FreezeAutoWidthsToPixels(DataGrid grid)
        {
            if (grid == null)
                return;

            foreach (var column in grid.Columns)
            {
                if (IsFillerColumn(column) || column.Width.IsAbsolute)
                    continue;

                var width = column.ActualWidth;
                // A column not yet measured has NaN or 0 width and gets 96 instead, or its
                // MinWidth when that is larger: a MinWidth of 20 gives 96 and a MinWidth of 120
                // gives 120.
                if (double.IsNaN(width) || width <= 0)
                    width = Math.Max(column.MinWidth, 96);

                column.Width = new DataGridLength(width, DataGridLengthUnitType.Pixel);
            }
        }

        public static bool IsFillerColumn(DataGridColumn column)
            => string.Equals(ResolveColumnKey(column), FillerColumnKey, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The key is taken from the first non-blank of these, trimmed: the attached key,
        /// SortMemberPath, the binding path, then a string header. For example, a column bound to
        /// "Name" with no attached key or sort path resolves to "Name". A header that is not a
        /// string is skipped. The last fallback uses the current display index, so such a column's
        /// key changes whenever it moves.
        /// </summary>
        public static string ResolveColumnKey(DataGridColumn column)
        {
            var attached = GetColumnKey(column);
            if (!string.IsNullOrWhiteSpace(attached))
                return attached.Trim();

            if (!string.IsNullOrWhiteSpace(column.SortMemberPath))
                return column.SortMemberPath.Trim();

            if (column is DataGridBoundColumn bound
                && bound.Binding is Binding binding
                && binding.Path != null
                && !string.IsNullOrWhiteSpace(binding.Path.Path))
            {
                return binding.Path.Path.Trim();
            }

            if (column.Header is string header && !string.IsNullOrWhiteSpace(header))
                return header.Trim();

            return $"Column{column.DisplayIndex}";
        }

        public static void SetColumnKey(DataGridColumn column, string key)
        {
            column.SetValue(DataGridColumnLayout.ColumnKeyProperty, key);
        }

        /// <summary>
        /// A value that is not a string reads as null, so ResolveColumnKey falls through to its
        /// next source.
        /// </summary>
        public static string GetColumnKey(DataGridColumn column)
            => column.GetValue(DataGridColumnLayout.ColumnKeyProperty) as string;

        /// <summary>
        /// The filler never counts as visible data and is never the column brought back.
        /// </summary>
        private static void EnsureAtLeastOneVisibleDataColumn(DataGrid grid)
        {
            if (grid.Columns.Any(column => column.Visibility == Visibility.Visible && !IsFillerColumn(column)))
                return;

            var first = grid.Columns.FirstOrDefault(column => !IsFillerColumn(column));
            if (first != null)
                first.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The template holds only an empty Border, so filler cells show nothing.
        /// </summary>
        private static DataTemplate CreateFillerCellTemplate()
        {
            var template = new DataTemplate();
            template.VisualTree = new FrameworkElementFactory(typeof(Border));
            return template;
        }
    }
}
