/*
 * Maps provider ids to SMTP presets for Gmail, Hotmail, Yahoo and a Custom entry. Each public
 * lookup first rebuilds the whole dictionary from a fresh snapshot of the global app settings, so
 * the Custom entry reflects the email settings stored at that moment and callers need no setup
 * call.
 */
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Settings
{
	public class PredefinedSmtpProviderDic
	{
		private readonly GlobalAppSettings _globalAppSettings;
		private Dictionary<int, PredefinedSmtpProvider> _dictionary;

		public static int Gmail = 1;
		public static int Hotmail = 2;
		public static int Yahoo = 3;
		public static int Custom = 0;

		public PredefinedSmtpProviderDic(GlobalAppSettings globalAppSettings)
		{
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Custom takes port, host, SSL and auth from the snapshot only when the stored provider id
		/// is Custom (0); otherwise it is a blank entry with null port, empty host and both flags
		/// false.
		/// </summary>
		private void CreateDictionaryAsync()
		{
			var appSettings = _globalAppSettings.GetSnapshot();

			_dictionary = new Dictionary<int, PredefinedSmtpProvider>
			{
			   { Gmail, new PredefinedSmtpProvider(Gmail,"Gmail",587,"smtp.gmail.com",true,true) },
			   { Hotmail, new PredefinedSmtpProvider(Hotmail,"Hotmail",587,"smtp.live.com",true,true) },
			   { Yahoo, new PredefinedSmtpProvider(Yahoo,"Yahoo",587,"smtp.mail.yahoo.com",true,true) },
			   { Custom, (appSettings.GetEmailSmtpProviderId() == Custom) ? new PredefinedSmtpProvider(Custom,"Custom",appSettings.GetEmailPort(),appSettings.GetEmailHostName(),appSettings.GetEmailSslEnabled(),appSettings.GetEmailAuthEnabled()) : new PredefinedSmtpProvider(Custom,"Custom",null,"",false,false) }
			};
		}
		
		public List<PredefinedSmtpProvider> GetAll()
		{
			CreateDictionaryAsync();
			return _dictionary.Values.ToList();
		}

		public PredefinedSmtpProvider Get(int id)
		{
			CreateDictionaryAsync();
			
			// Only ids 0 to 3 exist; any other id, such as 5, throws.
			if (_dictionary.ContainsKey(id))
			{
				return _dictionary[id];
			}
			throw new ArgumentException($"Predefined SMTP provider with id {id} does not exists.");
		}
	}
}
