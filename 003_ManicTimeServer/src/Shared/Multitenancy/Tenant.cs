namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>Whose data a request sees: a user's (multitenancy) or everyone's (UserId null).</summary>
public record Tenant(int? UserId);
