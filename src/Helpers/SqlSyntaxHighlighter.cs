/*
 * Colors SQL text by clearing a WPF InlineCollection and refilling it with Runs. One brush is used
 * for keywords, one for string and numeric literals, and one for everything else. Apply scans left
 * to right, and at each position it tries readers in a fixed order: whitespace, -- line comment,
 * quoted literal, number, multi-word keyword, identifier, and finally a single character. Each
 * reader either consumes text and advances the shared index or reports no match, so the loop
 * always moves forward. Keyword matching ignores case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Documents;
using System.Windows.Media;

namespace WelneLia.Helpers
{
    internal static class SqlSyntaxHighlighter
    {
        /// <summary>
        /// Single-word keywords, compared without regard to case; aggregate names such as COUNT and
        /// MAX are colored as keywords too.
        /// </summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "NULL", "AS", "ON",
            "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "CROSS", "FULL", "NATURAL",
            "GROUP", "BY", "HAVING", "ORDER", "LIMIT", "OFFSET", "ASC", "DESC",
            "DISTINCT", "ALL", "UNION", "INTERSECT", "EXCEPT",
            "INSERT", "INTO", "VALUES", "UPDATE", "SET", "DELETE",
            "CREATE", "TABLE", "INDEX", "DROP", "ALTER", "ADD", "COLUMN",
            "PRIMARY", "KEY", "FOREIGN", "REFERENCES", "DEFAULT", "UNIQUE", "CHECK",
            "IF", "EXISTS", "REPLACE", "VACUUM", "ANALYZE", "PRAGMA",
            "WITH", "RECURSIVE", "CASE", "WHEN", "THEN", "ELSE", "END",
            "BETWEEN", "LIKE", "GLOB", "MATCH", "REGEXP", "COLLATE",
            "AUTOINCREMENT", "WITHOUT", "ROWID", "BEGIN", "COMMIT", "ROLLBACK",
            "TRANSACTION", "ATTACH", "DETACH", "VIEW", "TRIGGER",
            "COUNT", "SUM", "AVG", "MIN", "MAX", "EXPLAIN"
        };

        /// <summary>
        /// A phrase matches only with exactly one space between its words. Every word here is also
        /// in Keywords, so a match mostly differs by painting the whole phrase, space included, as
        /// a single keyword run.
        /// </summary>
        private static readonly string[] MultiWordKeywords =
        {
            "LEFT OUTER JOIN", "RIGHT OUTER JOIN", "FULL OUTER JOIN",
            "INNER JOIN", "CROSS JOIN", "NATURAL JOIN",
            "LEFT JOIN", "RIGHT JOIN", "OUTER JOIN",
            "INSERT INTO", "DELETE FROM", "ORDER BY", "GROUP BY", "UNION ALL"
        };

        public static void Apply(
            InlineCollection inlines,
            string text,
            Brush keywordBrush,
            Brush valueBrush,
            Brush textBrush)
        {
            // Inlines are cleared first, so null or empty text leaves the collection empty.
            inlines.Clear();
            if (string.IsNullOrEmpty(text))
                return;

            int index = 0;
            while (index < text.Length)
            {
                // Whitespace, line breaks included, becomes its own run so the text's layout is
                // preserved.
                if (TryReadWhitespace(text, ref index, out var whitespace))
                {
                    AppendRun(inlines, whitespace, textBrush);
                    continue;
                }

                // Comments are read before literals and numbers, so quotes or digits inside a
                // comment are not colored as values.
                if (TryReadLineComment(text, ref index, out var comment))
                {
                    AppendRun(inlines, comment, textBrush);
                    continue;
                }

                // Literals are read before identifiers, so words inside quotes are never taken as
                // keywords.
                if (TryReadStringLiteral(text, ref index, out var literal))
                {
                    AppendRun(inlines, literal, valueBrush);
                    continue;
                }

                if (TryReadNumber(text, ref index, out var number))
                {
                    AppendRun(inlines, number, valueBrush);
                    continue;
                }

                // This check must come before the identifier reader; otherwise the first word
                // would be consumed alone and the phrase could never match.
                if (TryReadMultiWordKeyword(text, index, out var multiWordLength))
                {
                    AppendRun(inlines, text.Substring(index, multiWordLength), keywordBrush);
                    index += multiWordLength;
                    continue;
                }

                if (TryReadIdentifier(text, ref index, out var identifier))
                {
                    var brush = Keywords.Contains(identifier) ? keywordBrush : textBrush;
                    AppendRun(inlines, identifier, brush);
                    continue;
                }

                // Any other character, such as an operator, comma or parenthesis, becomes a
                // one-character run. This fallback guarantees the loop makes progress.
                AppendRun(inlines, text[index].ToString(CultureInfo.InvariantCulture), textBrush);
                index++;
            }
        }

        private static void AppendRun(InlineCollection inlines, string text, Brush brush)
        {
            if (string.IsNullOrEmpty(text))
                return;

            inlines.Add(new Run(text) { Foreground = brush });
        }

        private static bool TryReadWhitespace(string text, ref int index, out string value)
        {
            int start = index;
            while (index < text.Length && char.IsWhiteSpace(text[index]))
                index++;

            if (start == index)
            {
                value = null;
                return false;
            }

            value = text.Substring(start, index - start);
            return true;
        }

        private static bool TryReadLineComment(string text, ref int index, out string value)
        {
            // Example: in "--x\nSELECT" the comment run is "--x", and the newline is left for the
            // whitespace reader.
            if (index + 1 >= text.Length || text[index] != '-' || text[index + 1] != '-')
            {
                value = null;
                return false;
            }

            int start = index;
            index += 2;
            while (index < text.Length && text[index] != '\n' && text[index] != '\r')
                index++;

            value = text.Substring(start, index - start);
            return true;
        }

        /// <summary>
        /// Single and double quotes both open a literal, and a doubled quote inside it is an
        /// escaped quote that does not end it. Example: 'it''s' is read as one literal of 7
        /// characters. An unterminated literal runs to the end of the text.
        /// </summary>
        private static bool TryReadStringLiteral(string text, ref int index, out string value)
        {
            if (text[index] != '\'' && text[index] != '"')
            {
                value = null;
                return false;
            }

            char quote = text[index];
            var builder = new StringBuilder();
            builder.Append(quote);
            index++;

            while (index < text.Length)
            {
                char current = text[index];
                builder.Append(current);
                index++;

                if (current == quote)
                {
                    if (index < text.Length && text[index] == quote)
                    {
                        builder.Append(text[index]);
                        index++;
                        continue;
                    }

                    break;
                }
            }

            value = builder.ToString();
            return true;
        }

        /// <summary>
        /// A number starts with a digit, or with a dot followed by a digit, and then takes every
        /// following digit and dot, so "1.2.3" is one token. Signs and exponents are not read:
        /// "1e5" splits into "1" and the identifier "e5".
        /// </summary>
        private static bool TryReadNumber(string text, ref int index, out string value)
        {
            int start = index;
            if (text[index] == '.')
            {
                if (index + 1 >= text.Length || !char.IsDigit(text[index + 1]))
                {
                    value = null;
                    return false;
                }
            }
            else if (!char.IsDigit(text[index]))
            {
                value = null;
                return false;
            }

            index++;
            while (index < text.Length && (char.IsDigit(text[index]) || text[index] == '.'))
                index++;

            value = text.Substring(start, index - start);
            return true;
        }

        /// <summary>
        /// An identifier starts with a letter or underscore and continues with letters, digits or
        /// underscores. The whole word is then looked up in Keywords, so "selected" stays plain.
        /// </summary>
        private static bool TryReadIdentifier(string text, ref int index, out string value)
        {
            if (!IsIdentifierStart(text[index]))
            {
                value = null;
                return false;
            }

            int start = index;
            index++;
            while (index < text.Length && IsIdentifierPart(text[index]))
                index++;

            value = text.Substring(start, index - start);
            return true;
        }

        /// <summary>
        /// The index is passed by value, and the caller advances by the returned length. A phrase
        /// matches only at word boundaries, so "ORDER BYX" is not a match.
        /// </summary>
        private static bool TryReadMultiWordKeyword(string text, int index, out int length)
        {
            foreach (var keyword in MultiWordKeywords)
            {
                // Phrases longer than the remaining text are skipped before any comparison.
                if (index + keyword.Length > text.Length)
                    continue;
                if (!text.RegionMatches(index, keyword, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (index > 0 && IsIdentifierPart(text[index - 1]))
                    continue;

                int after = index + keyword.Length;
                if (after < text.Length && IsIdentifierPart(text[after]))
                    continue;

                length = keyword.Length;
                return true;
            }

            length = 0;
            return false;
        }

        private static bool IsIdentifierStart(char value)
        {
            return char.IsLetter(value) || value == '_';
        }

        private static bool IsIdentifierPart(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_';
        }

        /// <summary>
        /// Compares keyword.Length characters of text starting at index against the whole keyword,
        /// using the given comparison.
        /// </summary>
        private static bool RegionMatches(this string text, int index, string keyword, StringComparison comparison)
        {
            return string.Compare(text, index, keyword, 0, keyword.Length, comparison) == 0;
        }
    }
}
