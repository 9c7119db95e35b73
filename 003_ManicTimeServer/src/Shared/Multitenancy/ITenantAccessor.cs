/*
 * Exposes the current tenant to code that needs to know it.
 */
namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface ITenantAccessor
{
    Tenant Tenant { get; }
}
