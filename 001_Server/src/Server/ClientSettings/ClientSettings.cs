/*
 * Holds the stored client settings and turns either the global JSON or one profile's JSON into a
 * settings DTO.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ClientSettings
{
    public record ClientSettings(
        string? Content,
        bool Enabled,
        string? Global,
        IReadOnlyList<ClientSettingsProfile> Profiles)
    {
        public ClientSettingsDto DeserializeGlobal() => Deserialize(Global);

        /// <summary>
        /// Takes the first profile with that id; an unknown id or null content gives a new empty
        /// DTO rather than null.
        /// </summary>
        public ClientSettingsDto DeserializeProfile(string id) => Deserialize(Profiles.FirstOrDefault(p => p.Id == id)?.Content);

        private ClientSettingsDto Deserialize(string? content) => content != null ? JsonConvert.DeserializeObject<ClientSettingsDto>(content) : new ClientSettingsDto();
    }
}
