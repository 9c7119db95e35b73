namespace Oblatix.ManicTime.Shared.Databases;

/// <summary>The server's two databases: Core (users, settings, documents) and Reporting (timelines and reports).</summary>
public enum DatabaseTypes
{
    Core,
    Reporting
}
