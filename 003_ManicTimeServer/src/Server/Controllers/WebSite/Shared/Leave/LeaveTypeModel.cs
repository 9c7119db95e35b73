/*
 * Builds the leave-type view record from a LeaveType, returning null for a null input. The
 * translating overload shows the translated name when the type has a translation key and the
 * stored name when it has none. In both overloads only types without a special type are editable,
 * and the special type is sent as its string form.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.TranslationServices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

public record LeaveTypeModel(int Id, string Name, string Color, string? SpecialType, bool IsEditable)
{
[return: NotNullIfNotNull("leaveType")]
public static LeaveTypeModel? Create(LeaveType? leaveType, ITranslation translation)
{
if (leaveType == null)
return null;

return new LeaveTypeModel(
leaveType.Id,
leaveType.NameTranslationKey == null ? leaveType.Name : translation.Translate(leaveType.NameTranslationKey),
leaveType.Color,
leaveType.SpecialType?.ToString(),
leaveType.SpecialType == null);
}

/// <summary>The type under its stored name.</summary>
[return: NotNullIfNotNull("leaveType")]
public static LeaveTypeModel? Create(LeaveType? leaveType) => leaveType == null ? null : new LeaveTypeModel(leaveType.Id, leaveType.Name, leaveType.Color, leaveType.SpecialType?.ToString(), leaveType.SpecialType == null);

}
