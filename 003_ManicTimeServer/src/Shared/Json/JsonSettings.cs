using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Json;

public static class JsonSettings
{
    /// <summary>camelCase members, enums as camelCase strings, nulls left out; dictionary keys kept as they are.</summary>
    public static readonly JsonSerializerSettings Default = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
        Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) },
        NullValueHandling = NullValueHandling.Ignore
    };

    public static readonly JsonSerializer DefaultSerializer = JsonSerializer.Create(Default);
}
