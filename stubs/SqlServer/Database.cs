// Stand-in for a cluster's SQL Server database: one in-memory SQLite database (Mono's
// Mono.Data.Sqlite provider) loaded from a script in SQLite's dialect, which stores the rows and
// evaluates every query. The T-SQL that the monitor's SQL uses and SQLite lacks is turned into
// SQLite here: N'...' literals, getDate(), dateDiff(second, a, b), sys.objects with
// OBJECT_ID(N'name'), IF [NOT] EXISTS (query) BEGIN execute (N'...') END, and
// CREATE PROCEDURE name AS ..., which records the name with type 'P' in sys.objects (the body is
// kept, not compiled).
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class ResultSet
    {
        public string[] Columns;
        public List<object[]> Rows = new List<object[]>();
    }

    public class Database
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        readonly DbConnection connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();

        public Database(string scriptFile)
        {
            connection.ConnectionString = "Data Source=:memory:";
            connection.Open();
            Execute("ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.objects (object_id INTEGER PRIMARY KEY, name TEXT UNIQUE, type TEXT, definition TEXT);", out _);
            Execute(File.ReadAllText(scriptFile), out _);
        }

        /// <summary>Runs a batch; throws DbException when SQLite refuses it.</summary>
        public List<ResultSet> Execute(string batch, out int recordsAffected)
        {
            lock (connection)
            {
                var condition = Regex.Match(batch, @"^\s*IF\s+(NOT\s+)?EXISTS\s*\((.*?)\)\s*BEGIN\s+EXEC(?:UTE)?\s*\(\s*N?'(.*)'\s*\)\s*END\s*$", Options);
                if (condition.Success)
                {
                    bool exists = (long)Execute("SELECT EXISTS (" + condition.Groups[2].Value + ")", out _)[0].Rows[0][0] == 1;
                    recordsAffected = -1;
                    return exists == (condition.Groups[1].Length == 0)
                        ? Execute(condition.Groups[3].Value.Replace("''", "'"), out recordsAffected)
                        : new List<ResultSet>();
                }
                var command = connection.CreateCommand();
                var procedure = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)\s+AS\b(.*)$", Options);
                if (procedure.Success)
                {
                    command.CommandText = "INSERT INTO sys.objects (name, type, definition) VALUES (@name, 'P', @definition)";
                    AddParameter(command, "@name", procedure.Groups[1].Value.Trim('[', ']'));
                    AddParameter(command, "@definition", procedure.Groups[2].Value);
                }
                else command.CommandText = ToSqlite(batch);
                var results = new List<ResultSet>();
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var result = new ResultSet { Columns = new string[reader.FieldCount] };
                        for (int i = 0; i < reader.FieldCount; i++) result.Columns[i] = reader.GetName(i);
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            result.Rows.Add(row);
                        }
                        results.Add(result);
                    } while (reader.NextResult());
                    recordsAffected = reader.RecordsAffected;
                }
                return results;
            }
        }

        static void AddParameter(DbCommand command, string name, string value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"\bOBJECT_ID\s*\(\s*('(?:[^']|'')*')\s*\)", "(SELECT object_id FROM sys.objects WHERE name = $1)", Options);
            sql = Regex.Replace(sql, @"\bgetDate\s*\(\s*\)", "datetime('now', 'localtime')", Options);
            return DateDiffInSeconds(sql);
        }

        /// <summary>dateDiff(second, a, b) becomes the difference of the two times in seconds.</summary>
        static string DateDiffInSeconds(string sql)
        {
            var call = Regex.Match(sql, @"\bdateDiff\s*\(\s*second\s*,", Options);
            if (!call.Success) return sql;
            int depth = 0, end = call.Index + call.Length, comma = -1;
            for (; depth > 0 || sql[end] != ')'; end++)
            {
                if (sql[end] == '(') depth++;
                else if (sql[end] == ')') depth--;
                else if (sql[end] == ',' && depth == 0) comma = end;
            }
            int start = call.Index + call.Length;
            string from = sql.Substring(start, comma - start), to = sql.Substring(comma + 1, end - comma - 1);
            return DateDiffInSeconds(sql.Substring(0, call.Index) + $"(strftime('%s', {to}) - strftime('%s', {from}))" + sql.Substring(end + 1));
        }
    }
}
