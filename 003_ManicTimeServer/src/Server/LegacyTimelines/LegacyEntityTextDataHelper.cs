/*
 * Converts legacy entity text data between its XML form and key/value pairs. Reading strips a
 * leading byte order mark, parses the XML and yields one camel-cased pair per non-empty child
 * element of the root. Writing merges the extra values with an optional related activity id and
 * notes, turns each key into a Pascal-cased element, and wraps them in a root named from the
 * schema prefix and entity type. Only schemas listed in the prefix map produce text data.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// Maps a change log schema name to the prefix of the XML root name; for a schema missing here,
    /// GetTextData returns null.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" }
    };
    
    /// <summary>
    /// Runs lazily, so XDocument.Parse, and any XML parse error, happens only when the result is
    /// enumerated.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string? textData)
    {
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
            textData = textData.Substring(1);
        
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
            yield break;
        
        foreach (var element in root.Elements())
        {
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity") 
                continue;
            
            object value;
            // A numeric RelatedActivityId becomes an int; a non-numeric one falls through and is
            // kept as text.
            if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var relatedActivityId))
                value = relatedActivityId;
            else
                value = element.Value;

            yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relactedActivityId, string? activityNotes, ExpandoObject other)
    {
        return GetTextData(schemaName, entityTypeName, relactedActivityId, activityNotes, other);
    }
    
    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    private static string? GetTextData(
        string schemaName,
        string entityTypeName,
        int? relactedActivityId,
        string? activityNotes,
        ExpandoObject? other)
    {
        // Returns null when there is nothing to write: no extra values, no related activity id and
        // no notes.
        if (other == null || !other.Any())
            if (relactedActivityId == null && activityNotes == null)
                return null;
        
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
            return null;

        IEnumerable<KeyValuePair<string, object>> textDataValues = other ?? Enumerable.Empty<KeyValuePair<string, object>>();
        if (relactedActivityId != null)
            textDataValues = textDataValues.Append(new KeyValuePair<string, object>("RelatedActivityId", relactedActivityId.Value));
        if (activityNotes != null)
            textDataValues = textDataValues.Append(new KeyValuePair<string, object>("Notes", activityNotes));

        var textElements = textDataValues.Select(static a => new XElement(a.Key.ToPascalCase(), a.Value)).ToArray();
        if (!textElements.Any())
            return null;

        return new XElement(GetTextDataRootName(schemaName, entityTypeName), textElements)
            .ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
            throw new InvalidOperationException($"Unknown text data schema name: {schemaName}");

        // For example, prefix Application and entity type Activity give the root name
        // ApplicationActivityTextData.
        return prefix + entityTypeName + "TextData";
    }
}
