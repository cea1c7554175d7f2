using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syridor.Odata.Importers.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
#if NETFRAMEWORK
using Syridor.Chameleon.SQL.SQL.Models.ServerClientContracts;
#endif

namespace Syridor.Odata.Importers
{
    /// <summary>
    /// Calls a remote Lanverel site over HTTP. Every call is synchronous and sends the access key
    /// in the <see cref="AccessKeyHeader"/> request header; paths come from EndpointConstants.
    /// </summary>
    public class BaseODataImporter
    {
        public const string AccessKeyHeader = "X-Access-Key";

        private static readonly HttpClient Http = new HttpClient();

        private static readonly Regex ClrTypeName = new Regex(@"^[A-Za-z_]\w*(\.[A-Za-z_]\w*)+$");

        private readonly string baseUrl;
        private readonly string accessKey;

        public BaseODataImporter(string baseUrl, string accessKey)
        {
            this.baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
            this.accessKey = accessKey ?? "";
        }

        /// <summary>
        /// The site list, as {Items:[{Id, Name}], TotalCount}.
        /// </summary>
        public string GetRemoteServerInfo()
        {
            return this.GetString(EndpointConstants.LegacyMultisiteEndpoint);
        }

        /// <summary>
        /// The site's module configuration: {DataSources:[{Name, Title, ModuleId, Links}]}.
        /// </summary>
        public string GetLanverelModulesForSite(string siteId)
        {
            return this.GetString(EndpointConstants.LegacySiteModulesEndpoint(siteId));
        }

        /// <summary>
        /// "ModuleDetails" holds the module-builder modules whose name or title is moduleName, and
        /// "ContentTypes" the first one's types. A module that the module builder does not know,
        /// such as a built-in one, gives empty Items in both.
        /// </summary>
        public Dictionary<string, object> GetSiteModuleDetails(string moduleName)
        {
            var name = (moduleName ?? "").Trim();
            var modules = this.GetGlobalJson<LanverelWCFResponse<LanverelModuleResponse>>(EndpointConstants.LegacyModuleBuilderModules());
            var matching = (modules?.Items ?? new List<LanverelModuleResponse>())
                .Where(m => string.Equals(m.ContentTypeName, name, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(m.ContentTypeTitle, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            LanverelWCFResponse<LanverelModuleTypesResponse> types = null;
            if (matching.Count > 0)
            {
                types = this.GetGlobalJson<LanverelWCFResponse<LanverelModuleTypesResponse>>(EndpointConstants.LegacyModuleInfo(matching[0].ModuleId.ToString()));
            }

            return new Dictionary<string, object>
            {
                { "ModuleDetails", new LanverelWCFResponse<LanverelModuleResponse> { Items = matching, TotalCount = matching.Count } },
                { "ContentTypes", types ?? new LanverelWCFResponse<LanverelModuleTypesResponse> { Items = new List<LanverelModuleTypesResponse>() } }
            };
        }

        /// <summary>
        /// GETs a site-root-relative URL and parses the reply as T. A 404 or an empty reply gives
        /// the default of T; other failures throw.
        /// </summary>
        public T GetGlobalJson<T>(string relativeUrl)
        {
            using (var response = this.Send(HttpMethod.Get, relativeUrl, null))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return default(T);
                }

                var body = Read(response);
                return string.IsNullOrWhiteSpace(body) ? default(T) : JsonConvert.DeserializeObject<T>(body);
            }
        }

        /// <summary>
        /// True when the type id is a full CLR-style type name (dotted identifiers), which
        /// EndpointConstants.ModuleEditorCustom can look up.
        /// </summary>
        public static bool CanUseModuleEditorFallback(string typeId)
        {
            return !string.IsNullOrWhiteSpace(typeId) && ClrTypeName.IsMatch(typeId.Trim());
        }

        /// <summary>
        /// The item of the OData entity set with the given id, or null when it does not exist.
        /// </summary>
        public object GetItem(string odataSegment, Guid id, Guid siteId, string provider, string culture, string query)
        {
            var url = EntitySetUrl(odataSegment) + "(" + id.ToString("D") + ")" + ItemQuery(siteId, provider, culture);
            if (!string.IsNullOrWhiteSpace(query))
            {
                url += "&" + query.Trim().TrimStart('?', '&');
            }

            return this.GetGlobalJson<JObject>(url);
        }

        /// <summary>
        /// Creates an image item in the library (and folder, when given), then uploads its bytes as
        /// the item's media stream. A failed call returns null, with the HTTP detail.
        /// autoCreateMissingTaxonomyTerms is not read: only the given term id is assigned.
        /// </summary>
        public Guid? TryUploadLibraryImageAndGetId(byte[] bytes, string title, string mime, string urlName, string fileStem,
            string odataSegment, string contentTypeFullName, Guid siteId, string provider, string culture, Guid taxonomyId,
            Guid libraryId, Guid folderId, bool autoCreateMissingTaxonomyTerms, out string httpDetail)
        {
            httpDetail = null;
            var item = new JObject
            {
                ["@odata.type"] = "#" + contentTypeFullName,
                ["Title"] = title,
                ["UrlName"] = urlName
            };
            if (libraryId != Guid.Empty)
            {
                item["ParentId"] = libraryId;
            }
            if (folderId != Guid.Empty)
            {
                item["FolderId"] = folderId;
            }
            if (taxonomyId != Guid.Empty)
            {
                item["Category"] = new JArray(taxonomyId);
            }

            var setUrl = EntitySetUrl(odataSegment);
            var query = ItemQuery(siteId, provider, culture);
            try
            {
                Guid id;
                using (var created = this.Send(HttpMethod.Post, setUrl + query, new StringContent(item.ToString(), Encoding.UTF8, "application/json")))
                {
                    id = (Guid)JObject.Parse(Read(created))["Id"];
                }

                var media = new ByteArrayContent(bytes ?? new byte[0]);
                media.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(mime) ? "application/octet-stream" : mime);
                media.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = fileStem };
                using (var uploaded = this.Send(HttpMethod.Put, setUrl + "(" + id.ToString("D") + ")/$value" + query, media))
                {
                    Read(uploaded);
                }

                return id;
            }
            catch (HttpRequestException ex)
            {
                // Read throws for a failed reply with its status and body, which become the detail.
                httpDetail = ex.Message;
                return null;
            }
        }

#if NETFRAMEWORK
        /// <summary>
        /// Posts the SQL command and its parameters; the reply is {"value": "&lt;JSON text&gt;"}.
        /// </summary>
        public JObject ImportSQLItem(SqlImportData data)
        {
            using (var response = this.Send(HttpMethod.Post, EndpointConstants.ImportSQLItemUrl,
                new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")))
            {
                return JObject.Parse(Read(response));
            }
        }
#endif

        private static string EntitySetUrl(string odataSegment)
        {
            return EndpointConstants.ODataWebServiceUrlPath + "/" + (odataSegment ?? "").Trim().Trim('/');
        }

        private static string ItemQuery(Guid siteId, string provider, string culture)
        {
            var query = "?sf_site=" + siteId.ToString("D");
            if (!string.IsNullOrWhiteSpace(provider))
            {
                query += "&sf_provider=" + Uri.EscapeDataString(provider.Trim());
            }
            if (!string.IsNullOrWhiteSpace(culture))
            {
                query += "&sf_culture=" + Uri.EscapeDataString(culture.Trim());
            }
            return query;
        }

        private string GetString(string relativeUrl)
        {
            using (var response = this.Send(HttpMethod.Get, relativeUrl, null))
            {
                return Read(response);
            }
        }

        private HttpResponseMessage Send(HttpMethod method, string relativeUrl, HttpContent content)
        {
            var request = new HttpRequestMessage(method, this.baseUrl + "/" + relativeUrl.TrimStart('/')) { Content = content };
            request.Headers.Add(AccessKeyHeader, this.accessKey);
            return Http.SendAsync(request).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The body of a successful reply; any other reply throws with its status and body.
        /// </summary>
        private static string Read(HttpResponseMessage response)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException("HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ": " + body);
            }
            return body;
        }
    }
}
