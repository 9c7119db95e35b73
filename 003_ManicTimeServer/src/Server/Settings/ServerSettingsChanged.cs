/*
 * Carries one ServerSettings value, which is set once in the constructor and is read-only
 * afterwards.
 */
namespace Oblatix.ManicTime.Server.Settings;

public class ServerSettingsChanged
{
	public ServerSettings ServerSettings { get; }

	public ServerSettingsChanged(ServerSettings serverSettings)
	{
		ServerSettings = serverSettings;
	}
}
