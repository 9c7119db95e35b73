namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>What tagging does with time that is tagged already.</summary>
public enum TagConflictStrategy
{
    Ask,
    DoubleTag,
    FillBlanks,
    Overwrite
}
