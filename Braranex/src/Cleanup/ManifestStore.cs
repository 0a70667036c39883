/*
 * Persists uninstall manifests in two places: as indented JSON files in a manifest folder, and as
 * SQLite rows under the same root that also hold the full JSON. The constructor creates both
 * folders and runs the schema command, so later calls assume the table exists. Each operation
 * opens and disposes its own connection. Find and LoadAll read only the JSON stored in the
 * database, never the files.
 */
using App.Strings;
using Microsoft.Data.Sqlite;
using Braranex.Core.Models;
using System.Text.Json;

namespace Cleanup;

public sealed class ManifestStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string databasePath;
    private readonly string manifestDirectory;

    /// <summary>
    /// Without a root, data goes under the user's local application data folder, in a subfolder
    /// named by StringTable.GetString200.
    /// </summary>
    public ManifestStore(string? rootDirectory = null)
    {
        var root = rootDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetString200());
        Directory.CreateDirectory(root);
        manifestDirectory = Path.Combine(root, StringTable.GetString201());
        Directory.CreateDirectory(manifestDirectory);
        databasePath = Path.Combine(root, StringTable.GetString202());
        EnsureSchema();
    }

    private SqliteConnection OpenConnection()
    {
        // The connection string wraps databasePath in table strings, so the database location is
        // fixed once the constructor has run.
        var connection = new SqliteConnection(StringTable.GetString203() + databasePath + StringTable.GetString204());
        connection.Open();
        return connection;
    }

    private void EnsureSchema()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = StringTable.GetString205();
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The JSON file is written before the database row, so a failing insert still leaves the file
    /// behind. Saving the same ManifestId again overwrites that id's file.
    /// </summary>
    public void Save(UninstallManifest manifest)
    {
        var json = JsonSerializer.Serialize(manifest, JsonOptions);
        File.WriteAllText(Path.Combine(manifestDirectory, manifest.ManifestId + StringTable.GetString206()), json);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = StringTable.GetString207();
        command.Parameters.AddWithValue(StringTable.GetString208(), manifest.ManifestId);
        command.Parameters.AddWithValue(StringTable.GetString209(), manifest.AppName);
        // Null publisher and installer path are bound as DBNull.Value, because the SQLite provider
        // rejects a parameter whose value is a C# null.
        command.Parameters.AddWithValue(StringTable.GetString210(), (object?)manifest.Publisher ?? DBNull.Value);
        command.Parameters.AddWithValue(StringTable.GetString211(), (object?)manifest.InstallerPath ?? DBNull.Value);
        command.Parameters.AddWithValue(StringTable.GetString212(), manifest.RecordedAtUtc.ToString(StringTable.GetString213()));
        command.Parameters.AddWithValue(StringTable.GetString214(), json);
        command.ExecuteNonQuery();
    }

    public UninstallManifest? Find(string appName)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = StringTable.GetString215();
        command.Parameters.AddWithValue(StringTable.GetString209(), appName);
        // Only the first column of the first returned row is read. No row, or a value that is not
        // a string, gives null.
        var json = command.ExecuteScalar() as string;
        return json is null ? null : JsonSerializer.Deserialize<UninstallManifest>(json);
    }

    public IReadOnlyList<UninstallManifest> LoadAll()
    {
        var manifests = new List<UninstallManifest>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = StringTable.GetString216();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The first column of each row is deserialized. Rows that deserialize to null are
            // skipped, but malformed JSON throws and ends the whole load.
            var manifest = JsonSerializer.Deserialize<UninstallManifest>(reader.GetString(0));
            if (manifest is not null)
            {
                manifests.Add(manifest);
            }
        }
        return manifests;
    }
}
