/*
 * Gathers connection entries from plugins and builds the relative route strings that plugin pages
 * use. ConnectionUrls puts a plugin id onto fixed administration and ui-api paths.
 * ConnectionRegistry stores plugin objects by id. On request it builds one ConnectionContext from
 * a settings snapshot and translations, then asks every stored object that implements the matching
 * provider interface for its entry, dropping null results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Plugins.Connections
{
    public record Connection(string Name, string Description, ConnectionAction[] Actions, bool IsConnected);

    public record ConnectionAction(string Name, string Url, ConnectionActionType? Type, string Warning = null, string ToastMessage = null);

    public record ConnectionActionResult(ConnectionActionType Type, string Url);

    /// <summary>
    /// Each method joins a fixed route root, the plugin id given to the constructor and a form or
    /// action; with plugin "p" and form "f", ConnectionsConfigurationForm gives
    /// "private/administration/connectionsConfiguration/p/f".
    /// </summary>
    public class ConnectionUrls
    {
        public static readonly string MyConnections = "private/administration/myConnections";
        public static readonly string ConnectionsConfiguration = "private/administration/connectionsConfiguration";
        public const string UiApiRoot = "ui-api";

        private readonly string _plugin;

        public ConnectionUrls(string plugin)
        {
            _plugin = plugin;
        }

        public string MyConnectionsForm(string form)
        {
            return $"{MyConnections}/{_plugin}/{form}";
        }

        public string ConnectionsConfigurationForm(string form)
        {
            return $"{ConnectionsConfiguration}/{_plugin}/{form}";
        }

        public string ApiAction(string action)
        {
            return $"{UiApiRoot}/{_plugin}/{action}";
        }

        public string OAuthUri()
        {
            return $"ui-api/{_plugin}/getoauthuri";
        }

        public string EditConfiguration()
        {
            return $"ui-api/{_plugin}/editconfiguration";
        }

        /// <summary>
        /// Same as ApiAction("callback"), so plugin "p" gives "ui-api/p/callback".
        /// </summary>
        public string RedirectUriEndpoint()
        {
            return ApiAction("callback");
        }

        /// <summary>
        /// The returnUrl part is added only when returnUrl is not null. Message("Saved",
        /// MessageType.Success, "x") gives
        /// "private/message?messageType=success&amp;message=Saved&amp;returnUrl=x". Any type other
        /// than Error or Success yields the Normal form, which has no messageType parameter.
        /// </summary>
        public string Message(string message, MessageType messageType, string returnUrl = null)
        {
            return messageType switch
            {
                MessageType.Error => $"private/message?messageType=error&message={message}{(returnUrl != null ? "&returnUrl=" + returnUrl : null)}",
                MessageType.Success => $"private/message?messageType=success&message={message}{(returnUrl != null ? "&returnUrl=" + returnUrl : null)}",
                MessageType.Normal => $"private/message?message={message}{(returnUrl != null ? "&returnUrl=" + returnUrl : null)}",
                _ => $"private/message?message={message}{(returnUrl != null ? "&returnUrl=" + returnUrl : null)}"
            };
        }
    }

    public class ConnectionContext
    {
        public ConnectionContext(IGlobalAppSettingsSnapshot appSettingsSnapshot, ReadOnlyDictionary<string, string> translation, Timeline[] timelines)
        {
            AppSettingsSnapshot = appSettingsSnapshot;
            Translation = translation;
            Timelines = timelines;
        }

        public IGlobalAppSettingsSnapshot AppSettingsSnapshot { get; }

        public ReadOnlyDictionary<string, string> Translation { get; }

        public Timeline[] Timelines { get; }
    }

    public class ConnectionRegistry
    {
        /// <summary>
        /// Keyed by plugin id; the provider interfaces each object implements decide which lists it
        /// appears in.
        /// </summary>
        private readonly Dictionary<string, object> _getListItems = new();
        private readonly GlobalAppSettings _appSettings;
        private readonly TranslationCache _translationCache;
        private readonly Lazy<ITimelineService> _timelineService;

        public ConnectionRegistry(GlobalAppSettings appSettings, TranslationCache translationCache, Lazy<ITimelineService> timelineService)
        {
            _appSettings = appSettings;
            _translationCache = translationCache;
            _timelineService = timelineService;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the plugin id is already registered, while
        /// Unregister of an unknown id is silently ignored.
        /// </summary>
        public void Register(string pluginId, object connection)
        {
            _getListItems.Add(pluginId, connection);
        }

        public void Unregister(string pluginId)
        {
            _getListItems.Remove(pluginId);
        }

        /// <summary>
        /// The lazy timeline service is resolved on the first call here; providers that return null
        /// are left out of the array.
        /// </summary>
        public async Task<Connection[]> GetMyConnections()
        {
            var translation = await _translationCache.GetTranslationAsync(true, CancellationToken.None).ConfigureAwait(false);
            var timelines = await _timelineService.Value.GetTimelinesAsync(CancellationToken.None);
            var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, timelines);
            return _getListItems.Values.OfType<IMyConnectionProvider>().Select(a => a.GetMyConnection(context)).Where(a => a != null).ToArray();
        }

        /// <summary>
        /// Timelines are never loaded here, so context.Timelines is null for configuration
        /// providers.
        /// </summary>
        public async Task<Connection[]> GetConnectionsConfiguration()
        {
            var translation = await _translationCache.GetTranslationAsync(true, CancellationToken.None).ConfigureAwait(false);
            var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, timelines: null);
            return _getListItems.Values.OfType<IConnectionConfigurationProvider>().Select(a => a.GetConnectionConfiguration(context)).Where(a => a != null).ToArray();
        }
    }
}

namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms
{
    /// <summary>
    /// Passes the fixed kind "checkboxWithOption" with the id, name, IfField/IfValue pair and
    /// description to ConnectionField; the checkbox and option members are typed object.
    /// </summary>
    public record ConnectionCheckboxWithOption(string Id, string Name, string IfField, object IfValue, object CheckBoxText, object CheckBoxId, object CheckBoxValue, object OptionId, object OptionText, object OptionValue, object ReadOnlyOptionName, string Description = null)
        : ConnectionField("checkboxWithOption", Id, Name, IfField, IfValue, Description);
}
