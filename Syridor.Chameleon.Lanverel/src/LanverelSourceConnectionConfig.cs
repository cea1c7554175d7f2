/*
 * Builds and reads two kinds of Lanverel connection string: a link form that carries only a
 * positive connection id, and a credentials form that carries a URL and an access key. The
 * credentials form is read from JSON, or from an older "url|key" text. Apart from
 * ToConnectionString, which writes the properties exactly as they are stored, every path that
 * takes a URL passes it through NormalizeUrl. The key is trimmed of whitespace and byte order mark
 * characters in every path except the older pipe branch.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Syridor.Chameleon.Lanverel
{
    /// <summary>
    /// Connection parameters for Lanverel OData API (single source for odata.importerV2).
    /// Connection string = JSON with Url and AccessKey.
    /// </summary>
    public sealed class LanverelSourceConnectionConfig
    {
        /// <summary>Base URL of the Lanverel instance (with or without trailing slash).</summary>
        public string Url { get; set; }

        /// <summary>Lanverel API Access Key.</summary>
        public string AccessKey { get; set; }
        
        /// <summary>
        /// Set only by FromLanverelConnection, and never written by ToConnectionString.
        /// </summary>
        public int? LanverelConnectionId { get; set; }

        /// <summary>
        /// Succeeds only for a JSON object whose id token reads as an integer above zero. For
        /// example, {"LanverelConnectionId":"7"} gives 7, while 0 or -3 returns false and leaves
        /// the out value at 0.
        /// </summary>
        public static bool TryParseLink(string connectionString, out int lanverelConnectionId)
        {
            lanverelConnectionId = 0;
            // This prefix check turns away pipe-form and other non-JSON strings before any parse
            // is tried.
            if (string.IsNullOrWhiteSpace(connectionString) ||
                !connectionString.Trim().StartsWith("{", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(connectionString);
                // The JObject indexer is case-sensitive, so only these two spellings are found,
                // and PascalCase wins when both are present.
                var token = json["LanverelConnectionId"] ?? json["lanverelConnectionId"];
                if (token == null)
                {
                    return false;
                }

                if (int.TryParse(token.ToString(), out var id) && id > 0)
                {
                    lanverelConnectionId = id;
                    return true;
                }
            }
            catch
            {
                // Not a connection-link JSON payload.
            }

            return false;
        }

        /// <summary>
        /// The id is not validated here, so passing 0 writes a string that TryParseLink rejects.
        /// </summary>
        public static string ToLinkConnectionString(int lanverelConnectionId)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                LanverelConnectionId = lanverelConnectionId
            });
        }

        /// <summary>
        /// A null key becomes "". Whitespace is trimmed first and byte order mark characters after
        /// that.
        /// </summary>
        public static string ToCredentialsConnectionString(string url, string accessKey)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                Url = NormalizeUrl(url),
                AccessKey = (accessKey ?? "").Trim().Trim('\uFEFF')
            });
        }
        
        public static LanverelSourceConnectionConfig FromLanverelConnection(int lanverelConnectionId, string url, string accessKey)
        {
            return new LanverelSourceConnectionConfig
            {
                LanverelConnectionId = lanverelConnectionId,
                Url = NormalizeUrl(url),
                AccessKey = (accessKey ?? "").Trim().Trim('\uFEFF')
            };
        }

        /// <summary>
        /// Parses connection string: JSON {"Url":"...","AccessKey":"..."} or legacy "url|accessKey".
        /// </summary>
        public static bool TryParse(string connectionString, out LanverelSourceConnectionConfig config)
        {
            config = null;
            if (string.IsNullOrWhiteSpace(connectionString))
                return false;

            var trimmed = connectionString.Trim();

            // In the JSON branch, a blank field or a parse error returns false; the pipe form is
            // not tried as a fallback.
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    var json = Newtonsoft.Json.Linq.JObject.Parse(trimmed);
                    var url = json["Url"]?.ToString() ?? json["url"]?.ToString();
                    var accessKey = json["AccessKey"]?.ToString() ?? json["accessKey"]?.ToString();
                    if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(accessKey))
                        return false;
                    config = new LanverelSourceConnectionConfig
                    {
                        Url = NormalizeUrl(url),
                        AccessKey = accessKey.Trim().Trim('\uFEFF')
                    };
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            var sep = trimmed.LastIndexOf('|');
            if (sep > 0 && sep < trimmed.Length - 1)
            {
                var url = trimmed.Substring(0, sep).Trim();
                // The key here is only whitespace-trimmed.
                var accessKey = trimmed.Substring(sep + 1).Trim();
                if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(accessKey))
                    return false;
                config = new LanverelSourceConnectionConfig
                {
                    Url = NormalizeUrl(url),
                    AccessKey = accessKey
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds connection string suitable for odata.importerV2 (JSON with Url and AccessKey).
        /// </summary>
        public string ToConnectionString()
        {
            // LanverelConnectionId is left out, so the result is read by TryParse and not by
            // TryParseLink.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { Url = Url, AccessKey = AccessKey });
        }

        /// <summary>
        /// Normalizes URL: trims, adds https:// when no scheme is given and ensures a single trailing slash.
        /// </summary>
        public static string NormalizeUrl(string url)
        {
            var s = (url ?? "").Trim();
            if (string.IsNullOrEmpty(s))
                return "";
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "https://" + s;
            s = s.TrimEnd('/');
            return s + "/";
        }
    }
}
