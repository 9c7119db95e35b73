/*
 * Serves the tag picker's next list of choices. The number of tags in startTags sets a zero-based
 * level. Each tag group the database returns under startTags gives its tag at that level. Those
 * tags are deduplicated ignoring case, colored from the name, filtered by prefix and sorted by
 * name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Analytics.TagPicker;

[Route("ui-api/analytics/tagPicker")]

public class TagPickerController : Controller
{
	readonly IActivityReportDatabase _groupReportDatabase;

	public TagPickerController(IActivityReportDatabase groupReportDatabase)
	{
		_groupReportDatabase = groupReportDatabase;
	}

	[HttpGet("get"), Authorize]
	public async Task<object> Get(string startTags, bool sortAscending, string filter, CancellationToken cancellationToken)
	{
		int level = string.IsNullOrEmpty(startTags) ? 0 : (TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(startTags)).Length;

		// Groups with too few tags yield null and are dropped. Distinct ignoring case keeps one
		// casing per name, so "Work" and "work" become one entry.
		var tagPickerTags = (await _groupReportDatabase.GetCommonGroupListsAsync(ReportGroupType.Tags, startTags ?? "", cancellationToken)).Select(a => GetTagAtLevel(a.Name, level)).Where(a => !string.IsNullOrEmpty(a)).Distinct(System.StringComparer.OrdinalIgnoreCase).Select(a => new TagPickerTagViewModel(a, level, "#" + ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(a)))).ToArray();

		if (!string.IsNullOrEmpty(filter))
		{
			tagPickerTags = tagPickerTags.Where(a => a.Name.StartsWith(filter, System.StringComparison.OrdinalIgnoreCase)).ToArray();
		}

		tagPickerTags = sortAscending ? tagPickerTags.OrderBy(a => a.Name).ToArray() : tagPickerTags.OrderByDescending(a => a.Name).ToArray();

		return new TagPickerViewModel(tagPickerTags.ToArray());

		string GetTagAtLevel(string a, int level)
		{
			var splitTags = TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a));

			// Level is an index: with two start tags it is 2, so the third tag is taken, and a
			// group with only two tags returns null.
			return splitTags.Length <= level ? null : splitTags[level];
		}
	}
}
