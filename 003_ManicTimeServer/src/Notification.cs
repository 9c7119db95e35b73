using System.Collections.ObjectModel;

namespace Oblatix.ManicTime;

/// <summary>A message shown in the web UI to a user (or to every user, UserId 0).</summary>
public class Notification
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Key { get; set; }

    public string Type { get; set; }

    public string ContentTranslationKey { get; set; }

    public ReadOnlyDictionary<string, string> TranslationValues { get; set; }

    public string Url { get; set; }

    public bool IsNew { get; set; }

    public DateTime CreatedUtcTime { get; set; }

    public DateTime UpdatedUtcTime { get; set; }
}
