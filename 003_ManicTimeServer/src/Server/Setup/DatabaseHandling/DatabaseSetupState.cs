namespace Oblatix.ManicTime.Server.Setup.DatabaseHandling;

/// <summary>What the database pages of setup have chosen so far: the provider, its server and its administrator.</summary>
public class DatabaseSetupState
{
    public string DatabaseProvider { get; set; }

    public string ServerName { get; set; }

    public string AdminUsername { get; set; }

    public string AdminPassword { get; set; }

    public void Clear()
    {
        DatabaseProvider = null;
        ServerName = null;
        AdminUsername = null;
        AdminPassword = null;
    }
}
