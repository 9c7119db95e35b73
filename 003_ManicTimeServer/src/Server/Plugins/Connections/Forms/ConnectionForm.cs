namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>A form of a plug-in that the web UI shows: its fields, and its actions, which receive the fields' values by id.</summary>
public record ConnectionForm(string Title, string HelpLink, ConnectionField[] Fields, ConnectionAction[] Actions);
