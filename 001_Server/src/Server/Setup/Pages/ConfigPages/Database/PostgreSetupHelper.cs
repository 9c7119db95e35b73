/*
 * Builds a connection string from host, port, database name and credentials with
 * DbConnectionStringBuilder, replacing any null text value with an empty string before it is
 * added.
 */
using System.Data.Common;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database;

public static class PostgreSetupHelper
{
    public static string BuildConnectionString(string host, int port, string databaseName, string username, string password)
    {
        DbConnectionStringBuilder builder = new DbConnectionStringBuilder
        {
            ["Server"] = host ?? "",
            ["Port"] = port,
            ["Database"] = databaseName ?? "",
            ["User Id"] = username ?? "",
            ["Password"] = password ?? ""
        };
        return builder.ConnectionString;
    }
}
