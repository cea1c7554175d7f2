/*
 * Turns a field type label from a Lanverel content type definition into one of eight canonical
 * importer tokens, or an empty string when nothing matches. MapToCanonical first has the
 * related-media helper strip a cardinality suffix, then collapses whitespace and looks the result
 * up case-insensitively in the alias table. If that fails, it accepts a label that already spells
 * a canonical token once spaces are removed. As a last step it defers to the related-media
 * helper's kind classification and that kind's canonical import type.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Syridor.Chameleon.Shared.Lanverel;

/// <summary>
/// Normalizes legacy or display labels for Lanverel content type definition field types to a single canonical
/// token used by the Chameleon importer and UI constraint panel (avoids casing / spacing mismatches).
/// </summary>
public static class LanverelImporterFieldTypeAliases
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so entries that differ only by case, such as "Rich
    /// text" and "Rich Text", address the same slot. The indexer-style initializer lets the later
    /// entry overwrite the earlier one instead of throwing. Keys are written single-spaced to match
    /// the normalized lookup text.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Short text"] = "ShortText",
        ["Long text"] = "LongText",
        ["Rich text"] = "LongText",
        ["Rich Text"] = "LongText",
        ["Rich Content"] = "LongText",
        ["Textarea"] = "LongText",
        ["Textarea (max)"] = "LongText",
        ["Html"] = "LongText",
        ["Number"] = "Number",
        ["Numeric"] = "Number",
        ["Integer"] = "Number",
        ["Decimal"] = "Number",
        ["Datetime"] = "DateTime",
        ["DateTime"] = "DateTime",
        ["Date"] = "DateTime",
        ["Date and time"] = "DateTime",
        ["Date Picker"] = "DateTime",
        ["Date Picker with time"] = "DateTime",
        ["Yes / No"] = "YesNo",
        ["Yes/No"] = "YesNo",
        ["True / False"] = "YesNo",
        ["Toggle"] = "YesNo",
        ["Checkbox"] = "YesNo",
        ["Email"] = "ShortText",
        ["Url"] = "ShortText",
        ["Label"] = "ShortText",
        ["Choices"] = "ShortText",
        ["Classification"] = "ShortText",
        ["GUID (Globally unique identifier)"] = "ShortText",
        ["Related data"] = "RelatedImage",
        ["Related media (images, videos, files)"] = "RelatedImage",
        ["Related media"] = "RelatedImage",
        ["RelatedMedia"] = "RelatedImage",
        ["RelatedData"] = "RelatedImage",
        ["Related image"] = "RelatedImage",
        ["Image"] = "RelatedImage",
        ["Single image"] = "RelatedImage",
        ["Related document"] = "RelatedDocument",
        ["RelatedDocument"] = "RelatedDocument",
        ["Document"] = "RelatedDocument",
        ["Related video"] = "RelatedVideo",
        ["RelatedVideo"] = "RelatedVideo",
        ["Video"] = "RelatedVideo"
    };

    /// <summary>
    /// Returns canonical importer type string, or an empty string if the type is not importer-supported via aliases.
    /// </summary>
    public static string MapToCanonical(string incomingTypeName)
    {
        // Null, empty and whitespace-only input give an empty string, the same result as an
        // unsupported type.
        if (string.IsNullOrWhiteSpace(incomingTypeName))
            return "";

        var stripped = LanverelRelatedMediaFieldHelper.StripCardinalitySuffix(incomingTypeName);
        // Runs of any whitespace collapse to one space after trimming, so "  Date   and time "
        // becomes "Date and time" and maps to "DateTime".
        var trimmed = Regex.Replace(stripped.Trim(), "\\s+", " ");
        if (Aliases.TryGetValue(trimmed, out var mapped) && !string.IsNullOrEmpty(mapped))
            return mapped;

        foreach (var kv in Aliases)
        {
            if (string.Equals(kv.Key, trimmed, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        }

        // Accepts labels that are already canonical tokens written with spaces. The collapsed text
        // is returned in its incoming casing, so "yes no" yields "yesno".
        var collapsed = trimmed.Replace(" ", "");
        if (string.Equals(collapsed, "ShortText", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "LongText", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "DateTime", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "YesNo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "RelatedImage", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "RelatedDocument", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "RelatedVideo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(collapsed, "Number", StringComparison.OrdinalIgnoreCase))
        {
            return collapsed;
        }

        // The helper classifies the stripped name, not the whitespace-normalized one, and its
        // canonical import type is returned when non-empty; otherwise the label is treated as
        // unsupported.
        var kind = LanverelRelatedMediaFieldHelper.ClassifyKind(stripped, stripped, null, null, false);
        var fromKind = LanverelRelatedMediaFieldHelper.GetCanonicalImportType(kind);
        if (!string.IsNullOrEmpty(fromKind))
            return fromKind;

        return "";
    }
}
