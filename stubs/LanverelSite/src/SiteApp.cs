// Stand-in for a remote Lanverel CMS site: a plain ASP.NET Core app that answers the HTTP
// endpoints that BaseODataImporter calls, from the data file site-data.json. It checks the access
// key and keeps the items that clients create or upload in memory. It is not the CMS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanverelSite
{
    public static class SiteApp
    {
        public const string AccessKeyHeader = "X-Access-Key";

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>Builds the site on the data file named by the "DataFile" setting, or the shipped one.</summary>
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var dataFile = app.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "site-data.json");
            var data = JObject.Parse(File.ReadAllText(dataFile));
            var gate = new object();
            var sites = (JArray)data["Sites"];
            var types = (JArray)data["Types"];
            var items = (JObject)data["Items"];

            app.Use(async (context, next) =>
            {
                if (context.Request.Headers[AccessKeyHeader] != (string)data["AccessKey"])
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsync("The access key was refused.");
                    return;
                }
                await next();
            });

            var siteList = sites.Select(s => new JObject { ["Id"] = s["Id"], ["Name"] = s["Name"] });
            const string multisite = "/Lanverel/Services/Multisite/Multisite.svc";
            const string moduleBuilder = "/Lanverel/Services/DynamicModules/ContentTypeService.svc";
            app.MapGet(multisite + "/", () => Wcf(siteList));
            app.MapGet(multisite + "/{siteId}/config/", (string siteId) =>
                Site(sites, siteId) is JObject site ? Json(new JObject { ["DataSources"] = site["DataSources"] }) : Results.NotFound());
            app.MapGet(moduleBuilder + "/", () => Wcf(data["Modules"]));
            app.MapGet(moduleBuilder + "/{moduleId}/types/", (string moduleId) =>
                Wcf(types.Where(t => Same(t["ModuleId"], moduleId)).Select(t => Without((JObject)t, "Fields", "ModuleId"))));
            app.MapGet(moduleBuilder + "/{moduleId}/types/{typeId}/", (string moduleId, string typeId) =>
                types.FirstOrDefault(t => Same(t["ModuleId"], moduleId) && Same(t["ContentTypeId"], typeId)) is JToken type
                    ? Json(new JObject { ["Fields"] = type["Fields"] }) : Results.NotFound());
            app.MapGet("/Lanverel/Services/MetaData/ModuleEditor.svc/custom/", (string contentType) =>
                types.FirstOrDefault(t => Same(t["ContentTypeName"], contentType)) is JToken type ? Wcf(type["Fields"]) : Results.NotFound());

            const string odata = "/api/default";
            app.MapGet(odata + "/sites", () =>
                Json(new JObject { ["value"] = new JArray(siteList) }));
            // Only $orderby, $select and the provider filters are read here; $filter, $top, $skip
            // and the other OData query options are ignored, whereas an OData service applies
            // them.
            app.MapGet(odata + "/{set}", (string set, HttpRequest request) =>
            {
                lock (gate)
                {
                    if (!(items[set] is JArray all))
                    {
                        return Results.NotFound();
                    }
                    var providers = Providers(sites, request.Query);
                    IEnumerable<JToken> found = all.Where(i => providers == null || providers.Contains((string)i["Provider"]));
                    // Only one property and an optional desc after a space are taken, and the
                    // values compare as text ignoring case, unlike OData, which accepts several
                    // comma-separated terms and orders each by its property's type.
                    var orderBy = ((string)request.Query["$orderby"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (orderBy.Length > 0)
                    {
                        found = orderBy.Length > 1 && orderBy[1] == "desc"
                            ? found.OrderByDescending(i => (string)i[orderBy[0]], StringComparer.OrdinalIgnoreCase)
                            : found.OrderBy(i => (string)i[orderBy[0]], StringComparer.OrdinalIgnoreCase);
                    }
                    return Json(new JObject { ["value"] = new JArray(found.Select(i => Select((JObject)i, request.Query))) });
                }
            });
            app.MapGet(odata + "/{set}({id})", (string set, string id, HttpRequest request) =>
            {
                lock (gate)
                {
                    return Find(items, set, id, Providers(sites, request.Query)) is JObject item ? Json(Select(item, request.Query)) : Results.NotFound();
                }
            });
            app.MapPost(odata + "/{set}", (string set, HttpRequest request, JsonBody body) =>
            {
                lock (gate)
                {
                    if (!(items[set] is JArray all))
                    {
                        return Results.NotFound();
                    }
                    var item = body.Value;
                    var parentId = (string)item["ParentId"];
                    var parent = parentId == null ? null : Find(items, null, parentId, null);
                    if (parentId != null && parent == null)
                    {
                        return Results.BadRequest("The parent item " + parentId + " does not exist.");
                    }
                    // A new item lives in the requested provider, else in its parent's.
                    item["Id"] = Guid.NewGuid().ToString();
                    item["Provider"] = (string)request.Query["sf_provider"] ?? (string)parent?["Provider"] ?? "";
                    all.Add(item);
                    return Results.Content(item.ToString(Formatting.None), "application/json", null, StatusCodes.Status201Created);
                }
            });
            app.MapPut(odata + "/{set}({id})/$value", (string set, string id, HttpRequest request, MediaBody body) =>
            {
                lock (gate)
                {
                    if (!(Find(items, set, id, Providers(sites, request.Query)) is JObject item))
                    {
                        return Results.NotFound();
                    }
                    // The uploaded bytes are dropped after they are counted, and only the content
                    // type and length stay on the item, whereas an OData media upload stores the
                    // stream itself.
                    item["MimeType"] = request.ContentType;
                    item["TotalSize"] = body.Bytes.Length;
                    return Results.NoContent();
                }
            });
            return app;
        }

        /// <summary>The request body as JSON.</summary>
        public sealed class JsonBody
        {
            public JObject Value { get; private set; }

            public static async System.Threading.Tasks.ValueTask<JsonBody> BindAsync(HttpContext context)
            {
                using var reader = new StreamReader(context.Request.Body);
                return new JsonBody { Value = JObject.Parse(await reader.ReadToEndAsync()) };
            }
        }

        /// <summary>The request body as bytes.</summary>
        public sealed class MediaBody
        {
            public byte[] Bytes { get; private set; }

            public static async System.Threading.Tasks.ValueTask<MediaBody> BindAsync(HttpContext context)
            {
                using var buffer = new MemoryStream();
                await context.Request.Body.CopyToAsync(buffer);
                return new MediaBody { Bytes = buffer.ToArray() };
            }
        }

        private static IResult Json(JToken value) => Results.Content(value.ToString(Formatting.None), "application/json");

        private static IResult Wcf(IEnumerable<JToken> list)
        {
            var array = new JArray(list.ToArray());
            return Json(new JObject { ["Items"] = array, ["TotalCount"] = array.Count });
        }

        private static bool Same(JToken value, string text) => string.Equals((string)value, text, StringComparison.OrdinalIgnoreCase);

        private static JObject Site(JArray sites, string siteId) => (JObject)sites.FirstOrDefault(s => Same(s["Id"], siteId));

        private static JObject Without(JObject value, params string[] names)
        {
            var copy = (JObject)value.DeepClone();
            foreach (var name in names)
            {
                copy.Remove(name);
            }
            return copy;
        }

        /// <summary>
        /// The providers an OData request may see: sf_provider alone when given, otherwise the
        /// providers linked in the sf_site site; null (all) when neither is given.
        /// </summary>
        private static List<string> Providers(JArray sites, IQueryCollection query)
        {
            if (!string.IsNullOrEmpty(query["sf_provider"]))
            {
                return new List<string> { query["sf_provider"] };
            }
            if (string.IsNullOrEmpty(query["sf_site"]))
            {
                return null;
            }
            return Site(sites, query["sf_site"])?["DataSources"].SelectMany(d => d["Links"]).Select(l => (string)l["ProviderName"]).ToList()
                ?? new List<string>();
        }

        /// <summary>The item with the id in the set (in any set when set is null) that the providers may see.</summary>
        private static JObject Find(JObject items, string set, string id, List<string> providers)
        {
            var sets = set == null ? items.Properties().Select(p => p.Value) : new[] { items[set] };
            return (JObject)sets.OfType<JArray>().SelectMany(a => a)
                .FirstOrDefault(i => Same(i["Id"], id) && (providers == null || providers.Contains((string)i["Provider"])));
        }

        /// <summary>The item with only the $select fields, when a $select is given.</summary>
        private static JObject Select(JObject item, IQueryCollection query)
        {
            var select = (string)query["$select"];
            if (string.IsNullOrWhiteSpace(select))
            {
                return item;
            }
            var names = select.Split(',').Select(n => n.Trim());
            return new JObject(item.Properties().Where(p => names.Contains(p.Name, StringComparer.OrdinalIgnoreCase)));
        }
    }
}
