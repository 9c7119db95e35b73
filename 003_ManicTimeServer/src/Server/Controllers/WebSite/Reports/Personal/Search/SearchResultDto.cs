namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

/// <summary>
/// Represents a page of results with the query to the next page
/// </summary>
public record SearchResultDto(SearchActivityDto[] Activities, SearchQuery NextSearchQuery);
