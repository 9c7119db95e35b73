namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>A field of a connection form; shown only when the field IfField has the value IfValue (when set).</summary>
public abstract record ConnectionField(string Type, string Id, string Name, string IfField, object IfValue, string Description);
