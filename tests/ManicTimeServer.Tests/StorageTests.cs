/*
 * Checks that the SQLite and PostgreSQL databases are made and keep a global setting across a
 * restart. It also checks that the -initdb command, run as a separate process, makes the databases
 * and exits with 0, and that a wrong PostgreSQL password leaves the server in its error state. The
 * shared helper changes the active time source from Both to Tags, restarts, and reads it back.
 */
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTimeServer.Tests;

public class StorageTests
{
    [Fact]
    public async Task SqliteDatabasesAreMadeAndKeepSettingsAcrossRestarts()
    {
        using var server = ServerRunner.Start();
        Assert.True(File.Exists(Path.Combine(server.RootDir, "Data", "ManicTimeCore.db")));
        Assert.True(File.Exists(Path.Combine(server.RootDir, "Data", "ManicTimeReports.db")));

        await KeepsSettingsAcrossRestartAsync(server);
    }

    [Fact]
    public void InitDbInitializesTheDatabasesAndAsksForARestart()
    {
        // Runs the program as its own process with -initdb. Lines holds its console output.
        using var program = new ProgramProcess("-initdb");

        var exitCode = program.WaitForExit();

        Assert.Equal(0, exitCode);
        Assert.Contains(program.Lines, l => l.Contains("Restart ManicTime Server"));
        Assert.Contains(program.Lines, l => l.EndsWith(" stopped."));
        Assert.True(File.Exists(Path.Combine(program.DataDir, "ManicTimeCore.db")));
    }

    [Fact]
    public async Task PostgreSqlDatabasesKeepSettingsAcrossRestartsAndAWrongPasswordIsReported()
    {
        // The PostgreSQL server comes from this variable, and the test throws when it is unset.
        var connectionString = Environment.GetEnvironmentVariable("MANICTIME_TEST_POSTGRES")
            ?? throw new InvalidOperationException("MANICTIME_TEST_POSTGRES names the PostgreSQL server of the tests (see .ci/run).");
        // Drops and recreates both databases through the postgres database, so each run starts
        // from empty ones.
        await using (var admin = new NpgsqlConnection(connectionString + ";Database=postgres"))
        {
            await admin.OpenAsync();
            foreach (var database in new[] { "mts_test_core", "mts_test_reports" })
            {
                await new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", admin).ExecuteNonQueryAsync();
                await new NpgsqlCommand($"CREATE DATABASE {database}", admin).ExecuteNonQueryAsync();
            }
        }
        // Both connection strings share the same credentials and differ only in database, so one
        // changed password applies to both.
        object Settings(string connection) => new
        {
            database = new { provider = "PostgreSql", connectionString = connection + ";Database=mts_test_core" },
            reporting = new { database = new { connectionString = connection + ";Database=mts_test_reports" } }
        };

        using (var server = ServerRunner.Start(Settings(connectionString)))
            await KeepsSettingsAcrossRestartAsync(server);

        // The builder keeps every other part of the string and replaces only the password.
        var builder = new NpgsqlConnectionStringBuilder(connectionString) { Password = "wrong" };
        using var refused = ServerRunner.Start(Settings(builder.ConnectionString));
        // The server does not start, yet its startup endpoint still answers, reporting the state
        // "error".
        Assert.False(refused.Started);
        Assert.Equal("error", (string)(await refused.GetJsonAsync<JObject>("serverStarting/getState"))["state"]);
    }

    private static async Task KeepsSettingsAcrossRestartAsync(ServerRunner server)
    {
        Assert.True(server.Started);
        Assert.Equal(ActiveTimeSource.Both, server.AppSettings.GetSnapshot().Get<ServerActiveTimeSettings>("workTime.activeTime").Source);
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            // Written to the global scope before the restart, so the Tags read afterward must come
            // from the database.
            updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings { Source = ActiveTimeSource.Tags });
            await updater.CommitAsync();
        }

        server.Restart();

        Assert.True(server.Started);
        var snapshot = server.AppSettings.GetSnapshot();
        Assert.Equal(ActiveTimeSource.Tags, snapshot.Get<ServerActiveTimeSettings>("workTime.activeTime").Source);
        // The client settings are still present in the global scope after the restart.
        Assert.NotNull(server.AppSettings.GetSnapshotForGlobalScope().Get<JObject>("clientSettings"));
    }
}
