using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>With multitenancy the current user is the tenant; without it there is one tenant for all.</summary>
public class TenantAccessor : ITenantAccessor
{
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;

    public TenantAccessor(IMultitenancySettings multitenancySettings, IUserAccessor userAccessor)
    {
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
    }

    public Tenant Tenant => new(_multitenancySettings.Enabled && _userAccessor.HasValue ? _userAccessor.User.UserId : null);
}
