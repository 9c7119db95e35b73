namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>How the web UI follows an action: Get opens its URL, Set and Dark send the form to it, Remove removes after a confirmation.</summary>
public enum ConnectionActionType
{
    Get,
    Set,
    Dark,
    Remove
}
