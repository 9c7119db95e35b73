/*
 * Screenshot capture options: on by default, kept 3 days, not blurred, with no directory set; the
 * copy constructor copies all four values.
 */
namespace Oblatix.ManicTime.Server.Settings;

public class ServerScreenshotsSettings
{
	public bool Enabled { get; set; }
	public string Dir { get; set; }
	public int? KeepDays { get; set; }
	public bool Blur { get; set; }

	public ServerScreenshotsSettings()
	{
		Enabled = true;
		KeepDays = 3;
		Blur = false;
	}

	public ServerScreenshotsSettings(ServerScreenshotsSettings original)
	{
		Enabled = original.Enabled;
		Dir = original.Dir;
		KeepDays = original.KeepDays;
		Blur = original.Blur;
	}
}
