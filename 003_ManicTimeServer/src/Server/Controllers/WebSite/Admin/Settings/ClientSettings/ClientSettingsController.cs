/*
 * Edits the client-settings profiles stored in the global app settings. Reads use a settings
 * snapshot. Saving, importing and deleting all go through UpdateProfilesAsync. It loads the
 * profiles through a global-scope updater, applies a replace, add or remove function to the
 * profile with the given id, and commits the list. A profile's settings are stored as a JSON
 * string. That string is written through ClientSettingsTransformer.TransformJson and read back
 * through TransformBackJson.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

/// <summary>
/// Administrators' client-settings profiles (the app setting clientSettings): list, read (passwords masked), save
/// (passwords encrypted), delete, and import a legacy ManicTimeSettings.xml deployment file into a profile.
/// </summary>
[Route("ui-api/clientSettings"), Authorize]
public class ClientSettingsController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public ClientSettingsController(GlobalAppSettings globalAppSettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _globalAppSettings = globalAppSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpGet("")]
    public IActionResult GetProfiles()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        // A profile without UserIds stays null here and is not made an empty array.
        return Json(_globalAppSettings.GetSnapshot().GetClientSettings().Profiles.Select(p => new ClientSettingsProfileModel { Id = p.Id, Name = p.Name, Enabled = p.Enabled, UserIds = p.UserIds?.ToArray() }),
            JsonSettings.Default);
    }

    [HttpGet("{id}")]
    public IActionResult GetProfile(string id)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        var clientSettings = _globalAppSettings.GetSnapshot().GetClientSettings();
        var profile = clientSettings.Profiles.FirstOrDefault(p => p.Id == id);
        if (profile == null)
            return NotFound();
        var settings = clientSettings.DeserializeProfile(id);
        // TransformBackJson changes the deserialized settings in place before they are returned.
        ClientSettingsTransformer.TransformBackJson(settings, true);
        return Json(new ClientSettingsProfileModel { Id = id, Name = profile.Name, Enabled = profile.Enabled, UserIds = profile.UserIds?.ToArray(), Settings = settings }, JsonSettings.Default);
    }

    [HttpPost("{id}")]
    public Task<IActionResult> SaveProfile(string id, [FromBody] ClientSettingsProfileModel profile, CancellationToken cancellationToken) =>
        UpdateProfilesAsync(id, existing => new ClientSettingsProfile(id, profile.Name, profile.UserIds, Serialize(profile.Settings ?? new ClientSettingsDto()), profile.Enabled), cancellationToken);

    /// <summary>The settings of a ManicTimeSettings.xml (the request body) become the profile's settings.</summary>
    [HttpPost("{id}/importXml")]
    public async Task<IActionResult> ImportXmlDeploymentFile(string id, CancellationToken cancellationToken)
    {
        // The raw request body is the XML file; it is not model-bound.
        using var reader = new StreamReader(Request.Body);
        var xml = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        ClientSettingsDto settings;
        try
        {
            settings = ClientSettingsDto.FromXmlDeploymentFile(xml);
        }
        catch (InvalidOperationException)
        {
            return BadRequest("Invalid deployment file.");
        }
        // Importing into an id that does not exist produces null, which UpdateProfilesAsync
        // answers with 404.
        return await UpdateProfilesAsync(id, existing => existing == null ? null : existing with { Content = Serialize(settings) }, cancellationToken).ConfigureAwait(false);
    }

    [HttpDelete("{id}")]
    public Task<IActionResult> DeleteProfile(string id, CancellationToken cancellationToken) => UpdateProfilesAsync(id, _ => null, cancellationToken);

    /// <summary>Replaces (or adds, or with null removes) the profile of the id; 404 when an existing one is asked for and there is none.</summary>
    private async Task<IActionResult> UpdateProfilesAsync(string id, Func<ClientSettingsProfile, ClientSettingsProfile> update, CancellationToken cancellationToken)
    {
        // A read-only token gets a 200 with a message and no change. This check comes before the
        // EditSettings assertion.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return Ok("Anonymous user. Modify not allowed.");
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = updater.GetClientSettings();
        var profiles = clientSettings.Profiles.ToList();
        var index = profiles.FindIndex(p => p.Id == id);
        var updated = update(index < 0 ? null : profiles[index]);
        // Cases: no profile and no content gives 404. No profile with content is added. An
        // existing profile and null is removed. An existing profile and a value is replaced.
        if (index < 0 && updated?.Content == null)
            return NotFound();
        if (index < 0)
            profiles.Add(updated);
        else if (updated == null)
            profiles.RemoveAt(index);
        else
            profiles[index] = updated;
        // The record copy keeps the other client settings and swaps only the profile list; nothing
        // is stored until the commit.
        updater.SetClientSettings(clientSettings with { Profiles = profiles });
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    private static string Serialize(ClientSettingsDto settings)
    {
        // TransformJson changes the passed settings object before it is serialized, so the
        // caller's instance is modified too.
        ClientSettingsTransformer.TransformJson(settings);
        return JsonConvert.SerializeObject(settings, JsonSettings.Default);
    }
}
