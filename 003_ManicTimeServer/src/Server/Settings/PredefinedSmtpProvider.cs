/*
 * Holds one SMTP server preset: an id, display name, optional port, host name, and whether SSL and
 * authentication are on, all set through the constructor and changeable afterward.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings
{
	public class PredefinedSmtpProvider
	{
		public PredefinedSmtpProvider(int id, string name, int? port, string hostName, bool sslEnabled, bool authEnabled)
		{
			Id = id;
			Name = name;
			Port = port;
			HostName = hostName;
			SslEnabled = sslEnabled;
			AuthEnabled = authEnabled;
		}

		public int Id { get; set; }
		public string Name { get; set; }
		public int? Port { get; set; }
		public string HostName { get; set; }
		public bool SslEnabled { get; set; }
		public bool AuthEnabled { get; set; }
	}
}
