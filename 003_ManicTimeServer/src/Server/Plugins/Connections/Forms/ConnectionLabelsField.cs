namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>Read-only values, with an optional action beside them.</summary>
public record ConnectionLabelsField(string Id, string Name, string[] Value, ConnectionAction Action = null, string Help = null)
    : ConnectionField("labels", Id, Name, null, null, null);
