/*
 * Turns one data-grid row into a detail view model in which each column becomes a field item with
 * a short preview, a full body text and, for structured values, child items. Byte arrays expand
 * into one child per byte. Text that parses as a JSON array or object is deserialized with
 * JavaScriptSerializer and expanded recursively: object members re-enter CreateField, and array
 * elements go through CreateChildItem. Long or multi-line plain text gets a truncated preview and
 * is flagged as structured so its full text can be shown separately.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;
using WelneLia.ViewModels;

namespace WelneLia.Helpers
{
    internal static class SqlAdminRowDetailFormatter
    {
        /// <summary>
        /// Preview cut-off in characters; longer text, or text with any line break, counts as long.
        /// </summary>
        private const int PreviewMaxLength = 96;

        /// <summary>
        /// A null row view or row gives an empty model with index 0. Otherwise there is one field
        /// per column in table order, and the index shown is 1-based, so rowIndex 0 becomes 1.
        /// </summary>
        public static SqlAdminRowDetailViewModel Build(DataRowView rowView, int rowIndex)
        {
            if (rowView?.Row == null)
                return new SqlAdminRowDetailViewModel(string.Empty, 0, Array.Empty<SqlAdminRowDetailFieldItem>());

            var fields = new List<SqlAdminRowDetailFieldItem>();
            foreach (DataColumn column in rowView.Row.Table.Columns)
            {
                var raw = rowView.Row[column];
                fields.Add(CreateField(column.ColumnName, raw));
            }

            return new SqlAdminRowDetailViewModel(rowView.Row.Table.TableName, rowIndex + 1, fields);
        }

        /// <summary>
        /// Checks run in order: null or DBNull, byte array, parsed JSON array or object, blank text,
        /// JSON text, then plain text; a byte array or parsed value must be caught before
        /// Convert.ToString turns it into a type name.
        /// </summary>
        private static SqlAdminRowDetailFieldItem CreateField(string name, object value)
        {
            // DataRow stores SQL NULL as DBNull, so it gets the same localized null placeholder as
            // a null reference, with an empty body.
            if (value == null || value == DBNull.Value)
            {
                return new SqlAdminRowDetailFieldItem(
                    name,
                    Loc.Get("SqlAdmin.Detail.Null"),
                    string.Empty,
                    isStructured: false,
                    children: Array.Empty<SqlAdminRowDetailFieldItem>());
            }

            if (value is byte[] bytes)
                return CreateByteArrayField(name, bytes);

            // Already-parsed arrays and dictionaries reach this point when CreateField is
            // re-entered for the members of a JSON object.
            if (value is object[] || value is IDictionary)
                return CreateChildItem(name, value);

            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            // Blank or whitespace-only text gets an empty preview and body rather than the null
            // placeholder.
            if (string.IsNullOrWhiteSpace(text))
            {
                return new SqlAdminRowDetailFieldItem(
                    name,
                    string.Empty,
                    string.Empty,
                    isStructured: false,
                    children: Array.Empty<SqlAdminRowDetailFieldItem>());
            }

            // Text starting with [ or { is tried as JSON; if parsing fails, it falls through to
            // the plain-text path below.
            if (TryBuildStructuredField(name, text, out var structured))
                return structured;

            // Example: a 120-character single-line value is long, so the preview keeps the first
            // 96 characters plus an ellipsis and the body keeps all 120. A 2-character value
            // containing a newline is also long, but Truncate returns it whole.
            bool isLong = text.Length > PreviewMaxLength || text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0;
            return new SqlAdminRowDetailFieldItem(
                name,
                isLong ? Truncate(text) : text,
                text,
                isStructured: isLong,
                children: Array.Empty<SqlAdminRowDetailFieldItem>());
        }

        /// <summary>
        /// An empty array gets a zero-count preview, an empty body and no children. Otherwise each
        /// byte becomes one child, and the body lists every byte.
        /// </summary>
        private static SqlAdminRowDetailFieldItem CreateByteArrayField(string name, byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return new SqlAdminRowDetailFieldItem(
                    name,
                    Loc.Format("SqlAdmin.Detail.ByteArrayPreview", 0),
                    string.Empty,
                    isStructured: false,
                    children: Array.Empty<SqlAdminRowDetailFieldItem>());
            }

            var children = new List<SqlAdminRowDetailFieldItem>(bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
                children.Add(CreateByteChildItem(i, bytes[i]));

            return new SqlAdminRowDetailFieldItem(
                name,
                Loc.Format("SqlAdmin.Detail.ByteArrayPreview", bytes.Length),
                BuildByteArrayBody(bytes),
                isStructured: true,
                children: children);
        }

        private static SqlAdminRowDetailFieldItem CreateByteChildItem(int index, byte value)
        {
            var name = Loc.Format("SqlAdmin.Detail.ArrayItem", index);
            var formatted = FormatByteValue(value);
            return new SqlAdminRowDetailFieldItem(name, formatted, formatted, isStructured: false, children: Array.Empty<SqlAdminRowDetailFieldItem>());
        }

        private static string FormatByteValue(byte value)
        {
            // Example: 255 formats as "255 (0xFF)", the decimal value followed by two-digit
            // uppercase hex.
            return string.Format(CultureInfo.InvariantCulture, "{0} (0x{1:X2})", value, value);
        }

        /// <summary>
        /// Example: bytes {1, 16} give the lines "[0] 1 (0x01)" and "[1] 16 (0x10)", joined by a
        /// newline with none after the last line.
        /// </summary>
        private static string BuildByteArrayBody(byte[] bytes)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                    builder.AppendLine();
                builder.Append('[').Append(i).Append("] ");
                builder.Append(FormatByteValue(bytes[i]));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Only the first non-space character decides which parser is tried. Trimmed text shorter
        /// than two characters, such as a lone "[", is never parsed.
        /// </summary>
        private static bool TryBuildStructuredField(string name, string text, out SqlAdminRowDetailFieldItem field)
        {
            field = null;
            var trimmed = text.Trim();
            if (trimmed.Length < 2)
                return false;

            if (trimmed[0] == '[')
                return TryBuildArrayField(name, trimmed, out field);

            if (trimmed[0] == '{')
                return TryBuildObjectField(name, trimmed, out field);

            return false;
        }

        private static bool TryBuildArrayField(string name, string text, out SqlAdminRowDetailFieldItem field)
        {
            field = null;
            try
            {
                // MaxJsonLength is raised to int.MaxValue so large cell values are not rejected by
                // the serializer's default length limit.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // A result that is not an array returns false, so the caller shows the value as
                // plain text.
                if (!(serializer.DeserializeObject(text) is object[] items))
                    return false;

                var children = new List<SqlAdminRowDetailFieldItem>(items.Length);
                // Elements are named by index, and CreateChildItem recurses into nested arrays and
                // objects.
                for (int i = 0; i < items.Length; i++)
                    children.Add(CreateChildItem(i, items[i]));

                field = new SqlAdminRowDetailFieldItem(
                    name,
                    Loc.Format("SqlAdmin.Detail.ArrayPreview", items.Length),
                    BuildArrayBody(items),
                    isStructured: true,
                    children: children);
                return true;
            }
            catch
            {
                // Any parse error, including malformed JSON, returns false and leaves the value to
                // the plain-text path.
                return false;
            }
        }

        private static bool TryBuildObjectField(string name, string text, out SqlAdminRowDetailFieldItem field)
        {
            field = null;
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // JavaScriptSerializer returns JSON objects as dictionaries, which this check
                // depends on.
                if (!(serializer.DeserializeObject(text) is IDictionary dictionary))
                    return false;

                var children = new List<SqlAdminRowDetailFieldItem>();
                // Object members go through CreateField, so nested arrays and objects, and a
                // string that itself holds JSON, are expanded again.
                foreach (DictionaryEntry entry in dictionary)
                {
                    var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? "?";
                    children.Add(CreateField(key, entry.Value));
                }

                field = new SqlAdminRowDetailFieldItem(
                    name,
                    Loc.Format("SqlAdmin.Detail.ObjectPreview", children.Count),
                    BuildObjectBody(dictionary),
                    isStructured: true,
                    children: children);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Array elements are labelled with the localized item text formatted with their index, so
        /// element 2 gets the ArrayItem text for 2.
        /// </summary>
        private static SqlAdminRowDetailFieldItem CreateChildItem(int index, object value)
            => CreateChildItem(Loc.Format("SqlAdmin.Detail.ArrayItem", index), value);

        /// <summary>
        /// Handles values that are already deserialized. Arrays recurse here, dictionary members go
        /// back through CreateField, and any other value is converted to text with the same
        /// long-text rule as CreateField. A plain string element is not re-parsed as JSON here.
        /// </summary>
        private static SqlAdminRowDetailFieldItem CreateChildItem(string name, object value)
        {
            // JSON null deserializes to a null reference and shows the localized null placeholder.
            if (value == null)
            {
                return new SqlAdminRowDetailFieldItem(
                    name,
                    Loc.Get("SqlAdmin.Detail.Null"),
                    string.Empty,
                    isStructured: false,
                    children: Array.Empty<SqlAdminRowDetailFieldItem>());
            }

            if (value is object[] array)
            {
                var children = new List<SqlAdminRowDetailFieldItem>(array.Length);
                for (int i = 0; i < array.Length; i++)
                    children.Add(CreateChildItem(i, array[i]));

                return new SqlAdminRowDetailFieldItem(
                    name,
                    Loc.Format("SqlAdmin.Detail.ArrayPreview", array.Length),
                    BuildArrayBody(array),
                    isStructured: true,
                    children: children);
            }

            if (value is IDictionary dictionary)
            {
                var children = new List<SqlAdminRowDetailFieldItem>();
                foreach (DictionaryEntry entry in dictionary)
                {
                    var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? "?";
                    children.Add(CreateField(key, entry.Value));
                }

                return new SqlAdminRowDetailFieldItem(
                    name,
                    Loc.Format("SqlAdmin.Detail.ObjectPreview", children.Count),
                    BuildObjectBody(dictionary),
                    isStructured: true,
                    children: children);
            }

            // Numbers and booleans from JSON are formatted with the invariant culture, so 1.5
            // stays "1.5" whatever the UI language.
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            bool isLong = text.Length > PreviewMaxLength || text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0;
            return new SqlAdminRowDetailFieldItem(
                name,
                isLong ? Truncate(text) : text,
                text,
                isStructured: isLong,
                children: Array.Empty<SqlAdminRowDetailFieldItem>());
        }

        /// <summary>
        /// The body shows one line per top-level element only. A nested array or object appears
        /// just as its count preview, and the full nesting is left to the child items.
        /// </summary>
        private static string BuildArrayBody(object[] items)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < items.Length; i++)
            {
                if (i > 0)
                    builder.AppendLine();
                builder.Append('[').Append(i).Append("] ");
                builder.Append(FormatInlineValue(items[i]));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Lists members as "key: value" lines in the dictionary's enumeration order, summarizing
        /// nested values the same way as BuildArrayBody.
        /// </summary>
        private static string BuildObjectBody(IDictionary dictionary)
        {
            var builder = new StringBuilder();
            bool first = true;
            foreach (DictionaryEntry entry in dictionary)
            {
                if (!first)
                    builder.AppendLine();
                first = false;
                var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? "?";
                builder.Append(key).Append(": ");
                builder.Append(FormatInlineValue(entry.Value));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Nested counts use the array length or the dictionary entry count, matching the previews
        /// shown on the child items.
        /// </summary>
        private static string FormatInlineValue(object value)
        {
            if (value == null)
                return Loc.Get("SqlAdmin.Detail.Null");
            if (value is object[] array)
                return Loc.Format("SqlAdmin.Detail.ArrayPreview", array.Length);
            if (value is IDictionary dict)
                return Loc.Format("SqlAdmin.Detail.ObjectPreview", dict.Count);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Example: a 100-character string becomes its first 96 characters plus "…", 97 characters
        /// in all. Strings of up to 96 characters, even multi-line ones, come back unchanged.
        /// </summary>
        private static string Truncate(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= PreviewMaxLength)
                return text;
            return text.Substring(0, PreviewMaxLength) + "…";
        }
    }
}
