using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

/// <summary>Evaluates a query of the rules (auto tags) on an activity.</summary>
public interface IQueryEvaluationService
{
    bool Matches(string query, ActivityReportActivity activity);
}
