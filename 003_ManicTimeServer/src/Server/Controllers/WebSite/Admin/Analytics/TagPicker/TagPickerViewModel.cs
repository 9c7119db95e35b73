/*
 * Wraps the picker's filtered, sorted tag array as the Get response.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Analytics.TagPicker;

public class TagPickerViewModel
{
	public TagPickerViewModel(TagPickerTagViewModel[] tags)
	{
		Tags = tags;
	}

    public TagPickerTagViewModel[] Tags { get; set; }
}
