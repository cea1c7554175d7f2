/*
 * Builds the JSON value of a link field as a one-element array holding a single link object,
 * serialized without indentation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Syridor.Odata.Importers.Models
{
    /// <summary>
    /// Builds the JSON value of a Lanverel link field.
    /// </summary>
    public static class LanverelLinkField
    {
        //====================  LINK
        public static string CreateLinkJson(
            string href,
            string text = null,
            string target = null,
            string queryParams = null,
            string anchor = null,
            string tooltip = null,
            string type = null,
            Guid? id = null,
            string sfref = null,
            JArray classList = null,
            JObject attributes = null)
        {
            // A null, empty or whitespace href throws before any JSON is built; valid hrefs are
            // trimmed.
            if (string.IsNullOrWhiteSpace(href))
                throw new ArgumentException("href is required.", nameof(href));

            // Null text, target, tooltip, sfref and attributes are written as explicit JSON nulls
            // rather than omitted. In contrast, queryParams and anchor default to empty strings
            // and classList to an empty array. A missing id gets a new GUID in hyphenated "D"
            // form, so calls without an id yield different ids.
            var link = new JObject
            {
                ["id"] = (id ?? Guid.NewGuid()).ToString("D"),             // standard GUID string
                ["href"] = href.Trim(),                                     // URL
                ["sfref"] = sfref == null ? JValue.CreateNull() : (JToken)sfref,    // sf://<provider>/<folder>/<id> for internal content
                ["text"] = text == null ? JValue.CreateNull() : (JToken)text,
                ["target"] = target == null ? JValue.CreateNull() : (JToken)target,        // "_blank" | "_self" | "_parent" | "_top" or null
                ["queryParams"] = queryParams ?? "",
                ["anchor"] = anchor ?? "",
                ["tooltip"] = tooltip == null ? JValue.CreateNull() : (JToken)tooltip,
                ["type"] = string.IsNullOrWhiteSpace(type) ? "URL" : type.Trim(),
                ["classList"] = classList ?? new JArray(),
                ["attributes"] = attributes ?? (JToken)JValue.CreateNull()
            };

            // For example, CreateLinkJson("/about ") returns [{"id":"<new
            // guid>","href":"/about","sfref":null,...,"type":"URL","classList":[],"attributes":null}],
            // with a blank type defaulting to "URL".
            return new JArray(link).ToString(Formatting.None);
        }
    }
}
