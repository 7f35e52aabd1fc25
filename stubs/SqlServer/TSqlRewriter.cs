// Stand-in for Microsoft SQL Server running on PostgreSQL: rewrites the T-SQL idioms the
// project writes into SQL that PostgreSQL runs, idiom by idiom, never by whole query.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Card.Stubs.SqlServer
{
    /// <summary>
    /// Rewrites T-SQL idioms into PostgreSQL SQL. Text in string literals, quoted
    /// identifiers and comments is never touched, except where a literal is a column alias.
    /// </summary>
    public static class TSqlRewriter
    {
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "add", "all", "alter", "and", "any", "as", "asc", "at", "between", "by", "case", "cast", "check",
            "collate", "column", "constraint", "create", "cross", "current", "date", "default", "delete",
            "desc", "distinct", "drop", "else", "end", "escape", "except", "exists", "false", "fetch",
            "filter", "first", "for", "foreign", "from", "full", "group", "having", "if", "ilike", "in",
            "inner", "insert", "intersect", "interval", "into", "is", "join", "key", "last", "lateral",
            "left", "like", "limit", "natural", "not", "null", "nulls", "offset", "on", "only", "or",
            "order", "outer", "over", "partition", "primary", "range", "references", "returning",
            "right", "row", "rows", "select", "set", "similar", "some", "table", "then", "time",
            "timestamp", "top", "true", "union", "unique", "update", "using", "values", "when",
            "where", "window", "with", "within", "zone"
        };

        private static readonly HashSet<string> ExpressionEndKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "end", "null", "true", "false"
        };

        private static readonly HashSet<string> SelectListEndKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "from", "into", "where", "group", "having", "order", "union", "except", "intersect",
            "limit", "offset", "for", "window"
        };

        /// <summary>
        /// Returns the PostgreSQL form of a T-SQL command text.
        /// </summary>
        public static string Rewrite(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return sql;
            }
            List<Token> tokens = Tokenize(sql);
            // if exists (subquery) select 1 else select 0  ->  select case when exists (subquery) then 1 else 0 end
            RewriteIfExists(tokens);
            // datediff(ss, a, b), datepart(dd, x): the bare unit keyword becomes a string literal (getdate(), newid() are installed functions)
            // IsDeleted <> 1, IsDeleted = 0: nothing to rewrite, boolean-integer operators are installed
            RewriteDateUnits(tokens);
            // count(...)  ->  cast(count(...) as int), SQL Server's count is a 32-bit int
            RewriteCount(tokens);
            // uniqueidentifier -> uuid, nvarchar(n) -> varchar(n), nvarchar(max) -> text, bit -> boolean, datetime -> timestamp
            RewriteTypes(tokens);
            // primary key nonclustered (or clustered)  ->  primary key
            RewriteClustered(tokens);
            // alter table T alter column C type [not] null  ->  alter column C type type, alter column C set/drop not null
            RewriteAlterColumn(tokens);
            // expr 'Alias' / expr Alias / expr as Alias  ->  expr AS "Alias" (case kept in the outer select list)
            RewriteAliases(tokens);
            return string.Concat(tokens.Select(t => t.Text));
        }

        private static void RewriteIfExists(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!IsWord(tokens[i], "if"))
                {
                    continue;
                }
                int exists = Next(tokens, i);
                if (IsWord(Get(tokens, exists), "not"))
                {
                    exists = Next(tokens, exists);
                }
                int close = MatchingParen(tokens, Next(tokens, exists));
                int select1 = Next(tokens, close);
                int elseAt = FindWordAtDepth(tokens, select1 + 1, "else");
                int select2 = Next(tokens, elseAt);
                // Only the shape if [not] exists (...) select ... else select ... is rewritten.
                // Any other T-SQL IF reaches PostgreSQL unchanged, and plain PostgreSQL SQL has no
                // IF statement.
                if (!IsWord(Get(tokens, exists), "exists") || close < 0 || !IsWord(Get(tokens, select1), "select")
                    || elseAt < 0 || !IsWord(Get(tokens, select2), "select") || Next(tokens, select2) < 0)
                {
                    continue;
                }
                Replace(tokens, StatementEnd(tokens, select2), 0, " end");
                Replace(tokens, select2, Next(tokens, select2) - select2, "");
                Replace(tokens, select1, 1, "then");
                Replace(tokens, i, 1, "select case when");
            }
        }

        private static void RewriteDateUnits(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!IsWord(tokens[i], "datediff") && !IsWord(tokens[i], "datepart"))
                {
                    continue;
                }
                int open = Next(tokens, i);
                int unit = Next(tokens, open);
                if (IsPunct(Get(tokens, open), "(") && Get(tokens, unit) != null && tokens[unit].Kind == TokenKind.Word
                    && IsPunct(Get(tokens, Next(tokens, unit)), ","))
                {
                    Replace(tokens, unit, 1, "'" + tokens[unit].Text.ToLowerInvariant() + "'");
                }
            }
        }

        private static void RewriteCount(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                int close = MatchingParen(tokens, Next(tokens, i));
                if (!IsWord(tokens[i], "count") || close < 0 || IsPunct(Get(tokens, Previous(tokens, i)), "."))
                {
                    continue;
                }
                int over = Next(tokens, close);
                int overClose = MatchingParen(tokens, Next(tokens, over));
                if (IsWord(Get(tokens, over), "over") && overClose > 0)
                {
                    close = overClose;
                }
                Replace(tokens, close + 1, 0, " as int)");
                i += Replace(tokens, i, 0, "cast(");
            }
        }

        private static void RewriteTypes(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                // a type follows a column name (create table, add, alter column) or "as" (cast)
                Token before = Get(tokens, Previous(tokens, i));
                bool typePosition = IsWord(before, "as") || before != null && before.Kind == TokenKind.QuotedName
                    || before != null && before.Kind == TokenKind.Word && !Keywords.Contains(before.Text);
                if (tokens[i].Kind != TokenKind.Word || !typePosition || IsPunct(Get(tokens, Next(tokens, i)), "."))
                {
                    continue;
                }
                int open = Next(tokens, i);
                int close = Next(tokens, Next(tokens, open));
                switch (tokens[i].Text.ToLowerInvariant())
                {
                    case "nvarchar":
                    case "varchar":
                        if (IsPunct(Get(tokens, open), "(") && IsWord(Get(tokens, Next(tokens, open)), "max") && IsPunct(Get(tokens, close), ")"))
                        {
                            Replace(tokens, i, close - i + 1, "text");
                        }
                        else
                        {
                            Replace(tokens, i, 1, "varchar");
                        }
                        break;
                    case "uniqueidentifier":
                        Replace(tokens, i, 1, "uuid");
                        break;
                    case "bit":
                        // PostgreSQL has no assignment cast from integer to boolean, so an integer
                        // literal written into such a column, as T-SQL does for bit, is not
                        // converted. Only = and <> have installed operators.
                        Replace(tokens, i, 1, "boolean");
                        break;
                    case "datetime":
                        // SQL Server's datetime is stored in steps of about 1/300 second, while
                        // PostgreSQL's timestamp keeps microseconds, so values here keep fractions
                        // that SQL Server would round.
                        Replace(tokens, i, 1, "timestamp");
                        break;
                }
            }
        }

        private static void RewriteClustered(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                int previous = Previous(tokens, i);
                if ((IsWord(tokens[i], "nonclustered") || IsWord(tokens[i], "clustered"))
                    && (IsWord(Get(tokens, previous), "key") || IsWord(Get(tokens, previous), "unique")))
                {
                    Replace(tokens, previous + 1, i - previous, "");
                }
            }
        }

        private static void RewriteAlterColumn(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                int column = Next(tokens, i);
                int name = Next(tokens, column);
                int type = Next(tokens, name);
                if (!IsWord(tokens[i], "alter") || !IsWord(Get(tokens, column), "column") || Get(tokens, type) == null
                    || tokens[type].Kind != TokenKind.Word || IsWord(tokens[type], "type") || IsWord(tokens[type], "set")
                    || IsWord(tokens[type], "drop"))
                {
                    continue;
                }
                int typeEnd = type;
                int next = type;
                while (next >= 0 && !IsPunct(tokens[next], ",") && !IsPunct(tokens[next], ";") && !IsPunct(tokens[next], ")")
                    && !IsWord(tokens[next], "null") && !IsWord(tokens[next], "not"))
                {
                    typeEnd = IsPunct(tokens[next], "(") ? MatchingParen(tokens, next) : next;
                    next = typeEnd < 0 ? -1 : Next(tokens, typeEnd);
                }
                if (typeEnd < 0)
                {
                    continue;
                }
                string typeText = string.Concat(tokens.Skip(type).Take(typeEnd - type + 1).Select(t => t.Text));
                string text = "type " + typeText;
                int last = typeEnd;
                if (IsWord(Get(tokens, next), "not") && IsWord(Get(tokens, Next(tokens, next)), "null"))
                {
                    text += ", alter column " + tokens[name].Text + " set not null";
                    last = Next(tokens, next);
                }
                else if (IsWord(Get(tokens, next), "null"))
                {
                    text += ", alter column " + tokens[name].Text + " drop not null";
                    last = next;
                }
                Replace(tokens, type, last - type + 1, text);
            }
        }

        private static void RewriteAliases(List<Token> tokens)
        {
            // One frame per parenthesis depth; aliases keep their case only in the outermost select
            // list (what the caller reads), so that subquery aliases stay foldable like other names.
            Stack<Frame> frames = new Stack<Frame>();
            frames.Push(new Frame());
            for (int i = 0; i < tokens.Count; i++)
            {
                Token token = tokens[i];
                Frame frame = frames.Peek();
                if (IsPunct(token, "("))
                {
                    frames.Push(new Frame());
                    continue;
                }
                if (IsPunct(token, ")"))
                {
                    if (frames.Count > 1)
                    {
                        frames.Pop();
                    }
                    continue;
                }
                if (IsPunct(token, ";"))
                {
                    frames.Clear();
                    frames.Push(new Frame());
                    continue;
                }
                if (token.Kind == TokenKind.Word)
                {
                    string word = token.Text.ToLowerInvariant();
                    if (word == "select")
                    {
                        frame.Clause = Clause.SelectList;
                        continue;
                    }
                    if (word == "by" && IsWord(Get(tokens, Previous(tokens, i)), "order"))
                    {
                        frame.Clause = Clause.OrderBy;
                        continue;
                    }
                    if (frame.Clause == Clause.SelectList && SelectListEndKeywords.Contains(word))
                    {
                        frame.Clause = Clause.Other;
                        continue;
                    }
                    if (frame.Clause == Clause.OrderBy && frames.Count == 1 && frame.Aliases.ContainsKey(word)
                        && !IsPunct(Get(tokens, Previous(tokens, i)), ".") && !IsPunct(Get(tokens, Next(tokens, i)), ".")
                        && !IsPunct(Get(tokens, Next(tokens, i)), "("))
                    {
                        // PostgreSQL folds an unquoted ORDER BY name to lower case, so a reference
                        // to an outer alias quoted to keep its case is swapped for the quoted
                        // form. For example, order by Total becomes order by "Total" once the
                        // select list gave AS "Total".
                        tokens[i] = new Token(TokenKind.QuotedName, frame.Aliases[word]);
                        continue;
                    }
                }
                if (frame.Clause != Clause.SelectList || !IsAliasCandidate(token) || !EndsSelectItem(tokens, Next(tokens, i)))
                {
                    continue;
                }
                int previous = Previous(tokens, i);
                Token before = Get(tokens, previous);
                bool afterAs = IsWord(before, "as");
                // a qualified name (r.Time) is a column, even when its word is a keyword
                bool qualified = IsPunct(Get(tokens, Previous(tokens, previous)), ".");
                if (!afterAs && (!EndsExpression(before) && !qualified || token.Kind == TokenKind.String && before.Kind == TokenKind.Word && previous == i - 1))
                {
                    continue;
                }
                string name = token.Kind == TokenKind.String ? token.Text.Substring(1, token.Text.Length - 2).Replace("''", "'") : token.Text;
                // SQL Server returns an alias in the case it was written, while PostgreSQL folds
                // unquoted names to lower case. So an outer alias with a capital letter is quoted:
                // sum(x) Total becomes sum(x) AS "Total".
                bool keepCase = frames.Count == 1 && name.Any(char.IsUpper);
                bool quote = keepCase || token.Kind == TokenKind.String && (!IsPlainName(name) || !name.Any(char.IsUpper));
                string alias = quote ? "\"" + name.Replace("\"", "\"\"") + "\"" : name;
                if (keepCase)
                {
                    frame.Aliases[name.ToLowerInvariant()] = alias;
                }
                tokens[i] = new Token(TokenKind.QuotedName, afterAs ? alias : "AS " + alias);
            }
        }

        private static bool IsAliasCandidate(Token token)
        {
            return token.Kind == TokenKind.String && token.Text.Length > 2
                || token.Kind == TokenKind.Word && !Keywords.Contains(token.Text) && !char.IsDigit(token.Text[0]);
        }

        private static bool EndsExpression(Token token)
        {
            if (token == null)
            {
                return false;
            }
            switch (token.Kind)
            {
                case TokenKind.Word:
                    return !Keywords.Contains(token.Text) || ExpressionEndKeywords.Contains(token.Text);
                case TokenKind.String:
                case TokenKind.QuotedName:
                    return true;
                case TokenKind.Punct:
                    return token.Text == ")";
                default:
                    return false;
            }
        }

        private static bool EndsSelectItem(List<Token> tokens, int index)
        {
            Token token = Get(tokens, index);
            return token == null || IsPunct(token, ",") || IsPunct(token, ")") || IsPunct(token, ";")
                || token.Kind == TokenKind.Word && SelectListEndKeywords.Contains(token.Text);
        }

        private static bool IsPlainName(string name)
        {
            return name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        private static int Replace(List<Token> tokens, int index, int count, string text)
        {
            List<Token> replacement = Tokenize(text);
            tokens.RemoveRange(index, count);
            tokens.InsertRange(index, replacement);
            return replacement.Count;
        }

        private static int FindWordAtDepth(List<Token> tokens, int start, string word)
        {
            int depth = 0;
            for (int i = start; i < tokens.Count; i++)
            {
                if (IsPunct(tokens[i], "("))
                {
                    depth++;
                }
                else if (IsPunct(tokens[i], ")"))
                {
                    depth--;
                }
                else if (depth == 0 && IsWord(tokens[i], word))
                {
                    return i;
                }
                if (depth < 0 || IsPunct(tokens[i], ";"))
                {
                    return -1;
                }
            }
            return -1;
        }

        private static int StatementEnd(List<Token> tokens, int start)
        {
            int depth = 0;
            int last = start;
            for (int i = start; i < tokens.Count; i++)
            {
                if (IsPunct(tokens[i], "("))
                {
                    depth++;
                }
                else if (IsPunct(tokens[i], ")"))
                {
                    depth--;
                }
                if (depth < 0 || depth == 0 && IsPunct(tokens[i], ";"))
                {
                    break;
                }
                if (tokens[i].Kind != TokenKind.Whitespace)
                {
                    last = i;
                }
            }
            return last + 1;
        }

        private static int MatchingParen(List<Token> tokens, int open)
        {
            if (!IsPunct(Get(tokens, open), "("))
            {
                return -1;
            }
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (IsPunct(tokens[i], "("))
                {
                    depth++;
                }
                else if (IsPunct(tokens[i], ")") && --depth == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private static int Next(List<Token> tokens, int index)
        {
            if (index < 0)
            {
                return -1;
            }
            for (int i = index + 1; i < tokens.Count; i++)
            {
                if (tokens[i].Kind != TokenKind.Whitespace)
                {
                    return i;
                }
            }
            return -1;
        }

        private static int Previous(List<Token> tokens, int index)
        {
            for (int i = index - 1; i >= 0; i--)
            {
                if (tokens[i].Kind != TokenKind.Whitespace)
                {
                    return i;
                }
            }
            return -1;
        }

        private static Token Get(List<Token> tokens, int index)
        {
            return index >= 0 && index < tokens.Count ? tokens[index] : null;
        }

        private static bool IsWord(Token token, string word)
        {
            return token != null && token.Kind == TokenKind.Word && string.Equals(token.Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPunct(Token token, string text)
        {
            return token != null && token.Kind == TokenKind.Punct && token.Text == text;
        }

        private static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                TokenKind kind;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i]))
                    {
                        i++;
                    }
                    kind = TokenKind.Whitespace;
                }
                else if (c == '-' && At(sql, i + 1) == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                    kind = TokenKind.Whitespace;
                }
                else if (c == '/' && At(sql, i + 1) == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    kind = TokenKind.Whitespace;
                }
                else if (c == '\'' || c == '"')
                {
                    i = SkipQuoted(sql, i, c);
                    kind = c == '\'' ? TokenKind.String : TokenKind.QuotedName;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$'))
                    {
                        i++;
                    }
                    kind = TokenKind.Word;
                }
                else
                {
                    // A bracket-quoted T-SQL name such as [Name] is read here as punctuation
                    // around a word and passed on unchanged, though PostgreSQL does not accept
                    // brackets as identifier quotes.
                    i++;
                    kind = TokenKind.Punct;
                }
                tokens.Add(new Token(kind, sql.Substring(start, i - start)));
            }
            return tokens;
        }

        private static int SkipQuoted(string sql, int start, char quote)
        {
            int i = start + 1;
            while (i < sql.Length)
            {
                if (sql[i] == quote)
                {
                    if (At(sql, i + 1) == quote)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            return sql.Length;
        }

        private static char At(string text, int index)
        {
            return index < text.Length ? text[index] : '\0';
        }

        private enum TokenKind
        {
            Whitespace,
            Word,
            String,
            QuotedName,
            Punct
        }

        private enum Clause
        {
            None,
            SelectList,
            OrderBy,
            Other
        }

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

        private sealed class Frame
        {
            public Clause Clause { get; set; }

            public Dictionary<string, string> Aliases { get; } = new Dictionary<string, string>();
        }
    }
}
