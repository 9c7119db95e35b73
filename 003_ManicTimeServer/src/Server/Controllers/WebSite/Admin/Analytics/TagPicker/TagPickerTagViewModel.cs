/*
 * One tag entry in the picker: its display name, the level it was taken from, and a color string
 * prefixed with "#".
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Analytics.TagPicker;

public class TagPickerTagViewModel
{
	public TagPickerTagViewModel(string name, int level, string color)
	{
		Name = name;
		Level = level;
		Color = color;
	}

    public string Name { get; set; }
    public string Color { get; set; }
    public int Level { get; set; }
}
