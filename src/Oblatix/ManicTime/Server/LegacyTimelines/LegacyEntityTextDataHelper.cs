/*
 * Converts between legacy XML text-data strings and key/value pairs. Reading takes each child of
 * the root element as a camel-cased key and its text as the value. Writing does the reverse: each
 * value becomes a Pascal-cased child element under a root named from a schema prefix plus the
 * entity type name. Writing returns null when there is nothing to store or the schema is not in
 * the prefix table.
 */
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
	/// <summary>
	/// Only these four schemas can produce text data; any other schema name makes GetTextData
	/// return null.
	/// </summary>
	private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new Dictionary<string, string>
	{
		{
			ChangeLogSchemas.Application.Type.Name,
			"Application"
		},
		{
			ChangeLogSchemas.Document.Type.Name,
			"Document"
		},
		{
			ChangeLogSchemas.ComputerUsage.Type.Name,
			"ComputerUsage"
		},
		{
			ChangeLogSchemas.Tag.Type.Name,
			"Tag"
		}
	};

	public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
	{
		// Drops a leading byte-order-mark character so the string handed to XDocument.Parse begins
		// with the XML itself.
		if (!string.IsNullOrEmpty(textData) && textData[0] == '\ufeff')
		{
			textData = textData.Substring(1);
		}
		XElement root = ((!string.IsNullOrEmpty(textData)) ? XDocument.Parse(textData).Root : null);
		if (root == null)
		{
			yield break;
		}
		foreach (XElement item in root.Elements())
		{
			// Self-closing elements such as <Notes/> and the IsOvernightActivity element produce
			// no pair at all.
			if (item.IsEmpty || item.Name.LocalName == "IsOvernightActivity")
			{
				continue;
			}
			object obj;
			// For example, <RelatedActivityId>42</RelatedActivityId> yields ("relatedActivityId",
			// 42), while a non-numeric value stays a string.
			if (item.Name.LocalName == "RelatedActivityId" && int.TryParse(item.Value, out var result))
			{
				obj = result;
			}
			else
			{
				obj = item.Value;
			}
			yield return new KeyValuePair<string, object>(item.Name.LocalName.ToCamelCase(), obj);
		}
	}

	public static string GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId, string activityNotes, ExpandoObject other)
	{
		return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
	}

	public static string GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject other)
	{
		return GetTextData(schemaName, entityTypeName, null, null, other);
	}

	private static string GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string notes, ExpandoObject other)
	{
		// If there are no extra values, output happens only when a related activity id or notes
		// are given.
		if (other == null || !other.Any())
		{
			if (!relatedActivityId.HasValue && notes == null)
			{
				return null;
			}
		}
		// Checked here first, so the exception in GetTextDataRootName is not raised through this
		// path.
		if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
		{
			return null;
		}
		IEnumerable<KeyValuePair<string, object>> values = other ?? Enumerable.Empty<KeyValuePair<string, object>>();
		if (relatedActivityId.HasValue)
		{
			values = values.Append(new KeyValuePair<string, object>("RelatedActivityId", relatedActivityId.Value));
		}
		if (notes != null)
		{
			values = values.Append(new KeyValuePair<string, object>("Notes", notes));
		}
		// Keys are Pascal-cased to mirror the camel-casing applied when reading.
		XElement[] array = values.Select((KeyValuePair<string, object> x) => new XElement(x.Key.ToPascalCase(), x.Value)).ToArray();
		if (!array.Any())
		{
			return null;
		}
		XName textDataRootName = GetTextDataRootName(schemaName, entityTypeName);
		return new XElement(textDataRootName, array).ToString(SaveOptions.DisableFormatting);
	}

	private static XName GetTextDataRootName(string schemaName, string entityTypeName)
	{
		if (!TextDataRootPrefixBySchemaName.TryGetValue(schemaName, out var value))
		{
			throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
		}
		// For example, prefix "Tag" with entity type "Group" gives the root element
		// TagGroupTextData.
		return value + entityTypeName + "TextData";
	}
}
