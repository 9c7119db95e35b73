namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A kind of leave; the default ones name their text by a translation key.</summary>
public record LeaveType(int Id, string Name, string Color, string NameTranslationKey, SpecialLeaveType? SpecialType, int? OwnerId)
{
    public static LeaveType CreateNew(string name, string color) => new(0, name, color, null, null, null);
}
