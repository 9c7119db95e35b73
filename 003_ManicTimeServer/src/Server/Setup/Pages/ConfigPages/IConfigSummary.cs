namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages;

/// <summary>A box on the setup index: one setting's current value and the way to change it.</summary>
public interface IConfigSummary
{
    Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken);
}
