using System.Text.RegularExpressions;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

/// <summary>
/// A query is words and "quoted phrases", each of which the activity's name, or its group's name or key (the
/// application, the document, the tags), must hold, whatever the casing; a word with a leading "-" it must not hold.
/// An empty query finds every activity.
/// </summary>
public class QueryEvaluationService : IQueryEvaluationService
{
    private static readonly Regex Terms = new("(?<not>-?)(\"(?<term>[^\"]*)\"|(?<term>\\S+))", RegexOptions.CultureInvariant);

    public bool Matches(string query, ActivityReportActivity activity)
    {
        var texts = new[] { activity.Name, activity.Group?.Name, activity.Group?.Key, activity.GroupList?.Name }.Where(t => t != null).ToArray();
        return Terms.Matches(query ?? "").All(m =>
            texts.Any(t => t.Contains(m.Groups["term"].Value, StringComparison.OrdinalIgnoreCase)) != (m.Groups["not"].Value == "-"));
    }
}
