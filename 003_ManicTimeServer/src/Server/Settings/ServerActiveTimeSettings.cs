/*
 * Chooses where active time comes from and which tags count, defaulting to computer usage with all
 * tags.
 */
namespace Oblatix.ManicTime.Server.Settings;

public class ServerActiveTimeSettings
{
	public ActiveTimeSource Source { get; set; }
	public ActiveTagsType Type { get; set; }
	public string[] Tags { get; set; }

	public ServerActiveTimeSettings()
	{
		Source = ActiveTimeSource.ComputerUsage;
		Type = ActiveTagsType.All;
		Tags = new string[] { };
	}

	public ServerActiveTimeSettings(ServerActiveTimeSettings original)
	{
		Source = original.Source;
		Type = original.Type;
		// The Tags array reference is shared, so changing its elements affects both instances.
		Tags = original.Tags;
	}
}
