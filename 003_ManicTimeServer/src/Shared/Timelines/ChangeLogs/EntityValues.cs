/*
 * Wraps an entity's values as one JSON object. It is built from name/value pairs or parsed from
 * stored JSON, merged with updates and written back out. Merge and ToJObject work on deep copies,
 * so edits to their results leave these values unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>An entity's named values ("name", "color", "groupId", "timeInterval"...), as JSON.</summary>
public class EntityValues
{
    private readonly JObject _values;

    private EntityValues(JObject values)
    {
        _values = values;
    }

    public static EntityValues CreateNonNullValues(KeyValuePair<string, object>[] values)
    {
        var json = new JObject();
        // Pairs with a null value are skipped, so that name is absent rather than stored as JSON
        // null.
        foreach (var value in values.Where(v => v.Value != null))
            json[value.Key] = JToken.FromObject(value.Value, JsonSettings.DefaultSerializer);
        return new EntityValues(json);
    }

    /// <summary>Reads JSON values; a time stays as written, with its offset.</summary>
    public static EntityValues Parse(string json)
    {
        if (json == null)
            return null;
        // With date parsing off, a date string stays a string, so its written offset is not
        // converted away.
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return new EntityValues(JObject.Load(reader));
    }

    public IEnumerable<string> Names => _values.Properties().Select(p => p.Name);

    /// <summary>
    /// A missing name or an explicit JSON null both give default(T).
    /// </summary>
    public T Get<T>(string name) => _values[name] is { Type: not JTokenType.Null } token ? token.ToObject<T>(JsonSettings.DefaultSerializer) : default;

    /// <summary>These values with those of <paramref name="update"/> over them.</summary>
    public EntityValues Merge(EntityValues update)
    {
        var merged = (JObject)_values.DeepClone();
        // Update's names replace whole values, nested objects included; names found only here
        // stay. For example, {name:a, color:1} merged with {color:2} gives {name:a, color:2}.
        foreach (var property in update._values.Properties())
            merged[property.Name] = property.Value.DeepClone();
        return new EntityValues(merged);
    }

    public JObject ToJObject() => (JObject)_values.DeepClone();

    public string ToJson() => _values.ToString(Formatting.None);
}
