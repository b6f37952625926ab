/*
 * Stores payload records in one SQLite table and reads them back. Each public call opens its own
 * connection through OpenAsync, runs one parameterised command and disposes the connection.
 * OpenAsync creates the folder and, once per instance, the table. Reads go through QueryAsync,
 * which maps the four selected columns, by position, onto a PayloadRecord. Writes bind the
 * record's four properties as named parameters.
 */
using MelviTec.Models;
using Microsoft.Data.Sqlite;

namespace MelviTec.Data;

/// <summary>
/// Keeps the payload records in a SQLite database, by default under the local application data
/// folder.
/// </summary>
public class PayloadRecordRepository(string? databasePath = null)
{
    public string DatabasePath { get; } = databasePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelviTec", "MelviTec.db3");

    /// <summary>
    /// Set after the first table check, so later opens by this instance skip the CREATE; the
    /// statement uses IF NOT EXISTS, so repeating it, as a second instance does, changes nothing.
    /// </summary>
    private bool _hasBeenInitialized;

    private async Task<SqliteConnection> OpenAsync()
    {
        // GetFullPath turns a relative or bare file name into an absolute path first, so
        // GetDirectoryName always has a folder to return and create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabasePath))!);
        var connection = new SqliteConnection($"Data Source={DatabasePath}");
        await connection.OpenAsync();
        if (!_hasBeenInitialized)
        {
            await Execute(connection, """
                CREATE TABLE IF NOT EXISTS PayloadRecord (
                    ID INTEGER PRIMARY KEY AUTOINCREMENT,
                    Type TEXT NOT NULL,
                    Icon TEXT NOT NULL,
                    Payload TEXT NOT NULL)
                """);
            _hasBeenInitialized = true;
        }
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, PayloadRecord? item = null)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        if (item is not null)
        {
            // All four parameters are bound for any record, so the INSERT, UPDATE and DELETE
            // statements can share this helper, each naming only the ones it needs.
            command.Parameters.AddWithValue("@ID", item.ID);
            command.Parameters.AddWithValue("@Type", item.Type);
            command.Parameters.AddWithValue("@Icon", item.Icon);
            command.Parameters.AddWithValue("@Payload", item.Payload);
        }
        return command;
    }

    private static async Task<int> Execute(SqliteConnection connection, string sql, PayloadRecord? item = null)
    {
        await using var command = Command(connection, sql, item);
        return await command.ExecuteNonQueryAsync();
    }

    /// <summary>All records, in ID order.</summary>
    public Task<List<PayloadRecord>> ListAsync() => QueryAsync("SELECT ID, Type, Icon, Payload FROM PayloadRecord ORDER BY ID");

    /// <summary>The record with the ID, or null when there is none.</summary>
    public async Task<PayloadRecord?> GetAsync(int id) =>
        (await QueryAsync("SELECT ID, Type, Icon, Payload FROM PayloadRecord WHERE ID = @ID", id)).FirstOrDefault();

    private async Task<List<PayloadRecord>> QueryAsync(string sql, int id = 0)
    {
        await using var connection = await OpenAsync();
        await using var command = Command(connection, sql);
        // @ID is added even for ListAsync, whose SQL does not use it; AUTOINCREMENT IDs start at
        // 1, so GetAsync(0) finds no row and returns null.
        command.Parameters.AddWithValue("@ID", id);
        await using var reader = await command.ExecuteReaderAsync();
        var records = new List<PayloadRecord>();
        while (await reader.ReadAsync())
        {
            records.Add(new PayloadRecord
            {
                ID = reader.GetInt32(0),
                Type = reader.GetString(1),
                Icon = reader.GetString(2),
                Payload = reader.GetString(3)
            });
        }
        return records;
    }

    /// <summary>Inserts the record when its ID is 0 (and gives it its new ID), else updates it.</summary>
    public async Task<int> SaveItemAsync(PayloadRecord item)
    {
        await using var connection = await OpenAsync();
        // Any nonzero ID is updated; if no row has that ID, nothing changes and 0 is returned.
        if (item.ID != 0)
        {
            return await Execute(connection, "UPDATE PayloadRecord SET Type = @Type, Icon = @Icon, Payload = @Payload WHERE ID = @ID", item);
        }
        // Both statements run in one command on this connection, so last_insert_rowid() gives this
        // insert's ID. Storing it on the item makes a second save of the same object update the
        // row instead of adding another.
        await using var command = Command(connection, "INSERT INTO PayloadRecord (Type, Icon, Payload) VALUES (@Type, @Icon, @Payload); SELECT last_insert_rowid()", item);
        item.ID = Convert.ToInt32(await command.ExecuteScalarAsync());
        return 1;
    }

    public async Task<int> DeleteItemAsync(PayloadRecord item)
    {
        await using var connection = await OpenAsync();
        // Returns the number of rows removed, which is 0 for a record never saved.
        return await Execute(connection, "DELETE FROM PayloadRecord WHERE ID = @ID", item);
    }
}
