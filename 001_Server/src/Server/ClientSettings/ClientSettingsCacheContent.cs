/*
 * Immutable pair of a merged client-settings JSON document and the quoted ETag computed from it.
 */
namespace Oblatix.ManicTime.Server.ClientSettings
{
    public class ClientSettingsCacheContent
    {
        public string? Content { get; }
        public string Etag { get; }

        public ClientSettingsCacheContent(string? content, string etag)
        {
            Content = content;
            Etag = etag;
        }
    }
}
