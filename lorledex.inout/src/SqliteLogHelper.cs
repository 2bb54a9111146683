namespace lorledex.inout;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

/// <summary>
/// A temporary SQLite file holding import-log rows by row id, so large logs need not be held in
/// memory. Disposing it deletes the file.
/// </summary>
public class SqliteLogHelper : IDisposable
{
    private readonly string SqliteFile;
    private readonly string[] Columns;
    private readonly SqliteConnection Connection;

    /// <summary>
    /// Creates the file with a table of a row id and one text column per name in columns.
    /// </summary>
    public SqliteLogHelper(string sqliteFile, string[] columns)
    {
        SqliteFile = sqliteFile;
        Columns = columns;
        Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sqliteFile, Pooling = false }.ToString());
        Connection.Open();

        using var command = Connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode = OFF; PRAGMA synchronous = OFF; " +
            $"CREATE TABLE log (row_id INTEGER NOT NULL, {string.Join(", ", columns.Select(c => $"\"{c}\" TEXT"))}); " +
            "CREATE INDEX log_row_id ON log (row_id);";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores one log row; values are in the order of the columns given to the constructor.
    /// </summary>
    public void add(int rowId, string[] values)
    {
        using var command = Connection.CreateCommand();
        command.CommandText = $"INSERT INTO log (row_id, {string.Join(", ", Columns.Select(c => $"\"{c}\""))}) " +
            $"VALUES ($row_id, {string.Join(", ", Columns.Select((c, i) => "$v" + i))})";
        command.Parameters.AddWithValue("$row_id", rowId);
        for (int i = 0; i < Columns.Length; i++)
        {
            command.Parameters.AddWithValue("$v" + i, values[i]);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// All rows stored for rowId, in the order they were added.
    /// </summary>
    public List<Tuple<int, string[]>> get(int rowId)
    {
        var result = new List<Tuple<int, string[]>>();

        using var command = Connection.CreateCommand();
        command.CommandText = $"SELECT {string.Join(", ", Columns.Select(c => $"\"{c}\""))} FROM log WHERE row_id = $row_id ORDER BY rowid";
        command.Parameters.AddWithValue("$row_id", rowId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var values = new string[Columns.Length];
            for (int i = 0; i < Columns.Length; i++)
            {
                values[i] = reader.GetString(i);
            }
            result.Add(new Tuple<int, string[]>(rowId, values));
        }

        return result;
    }

    public void Dispose()
    {
        Connection.Dispose();
        File.Delete(SqliteFile);
    }
}
