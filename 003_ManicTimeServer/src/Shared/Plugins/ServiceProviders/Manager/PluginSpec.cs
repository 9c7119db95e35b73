namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

/// <summary>What names a plug-in: its id keys its routes (ui-api/{id}), its registrations and its stored data.</summary>
public record PluginSpec(string Id);
