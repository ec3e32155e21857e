// Part of the SQL Server stand-in: runs a T-SQL batch on SQLite. Only the T-SQL that the
// library's statements need: DECLARE, SET, IF ... ELSE, BEGIN ... END, SELECT @var=expr,
// SELECT name=expr, '+' between strings, GETDATE(), RIGHT() and LEN(); every other statement
// goes to SQLite as it is.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>A result of one statement: columns and rows for a query, or the rows changed.</summary>
    public sealed class StatementResult
    {
        public List<string> Names = new List<string>();
        public List<string> DeclaredTypes = new List<string>();
        public List<object[]> Rows = new List<object[]>();
        public bool IsQuery;
        public long Count;
    }

    public sealed class TSqlException : Exception
    {
        public readonly int Number;
        public TSqlException(int number, string message) : base(message) { Number = number; }
    }

    public sealed class TSqlBatch : IDisposable
    {
        public sealed class Variable
        {
            public string Type;
            public object Value;
        }

        private enum Kind { Word, Var, Str, Num, Op, Open, Close, Comma, Semi }

        private struct Token
        {
            public Kind Kind;
            public string Text;
            public override string ToString() { return Text; }
        }

        private static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER"
        };

        private readonly SqliteConnection m_Conn;
        private Dictionary<string, Variable> m_Vars;
        private List<Token> m_Tokens;
        private int m_Pos;
        private Action<StatementResult> m_OnResult;

        public TSqlBatch(string dbPath)
        {
            m_Conn = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
            m_Conn.Open();
            // GETDATE here returns a text timestamp formatted as yyyy-MM-dd HH:mm:ss.fff, whereas
            // SQL Server's GETDATE returns a datetime value; DateTime parameters are bound as the
            // same text form.
            m_Conn.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), false);
            m_Conn.CreateFunction("RIGHT", (string s, long n) => s == null ? null : s.Length <= n ? s : s.Substring(s.Length - (int)n), true);
            m_Conn.CreateFunction("LEN", (string s) => s == null ? (long?)null : s.TrimEnd(' ').Length, true);
            Run("PRAGMA journal_mode=WAL");
            Run("PRAGMA busy_timeout=10000");
        }

        public bool InTransaction
        {
            get { return raw.sqlite3_get_autocommit(m_Conn.Handle) == 0; }
        }

        public void Begin() { Run("BEGIN"); }
        public void Commit() { Run("COMMIT"); }

        public void Rollback()
        {
            // ROLLBACK is skipped when no transaction is open, whereas SQL Server raises error
            // 3903 for a ROLLBACK with no matching BEGIN TRANSACTION.
            if (InTransaction) Run("ROLLBACK");
        }

        public void Dispose()
        {
            m_Conn.Dispose();
        }

        /// <summary>Runs a batch; each statement's result goes to onResult (null: dropped).</summary>
        public void Execute(string sql, Dictionary<string, Variable> vars, Action<StatementResult> onResult)
        {
            m_Vars = new Dictionary<string, Variable>(vars, StringComparer.OrdinalIgnoreCase);
            m_OnResult = onResult;
            m_Tokens = Tokenize(sql);
            m_Pos = 0;
            while (m_Pos < m_Tokens.Count)
            {
                Statement(true);
            }
        }

        private void Run(string sql)
        {
            Query(sql);
        }

        // ---- statements ----

        private bool Peek(string word)
        {
            return m_Pos < m_Tokens.Count && m_Tokens[m_Pos].Kind == Kind.Word && string.Equals(m_Tokens[m_Pos].Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private Token Next()
        {
            if (m_Pos >= m_Tokens.Count) throw new TSqlException(102, "Incorrect syntax near the end of the batch.");
            return m_Tokens[m_Pos++];
        }

        private void Expect(Kind kind, string text)
        {
            Token t = Next();
            if (t.Kind != kind || (text != null && !string.Equals(t.Text, text, StringComparison.OrdinalIgnoreCase)))
                throw new TSqlException(102, "Incorrect syntax near '" + t.Text + "'.");
        }

        private bool AtStatementStart(int i)
        {
            Token t = m_Tokens[i];
            if (t.Kind == Kind.Semi) return true;
            if (t.Kind != Kind.Word || !StatementStarts.Contains(t.Text)) return false;
            // SET opens a statement only as SET @var; otherwise it is UPDATE's SET.
            return !t.Text.Equals("SET", StringComparison.OrdinalIgnoreCase) || (i + 1 < m_Tokens.Count && m_Tokens[i + 1].Kind == Kind.Var);
        }

        /// <summary>Tokens from the current position up to the next statement at paren depth 0.</summary>
        private List<Token> TakeUntilStatement()
        {
            List<Token> part = new List<Token>();
            int depth = 0;
            while (m_Pos < m_Tokens.Count && !(depth == 0 && part.Count > 0 && AtStatementStart(m_Pos)))
            {
                Token t = m_Tokens[m_Pos];
                if (depth == 0 && part.Count == 0 && t.Kind == Kind.Semi) break;
                if (t.Kind == Kind.Open) depth++;
                if (t.Kind == Kind.Close) depth--;
                part.Add(t);
                m_Pos++;
            }
            return part;
        }

        private void Statement(bool run)
        {
            Token t = Next();
            if (t.Kind == Kind.Semi) return;
            string word = t.Kind == Kind.Word ? t.Text.ToUpperInvariant() : "";
            if (word == "DECLARE")
            {
                do
                {
                    Token name = Next();
                    if (name.Kind != Kind.Var) throw new TSqlException(102, "Incorrect syntax near '" + name.Text + "'.");
                    string type = Next().Text;
                    if (m_Pos < m_Tokens.Count && m_Tokens[m_Pos].Kind == Kind.Open)
                    {
                        while (m_Tokens[m_Pos].Kind != Kind.Close) type += Next().Text;
                        type += Next().Text;
                    }
                    if (run) m_Vars[name.Text] = new Variable { Type = type };
                } while (m_Pos < m_Tokens.Count && m_Tokens[m_Pos].Kind == Kind.Comma && Next().Kind == Kind.Comma);
            }
            else if (word == "SET" && m_Pos < m_Tokens.Count && m_Tokens[m_Pos].Kind == Kind.Var)
            {
                Token name = Next();
                Expect(Kind.Op, "=");
                List<Token> expr = TakeUntilStatement();
                if (run) Assign(name.Text, Scalar(expr));
            }
            else if (word == "IF")
            {
                List<Token> cond = TakeUntilStatement();
                bool holds = run && Convert.ToInt64(Scalar(Wrap("CASE WHEN", cond, "THEN 1 ELSE 0 END")) ?? 0L) == 1;
                Statement(run && holds);
                if (Peek("ELSE"))
                {
                    m_Pos++;
                    Statement(run && !holds);
                }
            }
            else if (word == "BEGIN")
            {
                while (!Peek("END")) Statement(run);
                m_Pos++;
            }
            else
            {
                m_Pos--;
                List<Token> stmt = TakeUntilStatement();
                if (run) Generic(stmt);
            }
        }

        private static List<Token> Wrap(string before, List<Token> tokens, string after)
        {
            List<Token> list = new List<Token> { new Token { Kind = Kind.Word, Text = before } };
            list.AddRange(tokens);
            list.Add(new Token { Kind = Kind.Word, Text = after });
            return list;
        }

        private object Scalar(List<Token> expr)
        {
            StatementResult result = Query(Render(Wrap("SELECT", expr, "")));
            return result.Rows.Count > 0 ? result.Rows[0][0] : null;
        }

        private void Assign(string name, object value)
        {
            Variable v;
            if (!m_Vars.TryGetValue(name, out v)) throw new TSqlException(137, "Must declare the scalar variable \"" + name + "\".");
            string type = v.Type.ToLowerInvariant();
            if (value != null && type.Contains("char"))
            {
                string s = Convert.ToString(value, CultureInfo.InvariantCulture);
                int open = type.IndexOf('(');
                int size;
                if (open > 0 && int.TryParse(type.Substring(open + 1).TrimEnd(')'), out size) && s.Length > size) s = s.Substring(0, size);
                value = s;
            }
            else if (value != null && type.Contains("int"))
            {
                // Any type containing "int", such as tinyint or smallint, is stored as a 64-bit
                // value with no range check, so a value too large for the declared type is kept
                // instead of raising the overflow error SQL Server gives.
                value = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            v.Value = value;
        }

        /// <summary>A statement for SQLite, after the T-SQL forms of SELECT are rewritten.</summary>
        private void Generic(List<Token> stmt)
        {
            if (stmt[0].Kind == Kind.Word && stmt[0].Text.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                List<string> assigned = new List<string>();
                int depth = 0;
                bool itemStart = true;
                for (int i = 1; i < stmt.Count; i++)
                {
                    Token t = stmt[i];
                    if (t.Kind == Kind.Open) depth++;
                    if (t.Kind == Kind.Close) depth--;
                    if (depth == 0 && t.Kind == Kind.Word && t.Text.Equals("FROM", StringComparison.OrdinalIgnoreCase)) break;
                    if (itemStart && i + 1 < stmt.Count && (t.Kind == Kind.Var || t.Kind == Kind.Word) && stmt[i + 1].Kind == Kind.Op && stmt[i + 1].Text == "=")
                    {
                        // SELECT @var=expr assigns; SELECT name=expr names the column.
                        if (t.Kind == Kind.Var) assigned.Add(t.Text);
                        int end = i + 2, d = 0;
                        while (end < stmt.Count && !(d == 0 && (stmt[end].Kind == Kind.Comma || (stmt[end].Kind == Kind.Word && stmt[end].Text.Equals("FROM", StringComparison.OrdinalIgnoreCase)))))
                        {
                            if (stmt[end].Kind == Kind.Open) d++;
                            if (stmt[end].Kind == Kind.Close) d--;
                            end++;
                        }
                        stmt.RemoveRange(i, 2);
                        end -= 2;
                        if (t.Kind == Kind.Word)
                        {
                            stmt.Insert(end, new Token { Kind = Kind.Word, Text = "AS " + t.Text });
                        }
                        i = end - 1;
                    }
                    itemStart = depth == 0 && t.Kind == Kind.Comma;
                }
                if (assigned.Count > 0)
                {
                    StatementResult values = Query(Render(stmt));
                    foreach (object[] row in values.Rows)
                    {
                        for (int c = 0; c < assigned.Count; c++) Assign(assigned[c], row[c]);
                    }
                    return;
                }
            }
            StatementResult result = Query(Render(stmt));
            if (m_OnResult != null) m_OnResult(result);
        }

        private bool IsString(Token t)
        {
            Variable v;
            return t.Kind == Kind.Str || (t.Kind == Kind.Var && m_Vars.TryGetValue(t.Text, out v)
                && (v.Type.IndexOf("char", StringComparison.OrdinalIgnoreCase) >= 0 || v.Type.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>Joins tokens into SQLite text; '+' beside a string operand concatenates.</summary>
        private string Render(List<Token> tokens)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tokens.Count; i++)
            {
                Token t = tokens[i];
                // A '+' becomes concatenation only beside a literal string or a char or text
                // variable, so 'a' + 1 concatenates here where SQL Server tries to convert 'a' to
                // a number and fails, and two text columns joined by '+' are added as numbers.
                if (t.Kind == Kind.Op && t.Text == "+" && ((i > 0 && IsString(tokens[i - 1])) || (i + 1 < tokens.Count && IsString(tokens[i + 1]))))
                    sb.Append("||");
                else
                    sb.Append(t.Text);
                sb.Append(' ');
            }
            return sb.ToString();
        }

        // ---- SQLite ----

        /// <summary>Runs one SQLite statement with the batch's variables bound by name.</summary>
        private StatementResult Query(string sql)
        {
            sqlite3 db = m_Conn.Handle;
            sqlite3_stmt stmt;
            string tail;
            Check(raw.sqlite3_prepare_v2(db, sql, out stmt, out tail));
            StatementResult result = new StatementResult();
            if (stmt == null) return result;
            using (stmt)
            {
                for (int i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
                {
                    string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                    Variable v;
                    if (m_Vars == null || !m_Vars.TryGetValue(name, out v)) throw new TSqlException(137, "Must declare the scalar variable \"" + name + "\".");
                    Bind(stmt, i, v.Value);
                }
                int columns = raw.sqlite3_column_count(stmt);
                result.IsQuery = columns > 0;
                for (int c = 0; c < columns; c++)
                {
                    result.Names.Add(raw.sqlite3_column_name(stmt, c).utf8_to_string());
                    result.DeclaredTypes.Add(raw.sqlite3_column_decltype(stmt, c).utf8_to_string());
                }
                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                {
                    object[] row = new object[columns];
                    for (int c = 0; c < columns; c++)
                    {
                        switch (raw.sqlite3_column_type(stmt, c))
                        {
                            case raw.SQLITE_INTEGER: row[c] = raw.sqlite3_column_int64(stmt, c); break;
                            case raw.SQLITE_FLOAT: row[c] = raw.sqlite3_column_double(stmt, c); break;
                            case raw.SQLITE_TEXT: row[c] = raw.sqlite3_column_text(stmt, c).utf8_to_string(); break;
                            case raw.SQLITE_BLOB: row[c] = raw.sqlite3_column_blob(stmt, c).ToArray(); break;
                            default: row[c] = null; break;
                        }
                    }
                    result.Rows.Add(row);
                }
                if (rc != raw.SQLITE_DONE) Check(rc);
                result.Count = result.IsQuery ? result.Rows.Count : raw.sqlite3_changes(db);
            }
            return result;
        }

        private static void Bind(sqlite3_stmt stmt, int i, object value)
        {
            if (value == null || value is DBNull) raw.sqlite3_bind_null(stmt, i);
            else if (value is string) raw.sqlite3_bind_text(stmt, i, (string)value);
            else if (value is byte[]) raw.sqlite3_bind_blob(stmt, i, (byte[])value);
            else if (value is double) raw.sqlite3_bind_double(stmt, i, (double)value);
            else if (value is DateTime) raw.sqlite3_bind_text(stmt, i, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            else raw.sqlite3_bind_int64(stmt, i, Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }

        private void Check(int rc)
        {
            // SQLite failures are numbered 50000 plus the primary SQLite result code, not with the
            // numbers SQL Server would raise for the same fault.
            if (rc != raw.SQLITE_OK) throw new TSqlException(50000 + (rc & 0xFF), raw.sqlite3_errmsg(m_Conn.Handle).utf8_to_string());
        }

        // ---- tokens ----

        private static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    continue;
                }
                Kind kind;
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    // N'...' is a plain string for SQLite.
                    if (c != '\'') start = ++i;
                    i++;
                    while (i < sql.Length && !(sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\''))) i += sql[i] == '\'' ? 2 : 1;
                    i++;
                    kind = Kind.Str;
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$' || sql[i] == '.')) i++;
                    kind = c == '@' ? Kind.Var : Kind.Word;
                }
                else if (c == '[')
                {
                    i = sql.IndexOf(']', i) + 1;
                    kind = Kind.Word;
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    kind = Kind.Num;
                }
                else
                {
                    i++;
                    if ((c == '<' || c == '>' || c == '!') && i < sql.Length && (sql[i] == '=' || sql[i] == '>')) i++;
                    kind = c == '(' ? Kind.Open : c == ')' ? Kind.Close : c == ',' ? Kind.Comma : c == ';' ? Kind.Semi : Kind.Op;
                }
                tokens.Add(new Token { Kind = kind, Text = sql.Substring(start, i - start) });
            }
            return tokens;
        }
    }
}
