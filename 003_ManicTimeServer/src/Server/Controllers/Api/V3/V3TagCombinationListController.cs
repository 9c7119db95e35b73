/*
 * Exposes the tag combination list at api/tagCombinationList to authorized callers under API
 * version 3. GET reads the list and POST sets it, and both hand their work straight to an injected
 * helper that returns the HTTP result.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

[Route("api/tagCombinationList")]
[Authorize]
public class V3TagCombinationListController : Controller
{
    private readonly TagCombinationListControllerHelper _combinationListControllerHelper;


    public V3TagCombinationListController
    (
        TagCombinationListControllerHelper combinationListControllerHelper
    )
    {
        _combinationListControllerHelper = combinationListControllerHelper;
    }


    /// <summary>
    /// getAll is nullable, so leaving it out of the query passes null to the helper, along with the
    /// current HttpContext.
    /// </summary>
    [HttpGet]
    [ApiVersion(3)]
    public async Task<IActionResult> Get
    (
        bool? getAll,
        CancellationToken cancellationToken
    )
    {
        var result = await _combinationListControllerHelper.GetTagCombinationListAsync(getAll, HttpContext, cancellationToken);

        return result;
    }


    /// <summary>
    /// Unlike Get, this passes no HttpContext or cancellation token to the helper.
    /// </summary>
    [HttpPost]
    [ApiVersion(3)]
    public async Task<IActionResult> Post([FromBody] V3TagCombinationListResource tagCombinationList)
    {
        var result = await _combinationListControllerHelper.SetTagCombinationListAsync(tagCombinationList);

        return result;
    }
}
