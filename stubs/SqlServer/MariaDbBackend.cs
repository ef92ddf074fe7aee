// Stand-in for SQL Server: runs each request on the private MariaDB. It rewrites only the T-SQL that
// the DAL's own SQL uses, and sends each column with the SQL Server type the DAL reads it as.
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn;

public sealed class MariaDbBackend : IDisposable
{
    private readonly MySqlConnection connection;

    public MariaDbBackend(string connectionString)
    {
        connection = new MySqlConnection(connectionString);
        connection.Open();
    }

    public void Dispose() => connection.Dispose();

    public void ExecuteBatch(string sql, TokenWriter response)
    {
        ExecuteText(sql, new List<KeyValuePair<string, object>>(), response, false);
    }

    public void ExecuteText(string sql, List<KeyValuePair<string, object>> parameters, TokenWriter response, bool isRpc)
    {
        // Brackets are removed everywhere, including inside string literals and LIKE patterns,
        // where SQL Server keeps them.
        sql = Regex.Replace(sql, @"\[([^\]]*)\]", "$1");
        // NOW() without a precision gives whole seconds, unlike GETDATE(), which keeps fractions
        // of a second.
        sql = Regex.Replace(sql, @"\bgetdate\(\)", "NOW()", RegexOptions.IgnoreCase);
        // MariaDB takes explicit AUTO_INCREMENT values at any time, so values that SQL Server
        // refuses with IDENTITY_INSERT OFF are accepted here.
        sql = Regex.Replace(sql, @"\bSET\s+IDENTITY_INSERT\s+\S+\s+(ON|OFF)\b", ";", RegexOptions.IgnoreCase);
        // For a multi-row insert LAST_INSERT_ID() gives the first new id, where SCOPE_IDENTITY()
        // gives the last.
        sql = Regex.Replace(sql, @"\bSELECT\s+SCOPE_IDENTITY\(\)", "; SELECT CAST(LAST_INSERT_ID() AS DECIMAL(38,0))", RegexOptions.IgnoreCase);
        // ISNULL(x, y) keeps the type of x in SQL Server; MariaDB's IFNULL widens it, so the types of
        // the columns are taken from the same query with x alone.
        List<Type> columnTypes = null;
        if (sql.IndexOf("ISNULL(", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // The probe executes the rewritten statements before the real run, so an insert or
            // update among them takes effect twice, unlike on SQL Server.
            using (var probe = Command(RewriteIsNull(sql, true), parameters))
            using (var reader = probe.ExecuteReader())
            {
                columnTypes = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToList();
            }
            sql = RewriteIsNull(sql, false);
        }
        using (var command = Command(sql.Trim().TrimStart(';'), parameters))
        {
            Run(command, response, columnTypes, isRpc ? (byte)0xFF : (byte)0xFD);
        }
    }

    public void ExecuteProcedure(string name, List<KeyValuePair<string, object>> parameters, TokenWriter response)
    {
        var parts = name.Replace("[", "").Replace("]", "").Split('.');
        string schema = parts.Length > 1 ? parts[parts.Length - 2] : "dbo";
        string procedure = parts[parts.Length - 1];
        var declared = new List<string>();
        bool found = false;
        using (var lookup = new MySqlCommand(
            "SELECT p.PARAMETER_NAME FROM information_schema.ROUTINES r LEFT JOIN information_schema.PARAMETERS p " +
            "ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME " +
            "WHERE LOWER(r.ROUTINE_SCHEMA) = LOWER(@schema) AND LOWER(r.ROUTINE_NAME) = LOWER(@name) AND r.ROUTINE_TYPE = 'PROCEDURE' " +
            "ORDER BY p.ORDINAL_POSITION", connection))
        {
            lookup.Parameters.AddWithValue("@schema", schema);
            lookup.Parameters.AddWithValue("@name", procedure);
            using (var reader = lookup.ExecuteReader())
            {
                while (reader.Read())
                {
                    found = true;
                    if (!reader.IsDBNull(0))
                    {
                        declared.Add(reader.GetString(0));
                    }
                }
            }
        }
        if (!found)
        {
            throw new StandInException(2812, string.Format("Could not find stored procedure '{0}'.", name));
        }
        var sql = new StringBuilder().AppendFormat("CALL {0}.{1}(", schema, procedure);
        using (var command = new MySqlCommand { Connection = connection })
        {
            for (int i = 0; i < declared.Count; i++)
            {
                // A declared parameter that was not sent goes in as NULL, and a sent one that is
                // not declared is dropped. SQL Server raises an error for either, unless the
                // procedure declares a default for the first.
                var given = parameters.FirstOrDefault(p => p.Key.Equals(declared[i], StringComparison.OrdinalIgnoreCase));
                sql.Append(i == 0 ? "" : ", ").Append("@p").Append(i);
                command.Parameters.AddWithValue("@p" + i, given.Key == null ? DBNull.Value : given.Value);
            }
            command.CommandText = sql.Append(')').ToString();
            Run(command, response, null, 0xFF);
        }
    }

    private MySqlCommand Command(string sql, List<KeyValuePair<string, object>> parameters)
    {
        var command = new MySqlCommand(sql, connection);
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value);
        }
        return command;
    }

    /// <summary>
    /// Replaces every ISNULL(x, y) by x alone (probe) or by IFNULL(x, y).
    /// </summary>
    private static string RewriteIsNull(string sql, bool probe)
    {
        var result = new StringBuilder();
        int position = 0;
        for (int start; (start = sql.IndexOf("ISNULL(", position, StringComparison.OrdinalIgnoreCase)) >= 0;)
        {
            int depth = 0, comma = -1, end = start + 6;
            for (; end < sql.Length; end++)
            {
                char c = sql[end];
                if (c == '(') depth++;
                else if (c == ')' && --depth == 0) break;
                else if (c == ',' && depth == 1 && comma < 0) comma = end;
            }
            string first = sql.Substring(start + 7, comma - start - 7);
            result.Append(sql, position, start - position);
            result.Append(probe ? first : "IFNULL(" + RewriteIsNull(sql.Substring(start + 7, end - start - 7), false) + ")");
            position = end + 1;
        }
        return result.Append(sql, position, sql.Length - position).ToString();
    }

    private static void Run(MySqlCommand command, TokenWriter response, List<Type> columnTypes, byte doneToken)
    {
        using (var reader = command.ExecuteReader())
        {
            do
            {
                if (reader.FieldCount == 0)
                {
                    continue;
                }
                var schema = reader.GetColumnSchema();
                var columns = schema.Select((c, i) => (c.ColumnName, SqlTypeOf(columnTypes?[i] ?? c.DataType, c), c.NumericScale ?? 0)).ToList();
                response.ColumnMetadata(columns);
                long rows = 0;
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    response.Row(columns, values);
                    rows++;
                }
                response.Done(TokenWriter.DoneMore | TokenWriter.DoneCount, TokenWriter.CurCmdSelect, rows, doneToken);
            }
            while (reader.NextResult());
            int affected = reader.RecordsAffected;
            response.Done((ushort)((doneToken == 0xFD ? 0 : TokenWriter.DoneMore) | (affected >= 0 ? TokenWriter.DoneCount : 0)),
                TokenWriter.CurCmdOther, Math.Max(affected, 0), doneToken);
        }
    }

    private static SqlType SqlTypeOf(Type type, System.Data.Common.DbColumn column)
    {
        if (type == typeof(byte)) return SqlType.TinyInt;
        if (type == typeof(sbyte) || type == typeof(short)) return SqlType.SmallInt;
        if (type == typeof(ushort) || type == typeof(int)) return SqlType.Int;
        if (type == typeof(uint) || type == typeof(long) || type == typeof(ulong)) return SqlType.BigInt;
        if (type == typeof(bool)) return SqlType.Bit;
        if (type == typeof(float) || type == typeof(double)) return SqlType.Float;
        if (type == typeof(DateTime)) return SqlType.DateTime;
        // DECIMAL(19,4) stands for SQL Server's money, which MariaDB lacks.
        if (type == typeof(decimal)) return column.NumericPrecision == 19 && column.NumericScale == 4 ? SqlType.Money : SqlType.Decimal;
        if (type == typeof(Guid)) return SqlType.UniqueIdentifier;
        return column.ColumnSize > 4000 ? SqlType.NVarCharMax : SqlType.NVarChar;
    }
}
