using System;
using System.Collections.Generic;
using System.Text;

namespace WelneLia.Helpers
{
    /// <summary>Guards the SQL workspace: no statement may drop or alter a protected object (see <see cref="SqlSystemSchemaGuard"/>).</summary>
    internal static class SqlAdminPolicy
    {
        /// <summary>
        /// False when any statement drops a protected table, view, index or trigger, or alters a
        /// protected table; violation then names the statement, e.g. "DROP TABLE hub_settings".
        /// </summary>
        public static bool TryValidate(string sql, out string violation)
        {
            violation = null;
            var tokens = Tokenize(sql);
            for (var i = 0; i < tokens.Count; i++)
            {
                string kind;
                if (IsWord(tokens, i, "DROP") && i + 1 < tokens.Count && !tokens[i + 1].Quoted)
                {
                    kind = tokens[i + 1].Text.ToUpperInvariant();
                }
                else if (IsWord(tokens, i, "ALTER") && IsWord(tokens, i + 1, "TABLE"))
                {
                    kind = "TABLE";
                }
                else
                {
                    continue;
                }

                var j = i + 2;
                if (IsWord(tokens, j, "IF") && IsWord(tokens, j + 1, "EXISTS"))
                {
                    j += 2;
                }

                var name = ReadName(tokens, ref j);
                if (name == null || !IsProtected(kind, name))
                {
                    continue;
                }

                violation = tokens[i].Text.ToUpperInvariant() + " " + kind + " " + name;
                return false;
            }

            return true;
        }

        public static string FormatViolationMessage(string violation)
        {
            return Loc.Format("SqlAdmin.Policy.Blocked", violation);
        }

        /// <summary>
        /// True for SELECT, VALUES, EXPLAIN and WITH … SELECT or VALUES, which return rows; false for
        /// PRAGMA, changes (also WITH … INSERT/UPDATE/DELETE) and anything else.
        /// </summary>
        public static bool IsReadQuery(string sql) => IsReadQuery(sql, out _);

        /// <summary>
        /// As IsReadQuery; isValues tells that the main statement is VALUES, which takes no LIMIT.
        /// </summary>
        internal static bool IsReadQuery(string sql, out bool isValues)
        {
            var tokens = Tokenize(sql);
            isValues = IsWord(tokens, 0, "VALUES");
            if (IsWord(tokens, 0, "SELECT") || isValues || IsWord(tokens, 0, "EXPLAIN"))
            {
                return true;
            }

            if (!IsWord(tokens, 0, "WITH"))
            {
                return false;
            }

            // The main statement is the first of these words outside the parentheses of the CTEs.
            var depth = 0;
            for (var i = 1; i < tokens.Count; i++)
            {
                if (!tokens[i].Quoted && tokens[i].Text == "(") depth++;
                else if (!tokens[i].Quoted && tokens[i].Text == ")") depth--;
                else if (depth == 0 && (IsWord(tokens, i, "SELECT") || IsWord(tokens, i, "VALUES")))
                {
                    isValues = IsWord(tokens, i, "VALUES");
                    return true;
                }
                else if (depth == 0 && (IsWord(tokens, i, "INSERT") || IsWord(tokens, i, "UPDATE")
                    || IsWord(tokens, i, "DELETE") || IsWord(tokens, i, "REPLACE") || IsWord(tokens, i, ";"))) return false;
            }

            return false;
        }

        /// <summary>
        /// Splits SQL into words, names and single punctuation characters, skipping whitespace and
        /// comments. A "double-quoted", [bracketed], `back-quoted` or 'string' token is Quoted and
        /// holds its text without the quotes.
        /// </summary>
        internal static List<(string Text, bool Quoted)> Tokenize(string sql)
        {
            var tokens = new List<(string Text, bool Quoted)>();
            sql ??= string.Empty;
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    var end = sql.IndexOf('\n', i);
                    i = end < 0 ? sql.Length : end + 1;
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                }
                else if (c == '"' || c == '`' || c == '\'' || c == '[')
                {
                    var close = c == '[' ? ']' : c;
                    var text = new StringBuilder();
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] != close)
                        {
                            text.Append(sql[i++]);
                        }
                        else if (close != ']' && i + 1 < sql.Length && sql[i + 1] == close)
                        {
                            // A doubled quote stands for one quote character.
                            text.Append(close);
                            i += 2;
                        }
                        else
                        {
                            i++;
                            break;
                        }
                    }

                    tokens.Add((text.ToString(), true));
                }
                else if (IsWordChar(c))
                {
                    var start = i;
                    while (i < sql.Length && IsWordChar(sql[i])) i++;
                    tokens.Add((sql.Substring(start, i - start), false));
                }
                else
                {
                    tokens.Add((c.ToString(), false));
                    i++;
                }
            }

            return tokens;
        }

        internal static bool IsWord(List<(string Text, bool Quoted)> tokens, int index, string word)
        {
            return index >= 0 && index < tokens.Count && !tokens[index].Quoted
                && string.Equals(tokens[index].Text, word, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a name or schema.name at index and returns the object name, or null when no name is there.
        /// </summary>
        internal static string ReadName(List<(string Text, bool Quoted)> tokens, ref int index)
        {
            if (!IsNameToken(tokens, index))
            {
                return null;
            }

            if (IsWord(tokens, index + 1, ".") && IsNameToken(tokens, index + 2))
            {
                index += 2;
            }

            return tokens[index++].Text;
        }

        private static bool IsNameToken(List<(string Text, bool Quoted)> tokens, int index)
        {
            return index >= 0 && index < tokens.Count
                && (tokens[index].Quoted || (tokens[index].Text.Length > 0 && IsWordChar(tokens[index].Text[0])));
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c > 127;
        }

        private static bool IsProtected(string kind, string name)
        {
            switch (kind)
            {
                case "TABLE": return SqlSystemSchemaGuard.IsProtectedTable(name);
                case "VIEW": return SqlSystemSchemaGuard.IsProtectedView(name);
                case "INDEX": return SqlSystemSchemaGuard.IsProtectedIndex(name, null);
                case "TRIGGER": return SqlSystemSchemaGuard.IsProtectedTrigger(name);
                default: return false;
            }
        }
    }
}
