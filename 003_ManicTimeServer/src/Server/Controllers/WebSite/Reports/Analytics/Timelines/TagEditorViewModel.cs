/*
 * Value-compared records for tag-editor data: tags with usage figures, and tag combinations whose
 * key, colour and icon hash sit in a nested record.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record TagEditorTagsModel(
	string Key,
	string Name,
	double LastUsedTime,
	int NumberOfUses,
	double TotalTime,
	int GroupId,
	string Color,
	byte ReportGroupType,
	string IconHash
);

/// <summary>
/// The nullable GroupListId lets a combination carry no group list at all.
/// </summary>
public record TagEditorTagCombinationsModel (TagEditorTagCombinationsTagModel Tag, double LastUsedTime, int NumberOfUses, double TotalTime, int? GroupListId);

public record TagEditorTagCombinationsTagModel(string Key, string TagCombination, bool IsBillable, string Color, byte ReportGroupType, string IconHash);
