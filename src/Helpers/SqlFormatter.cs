/*
 * Reformats SQL text in two passes. Tokenize first splits the text into whitespace, words,
 * numbers, quoted strings, bracketed identifiers, comments and punctuation. Format then walks
 * those tokens, drops the original whitespace and rebuilds the spacing. At parenthesis depth 0,
 * clause keywords and multi-word clause phrases start new lines, and commas in SELECT, SET and
 * VALUES lists start indented lines. Words in Keywords are uppercased, while every other token
 * keeps its text. Three list-mode flags track the current clause through UpdateClauseState and are
 * cleared after each semicolon that is not the last token.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelneLia.Helpers
{
    /// <summary>Lightweight SQLite-oriented formatter: clause breaks, comma lists, and basic indentation.</summary>
    internal static class SqlFormatter
    {
        /// <summary>
        /// One indent level. Commas at depth 0 indent by depth + 1, which is one level, so list
        /// items sit four spaces in.
        /// </summary>
        private const string Indent = "    ";

        /// <summary>
        /// Lookup ignores case, and a word found here is written in upper case even when it does
        /// not start a clause, e.g. "count" stays as written but "like" becomes "LIKE".
        /// </summary>
        private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "NULL", "AS", "ON",
            "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "CROSS", "FULL", "NATURAL",
            "GROUP", "BY", "HAVING", "ORDER", "LIMIT", "OFFSET", "ASC", "DESC",
            "DISTINCT", "ALL", "UNION", "INTERSECT", "EXCEPT", "INSERT", "INTO", "VALUES",
            "UPDATE", "SET", "DELETE", "CREATE", "TABLE", "INDEX", "DROP", "ALTER", "ADD",
            "COLUMN", "PRIMARY", "KEY", "FOREIGN", "REFERENCES", "DEFAULT", "UNIQUE", "CHECK",
            "IF", "EXISTS", "REPLACE", "VACUUM", "ANALYZE", "PRAGMA", "WITH", "RECURSIVE",
            "CASE", "WHEN", "THEN", "ELSE", "END", "BETWEEN", "LIKE", "GLOB", "MATCH", "REGEXP",
            "COLLATE", "AUTOINCREMENT", "WITHOUT", "ROWID", "BEGIN", "COMMIT", "ROLLBACK",
            "TRANSACTION", "ATTACH", "DETACH", "VIEW", "TRIGGER"
        };

        /// <summary>Longest phrases first so "ORDER BY" wins over "ORDER".</summary>
        private static readonly string[][] LineBreakPhrases =
        {
            new[] { "ORDER", "BY" },
            new[] { "GROUP", "BY" },
            new[] { "INSERT", "INTO" },
            new[] { "DELETE", "FROM" },
            new[] { "UNION", "ALL" },
            new[] { "LEFT", "OUTER", "JOIN" },
            new[] { "RIGHT", "OUTER", "JOIN" },
            new[] { "FULL", "OUTER", "JOIN" },
            new[] { "LEFT", "JOIN" },
            new[] { "RIGHT", "JOIN" },
            new[] { "INNER", "JOIN" },
            new[] { "CROSS", "JOIN" },
            new[] { "NATURAL", "JOIN" },
            new[] { "OUTER", "JOIN" },
        };

        /// <summary>
        /// Each of these starts a new line at depth 0, unless a phrase in LineBreakPhrases matched
        /// first at the same word.
        /// </summary>
        private static readonly string[] SingleLineBreakKeywords =
        {
            "SELECT", "FROM", "WHERE", "HAVING", "LIMIT", "OFFSET", "VALUES", "SET",
            "ON", "JOIN", "UNION", "INTERSECT", "EXCEPT", "WITH", "UPDATE", "PRAGMA"
        };

        /// <summary>
        /// Format skips Whitespace tokens. They still matter to MatchesPhrase, which steps over
        /// them between the words of a phrase.
        /// </summary>
        private enum TokenKind { Whitespace, Word, Number, String, Identifier, Comment, Punctuation }

        private sealed class Token
        {
            public Token(TokenKind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public TokenKind Kind { get; }
            public string Text { get; }
        }

        /// <summary>
        /// A null input yields an empty string, and an input of only whitespace is returned
        /// unchanged.
        /// </summary>
        public static string Format(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return sql ?? string.Empty;

            var tokens = Tokenize(sql.Trim());
            if (tokens.Count == 0)
                return sql.Trim();

            var output = new StringBuilder();
            // depth counts open parentheses, and line breaks and list handling apply only at depth
            // 0. lineStart being true means the next token gets no leading space.
            var depth = 0;
            var lineStart = true;
            var selectListMode = false;
            var setListMode = false;
            var valuesListMode = false;

            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];

                if (token.Kind == TokenKind.Whitespace)
                    continue;

                if (token.Kind == TokenKind.Punctuation && token.Text == ")")
                {
                    // An unmatched ")" cannot push depth below 0. No space is written before ")".
                    depth = Math.Max(0, depth - 1);
                    output.Append(')');
                    continue;
                }

                if (token.Kind == TokenKind.Punctuation && token.Text == "(")
                {
                    // A space goes before "(" after a word, so "COUNT(*)" is written as "COUNT
                    // (*)".
                    AppendSpaceIfNeeded(output, ref lineStart);
                    output.Append('(');
                    depth++;
                    continue;
                }

                if (token.Kind == TokenKind.Punctuation && token.Text == ";")
                {
                    output.Append(';');
                    // A semicolon that is not the last token is followed by a blank line and a
                    // fresh clause state; a final one ends the output.
                    if (i < tokens.Count - 1)
                    {
                        output.AppendLine();
                        output.AppendLine();
                        lineStart = true;
                        selectListMode = false;
                        setListMode = false;
                        valuesListMode = false;
                    }
                    continue;
                }

                if (token.Kind == TokenKind.Punctuation && token.Text == ",")
                {
                    output.Append(',');
                    // Example: "SELECT a, b FROM t" becomes "SELECT a," then "    b" then "FROM t"
                    // on three lines. The first item stays on the SELECT line.
                    if (depth == 0 && (selectListMode || setListMode || valuesListMode))
                    {
                        output.AppendLine();
                        AppendIndent(output, depth + 1);
                        lineStart = true;
                    }
                    else
                    {
                        // The comma itself is the last character, so AppendSpaceIfNeeded adds
                        // nothing and the next token follows directly. Inline "f(a, b)" is
                        // therefore written as "f (a,b)".
                        AppendSpaceIfNeeded(output, ref lineStart);
                    }
                    continue;
                }

                if (token.Kind == TokenKind.Word)
                {
                    var wordUpper = token.Text.ToUpperInvariant();

                    // Phrases are tried before single keywords so "LEFT JOIN" starts one line
                    // instead of breaking again at JOIN.
                    if (depth == 0 && TryMatchLineBreakPhrase(tokens, i, out var phraseLength, out var phraseUpper))
                    {
                        StartClauseLine(output, ref lineStart, depth);
                        output.Append(phraseUpper);

                        // The phrase consumed its words and the whitespace tokens between them;
                        // the loop's own increment moves past the last word.
                        for (var words = 1; words < phraseLength;)
                        {
                            // MatchesPhrase has already found every word of the phrase ahead, so
                            // ++i stays inside the list.
                            if (tokens[++i].Kind == TokenKind.Word)
                                words++;
                        }
                        UpdateClauseState(phraseUpper, ref selectListMode, ref setListMode, ref valuesListMode);
                        lineStart = false;
                        continue;
                    }

                    // Inside parentheses these keywords stay inline, so a subquery's SELECT or
                    // FROM is only uppercased.
                    if (depth == 0 && IsSingleLineBreakKeyword(wordUpper))
                    {
                        StartClauseLine(output, ref lineStart, depth);
                        output.Append(wordUpper);
                        UpdateClauseState(wordUpper, ref selectListMode, ref setListMode, ref valuesListMode);
                        lineStart = false;
                        continue;
                    }

                    AppendSpaceIfNeeded(output, ref lineStart);
                    output.Append(Keywords.Contains(wordUpper) ? wordUpper : token.Text);
                    lineStart = false;
                    continue;
                }

                // Numbers, strings, identifiers, comments and operators are copied as they are,
                // with one separating space. For example "t.col=1" becomes "t . col = 1".
                AppendSpaceIfNeeded(output, ref lineStart);
                output.Append(token.Text);
                lineStart = false;

                // A line comment ends its line, so the next token cannot become part of it.
                if (token.Kind == TokenKind.Comment && token.Text.StartsWith("--", StringComparison.Ordinal))
                    StartClauseLine(output, ref lineStart, depth);
            }

            // Trailing whitespace is removed, such as the newline written after a final line
            // comment.
            return output.ToString().TrimEnd();
        }

        /// <summary>
        /// After this call at most one list mode is on, and only when the clause is exactly SELECT,
        /// SET or VALUES. Any other clause, such as "WHERE" or "UNION ALL", clears all three.
        /// </summary>
        private static void UpdateClauseState(
            string clauseUpper,
            ref bool selectListMode,
            ref bool setListMode,
            ref bool valuesListMode)
        {
            selectListMode = clauseUpper == "SELECT";
            setListMode = clauseUpper == "SET";
            valuesListMode = clauseUpper == "VALUES";

            if (clauseUpper is "FROM" or "WHERE" or "GROUP BY" or "HAVING" or "ORDER BY"
                or "LIMIT" or "OFFSET"
                || clauseUpper.EndsWith("JOIN", StringComparison.Ordinal)
                || clauseUpper is "ON" or "UNION" or "UNION ALL"
                or "INTERSECT" or "EXCEPT")
            {
                selectListMode = false;
            }

            if (clauseUpper != "SET")
                setListMode = false;
            if (clauseUpper != "VALUES")
                valuesListMode = false;
        }

        /// <summary>
        /// Matching is exact, so the caller passes the uppercased word.
        /// </summary>
        private static bool IsSingleLineBreakKeyword(string upper)
        {
            foreach (var keyword in SingleLineBreakKeywords)
            {
                if (upper == keyword)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The first entry in LineBreakPhrases that matches wins. The phrase is returned joined
        /// with single spaces, so "left   outer join" is written as "LEFT OUTER JOIN".
        /// </summary>
        private static bool TryMatchLineBreakPhrase(
            IReadOnlyList<Token> tokens,
            int index,
            out int length,
            out string phraseUpper)
        {
            foreach (var phrase in LineBreakPhrases)
            {
                if (MatchesPhrase(tokens, index, phrase))
                {
                    length = phrase.Length;
                    phraseUpper = string.Join(" ", phrase);
                    return true;
                }
            }

            length = 0;
            phraseUpper = null;
            return false;
        }

        /// <summary>
        /// Only whitespace tokens may sit between the phrase's words; a comment or any other token
        /// in between stops the match. Words are compared ignoring case.
        /// </summary>
        private static bool MatchesPhrase(IReadOnlyList<Token> tokens, int index, string[] phrase)
        {
            var t = index;
            for (var p = 0; p < phrase.Length; p++)
            {
                while (t < tokens.Count && tokens[t].Kind == TokenKind.Whitespace)
                    t++;

                if (t >= tokens.Count || tokens[t].Kind != TokenKind.Word)
                    return false;

                if (!string.Equals(tokens[t].Text, phrase[p], StringComparison.OrdinalIgnoreCase))
                    return false;

                t++;
            }

            return true;
        }

        /// <summary>
        /// Writes a newline plus indent for depth. lineStart is always left true, so the next token
        /// gets no leading space.
        /// </summary>
        private static void StartClauseLine(StringBuilder output, ref bool lineStart, int depth)
        {
            // No leading newline is written before the first clause or on an already new line.
            if (output.Length == 0 || output[output.Length - 1] == '\n')
            {
                lineStart = true;
                return;
            }

            output.AppendLine();
            AppendIndent(output, depth);
            lineStart = true;
        }

        private static void AppendIndent(StringBuilder output, int depth)
        {
            for (var i = 0; i < depth; i++)
                output.Append(Indent);
        }

        /// <summary>
        /// Adds one space unless at the start of a line or right after a space, "(", "," or
        /// newline.
        /// </summary>
        private static void AppendSpaceIfNeeded(StringBuilder output, ref bool lineStart)
        {
            if (lineStart || output.Length == 0)
                return;

            var prev = output[output.Length - 1];
            if (prev != ' ' && prev != '(' && prev != ',' && prev != '\n')
                output.Append(' ');
        }

        /// <summary>
        /// A single left-to-right pass in which every character lands in exactly one token, so
        /// joining the token texts gives back the input.
        /// </summary>
        private static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            var index = 0;

            while (index < sql.Length)
            {
                var ch = sql[index];

                if (char.IsWhiteSpace(ch))
                {
                    var start = index;
                    while (index < sql.Length && char.IsWhiteSpace(sql[index]))
                        index++;
                    tokens.Add(new Token(TokenKind.Whitespace, sql.Substring(start, index - start)));
                    continue;
                }

                // A line comment runs up to, but not including, the line break, so the break becomes
                // a whitespace token; the formatter starts a new line after the comment itself.
                if (ch == '-' && index + 1 < sql.Length && sql[index + 1] == '-')
                {
                    var start = index;
                    while (index < sql.Length && sql[index] != '\n' && sql[index] != '\r')
                        index++;
                    tokens.Add(new Token(TokenKind.Comment, sql.Substring(start, index - start)));
                    continue;
                }

                // A block comment runs to its "*/", or to the end when it is not closed.
                if (ch == '/' && index + 1 < sql.Length && sql[index + 1] == '*')
                {
                    var start = index;
                    var end = sql.IndexOf("*/", index + 2, StringComparison.Ordinal);
                    index = end < 0 ? sql.Length : end + 2;
                    tokens.Add(new Token(TokenKind.Comment, sql.Substring(start, index - start)));
                    continue;
                }

                if (ch == '\'')
                {
                    tokens.Add(ReadQuotedString(sql, ref index, '\''));
                    continue;
                }

                if (ch == '"')
                {
                    tokens.Add(ReadQuotedString(sql, ref index, '"'));
                    continue;
                }

                // A bracketed identifier runs to the first "]", or to the end when none follows.
                if (ch == '[')
                {
                    var start = index;
                    index++;
                    while (index < sql.Length && sql[index] != ']')
                        index++;
                    if (index < sql.Length)
                        index++;
                    tokens.Add(new Token(TokenKind.Identifier, sql.Substring(start, index - start)));
                    continue;
                }

                // A word must start with a letter or underscore. A character such as "@" falls to
                // the one-character token at the end of the loop.
                if (char.IsLetter(ch) || ch == '_')
                {
                    var start = index;
                    while (index < sql.Length && (char.IsLetterOrDigit(sql[index]) || sql[index] == '_'))
                        index++;
                    tokens.Add(new Token(TokenKind.Word, sql.Substring(start, index - start)));
                    continue;
                }

                // Digits and dots form one number, so "1.5" is one token. "1e5" splits into the
                // number "1" and the word "e5".
                if (char.IsDigit(ch))
                {
                    var start = index;
                    while (index < sql.Length && (char.IsDigit(sql[index]) || sql[index] == '.'))
                        index++;
                    tokens.Add(new Token(TokenKind.Number, sql.Substring(start, index - start)));
                    continue;
                }

                // The pairs <=, >=, !=, ==, <> and || become one token, and every other listed
                // character stands alone. A "-" reaches this point only when no second "-"
                // follows.
                if (ch is '.' or ',' or '(' or ')' or ';' or '*' or '=' or '+' or '-' or '/'
                    or '<' or '>' or '!' or '|')
                {
                    var start = index;
                    index++;
                    if (index < sql.Length)
                    {
                        var next = sql[index];
                        if ((ch == '<' && next == '=')
                            || (ch == '>' && next == '=')
                            || (ch == '!' && next == '=')
                            || (ch == '=' && next == '='))
                        {
                            index++;
                        }
                        else if (ch == '<' && next == '>')
                        {
                            index++;
                        }
                        else if (ch == '|' && next == '|')
                        {
                            index++;
                        }
                    }

                    tokens.Add(new Token(TokenKind.Punctuation, sql.Substring(start, index - start)));
                    continue;
                }

                // Any other character, such as "?" or "%", becomes its own one-character token.
                tokens.Add(new Token(TokenKind.Punctuation, ch.ToString()));
                index++;
            }

            return tokens;
        }

        /// <summary>
        /// Double-quoted text is read the same way and also becomes a String token. A doubled quote
        /// stays inside the token, so 'it''s' is one token. An unclosed quote runs to the end of
        /// the text.
        /// </summary>
        private static Token ReadQuotedString(string sql, ref int index, char quote)
        {
            var start = index;
            index++;
            while (index < sql.Length)
            {
                if (sql[index] == quote)
                {
                    index++;
                    if (index < sql.Length && sql[index] == quote)
                    {
                        index++;
                        continue;
                    }

                    break;
                }

                index++;
            }

            return new Token(TokenKind.String, sql.Substring(start, index - start));
        }
    }
}
