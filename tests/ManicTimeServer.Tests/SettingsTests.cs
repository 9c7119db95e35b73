/*
 * Checks how app settings layer. A write to the global scope in the database overrides the value
 * from the settings file. A write to a user scope shows only in snapshots taken for that user.
 * Keys written to neither scope still come from the file.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTimeServer.Tests;

public class SettingsTests
{
    [Fact]
    public async Task DatabaseScopesWinOverFilesAndUserScopesOnlyForTheirUser()
    {
        using var server = ServerRunner.Start(new { display = new { language = "de", dateFormat = "d.M.yyyy" } });
        var user = new[] { new SettingsScope("User", "5") };

        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("display.dateFormat", "yyyy-MM-dd");
            await updater.CommitAsync();
        }
        using (var updater = await server.AppSettings.GetUpdaterAsync(user))
        {
            updater.Update("display.language", "fr");
            await updater.CommitAsync();
        }

        var global = server.AppSettings.GetSnapshot();
        var forUser = server.AppSettings.GetSnapshot(user);
        Assert.Equal("yyyy-MM-dd", global.Get<string>("display.dateFormat"));
        Assert.Equal("de", global.Get<string>("display.language"));
        Assert.Equal("fr", forUser.Get<string>("display.language"));
        // The user's snapshot still sees the global database date format, because the user scope
        // changed only the language.
        Assert.Equal("yyyy-MM-dd", forUser.Get<string>("display.dateFormat"));
        // A new GlobalAppSettings given only the server's defaults, with no file or database
        // layer, yields the built-in format, so the file's "d.M.yyyy" never reached the defaults.
        Assert.Equal("M/d/yyyy", new GlobalAppSettings { Defaults = server.AppSettings.Defaults }.GetSnapshot().Get<string>("display.dateFormat"));
    }
}
