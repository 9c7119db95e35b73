/*
 * Lists, finds and edits the categories, called server folders here, that the analytics UI groups
 * report entries into, all backed by ICategoryDatabase. The read actions map each database record
 * to CategoryViewModel. The write actions first return without doing anything when the caller's
 * token allows the ModifyNotAllowed operation, and only then require the EditServerFolders
 * operation. Folders are assigned and cleared through a key made of a schema name and a hash of
 * the display key, but renamed and deleted by matching the name itself.
 */
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Category;

/// <summary>
/// Order only matters for the defaults list. Every other action leaves it at its default of 0.
/// </summary>
public class CategoryViewModel
{
    public int CategoryId { get; set; }
    public string Name { get; set; }
    public int Order { get; set; }

    public CategoryViewModel(int categoryId, string name, int order = 0)
    {
        CategoryId = categoryId;
        Name = name;
        Order = order;
    }
}

[Route("ui-api/analytics/serverFolders")]
public class ServerFoldersController : Controller
{
    private readonly ICategoryDatabase _categoryDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public ServerFoldersController(ICategoryDatabase CategoryDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _categoryDatabase = CategoryDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet("getAll")]
    public async Task<object> GetAll(CancellationToken cancellationToken)
    {
        var data = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);
        return data.Select(a => new CategoryViewModel(a.CategoryId, a.Name));
    }

    [Authorize]
    [HttpGet("getDefaults")]
    public async Task<object> GetDefaults(CancellationToken cancellationToken)
    {
        var data = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);

        // Only stored categories whose names match a default name, ignoring case, are kept. Their
        // name and order are then taken from DefaultCategories rather than from the database.
        var model = data.Where(a => DefaultCategories.GetNames().Contains(a.Name, StringComparer.OrdinalIgnoreCase))
                        .Select(a => new CategoryViewModel(a.CategoryId, DefaultCategories.GetByName(a.Name).Name,
                                                           DefaultCategories.GetByName(a.Name).Order)).ToList();

        // "Neutral" has no database record, so it is added with id 0 and order 5. OrderBy is
        // stable, so entries with equal order keep the sequence they were added in.
        model.Add(new CategoryViewModel(0, "Neutral", 5));

        return model.OrderBy(a => a.Order);
    }

    [Authorize]
    [HttpGet("getSingle")]
    public async Task<object> GetSingle(string displayKey, CancellationToken cancellationToken)
    {
        var data = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);

        // The display key is URL-decoded before the case-insensitive name match. Single throws
        // when no category, or more than one, has that name.
        return data.Select(a => new CategoryViewModel(a.CategoryId, a.Name))
                   .Single(a => a.Name.Equals(QueryStringHelper.UrlDecode(displayKey), StringComparison.OrdinalIgnoreCase));
    }

    [Authorize]
    [HttpPost("setServerFolder")]
    public async Task<CategoryViewModel> SetServerFolder(string folderName, int type, string displayKey, string name)
    {
        // When the token allows ModifyNotAllowed, the request ends quietly with a null result and
        // nothing is written.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return null;

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerFolders);

        // The type is narrowed to a byte before the cast to ReportGroupType. ClearServerFolder
        // builds the same schema name and key hash, so a folder set here can be cleared there.
        var schemaName = ReportGroupTypeMap.GetSchemaName((ReportGroupType)(byte)type);
        var categoryGroup = CategoryGroup.CreateNew(new CategoryGroupKey(schemaName, ReportHelper.CreateKeyHash(displayKey)), displayKey, name, (ReportGroupType)(byte)type);
        var data = await _categoryDatabase.SetCategoryAsync(new[] { categoryGroup }, folderName);
        return new CategoryViewModel(data.CategoryId, data.Name);
    }

    [Authorize]
    [HttpPost("clearServerFolder")]
    public async Task ClearServerFolder(int type, string displayKey)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerFolders);

        var categoryGroup = ReportGroupTypeMap.GetSchemaName((ReportGroupType)(byte)type);
        await _categoryDatabase.ClearCategoryAsync(new[] { new CategoryGroupKey(categoryGroup, ReportHelper.CreateKeyHash(displayKey)) });
    }

    [Authorize]
    [HttpPost("updateServerFolder")]
    public async Task UpdateServerFolder(string displayKey, string newName)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerFolders);

        // The lookup uses the trimmed display key as a folder name, ignoring case. No match means
        // nothing is updated, and more than one match makes SingleOrDefault throw.
        var categoryRecord = (await _categoryDatabase.GetAllCategoriesAsync()).SingleOrDefault(a => a.Name.Equals(displayKey.Trim(), StringComparison.OrdinalIgnoreCase));
        if (categoryRecord != null)
            await _categoryDatabase.UpdateCategoryAsync(categoryRecord.SetName(newName));
    }

    [Authorize]
    [HttpPost("deleteServerFolder")]
    public async Task DeleteServerFolder(string displayKey)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerFolders);

        // The name is matched the same way as in UpdateServerFolder, and the record is then
        // deleted by its id.
        var categoryRecord = (await _categoryDatabase.GetAllCategoriesAsync()).SingleOrDefault(a => a.Name.Equals(displayKey.Trim(), StringComparison.OrdinalIgnoreCase));
        if (categoryRecord != null)
            await _categoryDatabase.DeleteCategoryAsync(categoryRecord.CategoryId);
    }
}
