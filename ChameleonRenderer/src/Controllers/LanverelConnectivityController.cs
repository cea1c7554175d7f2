/*
 * Exposes an HTTP API that lets a migration wizard reach remote Lanverel servers through
 * BaseODataImporter, keep connection records and import mappings in repositories, and browse
 * sites, modules, content types and fields. Most schema endpoints first await
 * LanverelInitState.EnsureInitializedAsync for the connection, then read the per-connection data
 * that it and LanverelContentTypesCache share across requests; a few endpoints call the remote
 * server live on every request instead. Editing a saved mapping or template runs
 * BuildClassicImportMappingEditResponseAsync, which reports progress to
 * LongRunningOperationRegistry, finds the module through several matching fallbacks and loads its
 * fields. A static semaphore lets only one xlsx export run at a time, and most failures come back
 * as JSON bodies carrying success false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ChameleonRenderer.Models;
using ChameleonRenderer.Repositories;
using ChameleonRenderer.Services;
using Syridor.Odata.Importers;
using Syridor.Odata.Importers.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ChameleonRenderer.Controllers {
    /// <summary>
    /// The [controller] token takes the class name without its Controller suffix, so every action
    /// below is reached at api/LanverelConnectivity/ followed by its Route value; GetParentList
    /// answers on two such paths.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class LanverelConnectivityController : ControllerBase {
        /// <summary>
        /// Supplies the Lanverel connection records, whose Url and AccessKey build each
        /// BaseODataImporter here, and stores mappings and import mapping templates.
        /// </summary>
        private readonly ILanverelRepository _lanverelRepo;
        /// <summary>
        /// Per-connection store of content-type objects, read as one flat list with
        /// GetAllForConnection or per module key with GetByModule and GetByModuleCaseInsensitive;
        /// GetModuleContentTypes writes to it through SetByModule under each alias it builds.
        /// </summary>
        private readonly LanverelContentTypesCache _contentTypesCache;
        /// <summary>
        /// Per-connection initialization state: EnsureInitializedAsync reports success and counts,
        /// the GetCached methods serve the sites, site nodes and providers it holds, and
        /// ResolveDataSourceName turns a tree node id into a module key.
        /// </summary>
        private readonly LanverelInitState _initState;
        /// <summary>
        /// Used, together with _importRepository, only by GetDistinctImportSourceTypes, which works
        /// on generic source connections instead of the Lanverel records.
        /// </summary>
        private readonly IConnectionRepository _connectionRepository;
        private readonly IImportRepository _importRepository;
        private readonly ILogger<LanverelConnectivityController> _logger;
        /// <summary>
        /// Writes content-type, module and exception entries to a log file whose LogFilePath
        /// several responses hand back to the client.
        /// </summary>
        private readonly LanverelSchemaLogger _schemaLogger;
        /// <summary>
        /// Receives the Begin, Update, Fail and Complete calls made by
        /// BuildClassicImportMappingEditResponseAsync, so a client can follow the progress of a
        /// mapping edit load.
        /// </summary>
        private readonly LongRunningOperationRegistry _longRunningOps;

        /// <summary>
        /// Static because ASP.NET Core creates a controller per request, so an instance field would
        /// not be shared; a count of one makes it a mutex across all requests. ExportToExcel tries
        /// it without waiting and answers 429 while another export holds it.
        /// </summary>
        private static readonly SemaphoreSlim _exportLock = new SemaphoreSlim(1, 1);

        private static string NormalizeLanverelUrl(string url) {
            string u = (url ?? "").Trim();
            if (string.IsNullOrWhiteSpace(u)) {
                return "";
            }

            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                u = "https://" + u;
            }

            u = u.TrimEnd('/');
            return u + "/";
        }

        /// <summary>
        /// Every dependency arrives through dependency injection; apart from these references and
        /// the static export lock the controller keeps no state between requests.
        /// </summary>
        public LanverelConnectivityController(
            ILanverelRepository lanverelRepo,
            LanverelContentTypesCache contentTypesCache,
            LanverelInitState initState,
            IConnectionRepository connectionRepository,
            IImportRepository importRepository,
            ILogger<LanverelConnectivityController> logger,
            LanverelSchemaLogger schemaLogger,
            LongRunningOperationRegistry longRunningOps) {
            _lanverelRepo = lanverelRepo;
            _contentTypesCache = contentTypesCache;
            _initState = initState;
            _connectionRepository = connectionRepository;
            _importRepository = importRepository;
            _logger = logger;
            _schemaLogger = schemaLogger;
            _longRunningOps = longRunningOps;
        }

        /// <summary>
        /// Reports where schema diagnostics go: logFile comes from the logger, while logDirectory
        /// is computed here from the process's current directory at request time and does not
        /// consult the logger.
        /// </summary>
        [HttpGet]
        [Route("GetSchemaLogInfo")]
        public ActionResult GetSchemaLogInfo() =>
            Ok(new { success = true, context = "CHAM-SF-SCHEMA", logFile = _schemaLogger.LogFilePath, logDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Logs") });

        /// <summary>
        /// Probes credentials without storing them: it builds an importer from the normalized URL
        /// and trimmed key and treats any exception from GetRemoteServerInfo as a failed
        /// connection. Success and failure both come back as HTTP 200, so clients must read the
        /// success flag; on failure, message carries ex.Message and details the full exception text
        /// including its stack trace.
        /// </summary>
        [HttpPost]
        [Route("TestConnection")]
        public ActionResult TestConnection([FromBody] TestLanverelConnectionRequest request) {
            // A missing body, URL or key gives the same failure shape as a thrown exception, with
            // details set to null, and no remote call is made; whitespace-only values count as
            // missing.
            if (request == null || string.IsNullOrWhiteSpace(request.Url) || string.IsNullOrWhiteSpace(request.AccessKey)) {
                return Ok(new { success = false, title = "Connection failed", message = "URL and access key are required.", details = (string)null });
            }

            try {
                string normalizedUrl = NormalizeLanverelUrl(request.Url);
                string accessKey = request.AccessKey.Trim();
                var caller = new BaseODataImporter(normalizedUrl, accessKey);
                caller.GetRemoteServerInfo();
                return Ok(new { success = true, message = "Connection succeeded." });
            }
            catch (Exception ex) {
                return Ok(new { success = false, title = "Connection failed", message = "The connection to the remote server failed: " + ex.Message, details = ex.ToString() });
            }
        }

        [HttpPost]
        [Route("InvalidateConnectionCaches")]
        /// <summary>Call after edit/reload so next Ensure* run re-fetches from Lanverel.</summary>
        public async Task<ActionResult> InvalidateConnectionCaches([FromBody] InvalidateLanverelCachesRequest request) {
            // The connection must exist in the repository before anything is cleared, so an
            // unknown id gets 404 and leaves both stores as they are; a valid id clears the init
            // state and the content-types cache for that id only, and other connections keep their
            // data.
            if (request == null || request.ConnectionId <= 0)
                return BadRequest(new { success = false, message = "connectionId is required." });
            var conn = await _lanverelRepo.GetConnectionById(request.ConnectionId);
            if (conn == null)
                return NotFound(new { success = false, message = "Connection was not found." });
            _initState.Clear(request.ConnectionId);
            _contentTypesCache.Clear(request.ConnectionId);
            return Ok(new { success = true });
        }

        /// <summary>
        /// Returns every stored connection with a live reachability check: the servers are called
        /// one after another, so the response time is the sum of all calls, including however long
        /// an unreachable server takes to fail. The status fields set in the loop change the loaded
        /// objects in memory; no call in this method writes them back through the repository.
        /// </summary>
        [HttpGet]
        [Route("GetAvailableConnectionStrings")]
        public async Task<ActionResult> GetAvailableConnectionStrings(string? platform = null, int connectionId = -1) {
            try {
                var connections = await _lanverelRepo.GetConnections();

                // Validate each connection's availability
                foreach (var connection in connections) {
                    try {
                        var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
                        var responseString = caller.GetRemoteServerInfo();
                        connection.LastConnectionDate = DateTime.Now;
                        connection.RawSiteResponse = responseString;
                        connection.IsOffline = false;
                    }
                    catch (Exception) {
                        connection.IsOffline = true;
                    }
                }

                // The projection leaves AccessKey out of the listed data; the remaining status
                // values reflect the checks just made in the loop above.
                var connStrings = connections.Select(c => new {
                    Id = c.Id,
                    Name = c.Name,
                    Url = c.Url,
                    LastConnectionDate = c.LastConnectionDate,
                    RawSiteResponse = c.RawSiteResponse,
                    IsOffline = c.IsOffline
                }).ToList();

                return Ok(connStrings);
            }
            catch (Exception ex) {
                return StatusCode(500, new { success = false, message = $"Error retrieving connection strings: {ex.Message}" });
            }
        }

        /// <summary>
        /// Normalizes the URL before saving so the stored value has the same form TestConnection
        /// uses. A null body makes cs.Url throw inside the try and is answered with 500. configDate
        /// is read from cs after UpdateConnection returns, preferring ModifiedAt over CreatedAt.
        /// </summary>
        [HttpPost]
        [Route("UpdateConnectionString")]
        public async Task<ActionResult> UpdateConnectionString([FromBody] LanverelConnection cs) {
            try {
                cs.Url = NormalizeLanverelUrl(cs.Url);
                await _lanverelRepo.UpdateConnection(cs);
                return Ok(new { success = true, status = true, message = $"Connection string is configured for {cs.Url}", configDate = cs.ModifiedAt ?? cs.CreatedAt });
            }
            catch (Exception ex) {
                return StatusCode(500, new { success = false, message = $"Error checking connection status: {ex.Message}" });
            }
        }

        /// <summary>
        /// success mirrors the repository's boolean while the HTTP status is 200 for both outcomes;
        /// the message and configDate are built from the posted body, not from a stored record.
        /// </summary>
        [HttpPost]
        [Route("DeleteConnectionString")]
        public async Task<ActionResult> DeleteConnectionString([FromBody] LanverelConnection cs) {
            try {
                var deleted = await _lanverelRepo.DeleteConnection(cs);
                return Ok(new { success = deleted, status = true, message = $"Connection string is configured for {cs.Url}", configDate = cs.ModifiedAt ?? cs.CreatedAt });
            }
            catch (Exception ex) {
                return StatusCode(500, new { success = false, message = $"Error checking connection status: {ex.Message}" });
            }
        }

        /// <summary>
        /// Runs or reuses initialization for one connection and returns the counts from its
        /// InitResult. After a successful run it logs the whole cached content-type list, so the
        /// log shows what the cache holds right after initialization. A connectionId of zero or
        /// less is rejected before any work starts.
        /// </summary>
        [HttpGet]
        [Route("EnsureInitialized")]
        public async Task<ActionResult> EnsureInitialized(int connectionId = -1) {
            if (connectionId <= 0)
                return BadRequest(new { success = false, message = "connectionId is required" });
            try {
                var result = await _initState.EnsureInitializedAsync(connectionId);
                if (!result.Success)
                    return StatusCode(500, new { success = false, message = result.Message });
                // GetAllForConnection may return null, which becomes an empty list so the logger
                // always receives a list.
                var ctypes = _contentTypesCache.GetAllForConnection(connectionId) ?? new List<object>();
                _schemaLogger.LogContentTypes("ensure-initialized", connectionId, ctypes, "after EnsureInitialized");
                return Ok(new {
                    success = true,
                    sitesCount = result.SitesCount,
                    modulesCount = result.ModulesCount,
                    contentTypesCount = result.ContentTypesCount,
                    schemaLogFile = _schemaLogger.LogFilePath
                });
            }
            catch (Exception ex) {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Serves one level of a lazily expanded tree, chosen by the shape of parentId: empty gives
        /// the cached sites, a value starting with "module:" gives the providers of one module, and
        /// any other value is taken as a site id and gives that site's cached nodes. All three read
        /// data held by the init state; no remote call happens beyond initialization.
        /// </summary>
        [HttpGet]
        [Route("GetNodes")]
        public async Task<ActionResult> GetNodes(string? parentId = null, int connectionId = -1) {
            if (connectionId <= 0)
                return BadRequest(new { success = false, message = "connectionId is required" });
            try {
                var result = await _initState.EnsureInitializedAsync(connectionId);
                if (!result.Success)
                    return StatusCode(500, new { success = false, message = result.Message ?? "Init failed" });

                List<object>? ret = null;
                if (string.IsNullOrWhiteSpace(parentId)) {
                    ret = _initState.GetCachedSites(connectionId);
                }
                else if (parentId.StartsWith("module:", StringComparison.Ordinal)) {
                    // Splitting into at most three parts keeps any later colons inside the index
                    // part. Example: "module:abc:2" gives site key "abc" and index 2;
                    // "module:abc:x" fails the integer parse and "module:abc" has only two parts,
                    // so both leave ret null.
                    var parts = parentId.Split(':', 3);
                    if (parts.Length >= 3 && int.TryParse(parts[2], out int moduleIndex))
                        ret = _initState.GetCachedProviders(connectionId, parts[1], moduleIndex);
                }
                else {
                    ret = _initState.GetCachedNodesForSite(connectionId, parentId);
                }

                // A missing cache entry or a malformed module key gives an empty array with status
                // 200 rather than an error.
                return Ok(ret ?? new List<object>());
            }
            catch (Exception ex) {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Bypasses the init cache and asks the server live on each call: the Items array of the
        /// server info JSON becomes a list of Id and Name strings. A response without Items gives
        /// an empty list, and a response that is not a JSON object makes JObject.Parse throw, which
        /// is answered with 500.
        /// </summary>
        [HttpGet]
        [Route("GetSites")]
        public async Task<ActionResult> GetSites(int connectionId = -1) {
            if (connectionId <= 0)
                return BadRequest(new { success = false, message = "connectionId is required" });
            try {
                var connection = await _lanverelRepo.GetConnectionById(connectionId);
                if (connection is null)
                    return NotFound(new { success = false, message = "Connection not found" });
                var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
                var rawResult = caller.GetRemoteServerInfo();
                var serverInfo = JObject.Parse(rawResult);
                var sites = serverInfo.SelectToken("Items") as JArray ?? new JArray();
                var ret = new List<object>();
                foreach (var site in sites) {
                    ret.Add(new { Id = site["Id"]?.ToString(), Name = site["Name"]?.ToString() });
                }
                return Ok(new { success = true, sites = ret });
            }
            catch (Exception ex) {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

		[HttpGet]
		[Route("GetModuleContentTypes")]
		/// <param name="dataSourceName">Schema cache key: OData datasource name (e.g. blogs, blog_posts).</param>
		/// <param name="moduleTitle">Human-readable module name (e.g. Blogs, Events), passed to the schema loader.</param>
		public async Task<IActionResult> GetModuleContentTypes(int connectionId = -1, string dataSourceName = "", string moduleTitle = "") {
			// Fetches content types for one module straight from the server through
			// LanverelSchemaLoader, caches them and returns them with the cache key the loader
			// chose. At least one of the two names is required, and each stands in for the other
			// as shown below.
			if (connectionId <= 0)
				return BadRequest(new { success = false, message = "connectionId is required" });
			if (string.IsNullOrWhiteSpace(dataSourceName) && string.IsNullOrWhiteSpace(moduleTitle))
				return BadRequest(new { success = false, message = "dataSourceName or moduleTitle is required" });
			try {
				await _initState.EnsureInitializedAsync(connectionId);
				var connection = await _lanverelRepo.GetConnectionById(connectionId);
				if (connection is null)
					return NotFound(new { success = false, message = "Connection not found" });
				// Example: dataSourceName "" with moduleTitle " Blogs " gives ds "Blogs" and mt
				// "Blogs"; dataSourceName "blog_posts" with moduleTitle "" gives ds "blog_posts"
				// and mt null, so the loader gets no title.
				var ds = string.IsNullOrWhiteSpace(dataSourceName) ? moduleTitle.Trim() : dataSourceName.Trim();
				var mt = string.IsNullOrWhiteSpace(moduleTitle) ? null : moduleTitle.Trim();
				var (cacheKey, types) = LanverelSchemaLoader.FetchContentTypesWithCacheKey(connection.Url, connection.AccessKey, ds, _schemaLogger, mt);
				// Cache the types under every alias so later lookups by dataSourceName (e.g. GetContentTypesWithFields) find them.
				if (types.Count > 0) {
					foreach (var alias in LanverelSchemaLoader.BuildModuleCacheAliases(cacheKey, ds, mt, types))
						_contentTypesCache.SetByModule(connectionId, alias, types);
				}
				_schemaLogger.LogContentTypes("get-module-content-types", connectionId, types,
					$"dataSourceName={ds} moduleTitle={mt} cacheKey={cacheKey}");
				// Serializing by hand with camel-case names and explicit nulls fixes the response
				// shape here instead of leaving it to the application's MVC JSON settings: a
				// property ContentTypeId is sent as contentTypeId, and a null property is sent as
				// null rather than dropped.
				var json = JsonConvert.SerializeObject(new { success = true, value = types, cacheKey = cacheKey }, new JsonSerializerSettings {
					ContractResolver = new CamelCasePropertyNamesContractResolver(),
					NullValueHandling = NullValueHandling.Include
				});
				return Content(json, "application/json");
			}
			catch (Exception ex) {
				return StatusCode(500, new { success = false, message = ex.Message });
			}
		}

		/// <summary>
		/// Returns the whole cached content-type list for a connection after initialization,
		/// serialized the same way as GetModuleContentTypes. On success the body holds only value,
		/// without a success flag, unlike most other endpoints here.
		/// </summary>
		[HttpGet]
		[Route("GetAllContentTypes")]
		public async Task<IActionResult> GetAllContentTypes(int connectionId = -1) {
			if (connectionId <= 0)
				return BadRequest(new { success = false, message = "connectionId is required" });
			try {
				var result = await _initState.EnsureInitializedAsync(connectionId);
				if (!result.Success)
					return StatusCode(500, new { success = false, message = result.Message ?? "Init failed" });
				var contentTypes = _contentTypesCache.GetAllForConnection(connectionId) ?? new List<object>();
				_schemaLogger.LogContentTypes("get-all-content-types", connectionId, contentTypes, "API GetAllContentTypes");
				var json = JsonConvert.SerializeObject(new { value = contentTypes }, new JsonSerializerSettings {
					ContractResolver = new CamelCasePropertyNamesContractResolver(),
					NullValueHandling = NullValueHandling.Include
				});
				return Content(json, "application/json");
			}
			catch (Exception ex) {
				return StatusCode(500, new { success = false, message = ex.Message });
			}
		}

		/// <summary>
		/// Builds an xlsx assessment from cached data only: after initialization it reads the
		/// cached sites and content types, writes an Overview, a Sites and a Content Types sheet,
		/// and returns the workbook as a file download.
		/// </summary>
		[HttpPost]
		[Route("ExportToExcel")]
		public async Task<IActionResult> ExportToExcel([FromBody] ExportToExcelRequest request) {
			// TimeSpan.Zero makes Wait return false at once when another export holds the lock.
			// The lock is taken before the try, so the finally releases exactly the acquisition
			// made here, also when the request is then rejected for a missing ConnectionId.
			if (!_exportLock.Wait(TimeSpan.Zero))
				return StatusCode(429, new { success = false, message = "Excel export is already in progress. Please wait." });
			try {
				if (request == null || request.ConnectionId <= 0) {
					return BadRequest(new { success = false, message = "ConnectionId is required" });
				}
				var result = await _initState.EnsureInitializedAsync(request.ConnectionId);
				if (!result.Success) {
					return StatusCode(500, new { success = false, message = result.Message ?? "Initialization failed" });
				}
				// Null cached lists become empty ones, so the sheets are still written, with only
				// headers, when nothing is cached.
				var sites = _initState.GetCachedSites(request.ConnectionId) ?? new List<object>();
				var contentTypes = _contentTypesCache.GetAllForConnection(request.ConnectionId) ?? new List<object>();

				using (var workbook = new ClosedXML.Excel.XLWorkbook()) {
					var overview = workbook.Worksheets.Add("Overview");
					overview.Cell("A1").Value = "Metric";
					overview.Cell("B1").Value = "Value";
					overview.Range("A1:B1").Style.Font.Bold = true;
					// Rows 2 to 4 hold the three metrics. Sites and Content Types count the cached
					// lists, while Modules comes from the InitResult, so the three numbers come
					// from two different sources.
					int row = 2;
					overview.Cell("A" + row).Value = "Sites"; overview.Cell("B" + row).Value = sites.Count; row++;
					overview.Cell("A" + row).Value = "Content Types"; overview.Cell("B" + row).Value = contentTypes.Count; row++;
					overview.Cell("A" + row).Value = "Modules"; overview.Cell("B" + row).Value = result.ModulesCount;

					var sitesSheet = workbook.Worksheets.Add("Sites");
					sitesSheet.Cell("A1").Value = "Site";
					sitesSheet.Cell("B1").Value = "ID";
					sitesSheet.Range("A1:B1").Style.Font.Bold = true;
					row = 2;
					// GetProp matches keys ignoring case, so sites stored with "Name" and "Id" or
					// with "name" and "id" fill the same columns; a missing key writes an empty
					// string.
					foreach (var site in sites) {
						sitesSheet.Cell("A" + row).Value = GetProp(site, "name");
						sitesSheet.Cell("B" + row).Value = GetProp(site, "id");
						row++;
					}

					var typesSheet = workbook.Worksheets.Add("Content Types");
					typesSheet.Cell("A1").Value = "Content Type";
					typesSheet.Cell("B1").Value = "Field";
					typesSheet.Cell("C1").Value = "Field Type";
					typesSheet.Range("A1:C1").Style.Font.Bold = true;
					row = 2;
					// Each content type fills one row per field with its name repeated in column
					// A, or a single row with empty field columns when it has no fields, so every
					// type appears at least once. Example: a type with three fields takes rows n,
					// n+1 and n+2, and the next type starts at n+3.
					foreach (var ct in contentTypes) {
						var ctName = GetProp(ct, "name");
						var fields = GetFieldsList(ct).ToList();
						if (fields.Count == 0) {
							typesSheet.Cell("A" + row).Value = ctName;
							typesSheet.Cell("B" + row).Value = "";
							typesSheet.Cell("C" + row).Value = "";
							row++;
						}
						else {
							foreach (var field in fields) {
								var title = GetProp(field, "title");
								// GetProp returns an empty string for a missing key, so an absent
								// or empty title falls back to name, and an absent or empty
								// typeName falls back to type.
								var fieldName = string.IsNullOrEmpty(title) ? GetProp(field, "name") : title;
								var typeName = GetProp(field, "typeName");
								var fieldType = string.IsNullOrEmpty(typeName) ? GetProp(field, "type") : typeName;
								typesSheet.Cell("A" + row).Value = ctName;
								typesSheet.Cell("B" + row).Value = fieldName;
								typesSheet.Cell("C" + row).Value = fieldType;
								row++;
							}
						}
					}


					// File receives a byte array copied from the stream, so the stream and the
					// workbook can be disposed before the response is written.
					using (var stream = new MemoryStream()) {
						workbook.SaveAs(stream);
						stream.Position = 0;
						// The name carries the UTC time in yyyyMMdd-HHmmss form, which changes
						// once per second, so two exports finishing within the same second get the
						// same file name.
						var fileName = $"lanverel-migration-assessment-{DateTime.UtcNow:yyyyMMdd-HHmmss}.xlsx";
						return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
					}
				}
			}
			catch (Exception ex) {
				return StatusCode(500, new { success = false, message = ex.Message });
			}
			finally {
				_exportLock.Release();
			}
		}

		/// <summary>
		/// Reads a property by name, ignoring case, from a JObject or from any plain object,
		/// returning "" for a null object, a missing property or a null value. For plain objects,
		/// anonymous ones included, it scans public instance properties by reflection and takes the
		/// first whose name matches. A non-scalar value comes back as its ToString text, which for
		/// a nested JToken is its JSON.
		/// </summary>
		private static string GetProp(object o, string name) {
			if (o == null) return "";
			if (o is Newtonsoft.Json.Linq.JObject jo) {
				var v = jo.GetValue(name, StringComparison.OrdinalIgnoreCase);
				return v?.ToString() ?? "";
			}
			if (o is Newtonsoft.Json.Linq.JToken jt && jt.Type == Newtonsoft.Json.Linq.JTokenType.Object) {
				var v = ((Newtonsoft.Json.Linq.JObject)jt).GetValue(name, StringComparison.OrdinalIgnoreCase);
				return v?.ToString() ?? "";
			}
			var prop = o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
			return prop?.GetValue(o)?.ToString() ?? "";
		}

		/// <summary>
		/// Returns the entries of a content type's fields member in each shape the cache may hold:
		/// a JSON array gives its items, a JSON object gives its property values keyed by field
		/// name, and a plain object gives the items of an enumerable fields property. A string
		/// value is excluded because a string enumerates as characters. A null object or a missing
		/// or scalar member gives an empty sequence.
		/// </summary>
		private static IEnumerable<object> GetFieldsList(object ct) {
			if (ct is Newtonsoft.Json.Linq.JObject jo) {
				var arr = jo.GetValue("fields", StringComparison.OrdinalIgnoreCase);
				if (arr is Newtonsoft.Json.Linq.JArray ja) return ja.Cast<object>();
				if (arr is Newtonsoft.Json.Linq.JObject jObj) return jObj.Properties().Select(p => (object)p.Value);
				return Enumerable.Empty<object>();
			}
			if (ct is Newtonsoft.Json.Linq.JToken jt && jt.Type == Newtonsoft.Json.Linq.JTokenType.Object) return GetFieldsList((Newtonsoft.Json.Linq.JObject)jt);
			var fieldsProp = ct?.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).FirstOrDefault(p => string.Equals(p.Name, "fields", StringComparison.OrdinalIgnoreCase));
			var val = fieldsProp?.GetValue(ct);
			if (val is System.Collections.IEnumerable en && !(val is string)) return en.Cast<object>();
			return Enumerable.Empty<object>();
		}

		/// <summary>
		/// Maps a tree node to its module key through the init state and returns the content types
		/// cached under that key with GetByModule; such entries are written by
		/// GetModuleContentTypes through SetByModule. A node with no module key or nothing cached
		/// gives an empty value with status 200.
		/// </summary>
		[HttpGet]
        [Route("GetContentTypesWithFields")]
		public async Task<ActionResult> GetContentTypesWithFields(int connectionId = -1, string nodeId = "") {
			if (connectionId <= 0 || string.IsNullOrWhiteSpace(nodeId))
				return BadRequest(new { success = false, message = "connectionId and nodeId are required" });
			try {
				var result = await _initState.EnsureInitializedAsync(connectionId);
				if (!result.Success)
					return StatusCode(500, new { success = false, message = result.Message ?? "Init failed" });
				string dataSourceName = _initState.ResolveDataSourceName(connectionId, nodeId);
				List<object>? cachedTypes = null;
				if (!string.IsNullOrEmpty(dataSourceName)) {
					cachedTypes = _contentTypesCache.GetByModule(connectionId, dataSourceName);
				}
				return Ok(new { value = cachedTypes ?? new List<object>() });
			}
			catch (Exception ex) {
				return StatusCode(500, new { success = false, message = ex.Message });
			}
		}

        /// <summary>
        /// Fetches the site's module configuration live, passes it through
        /// EnsurePagesModuleInSiteConfigJson and returns it as a raw JSON string under result,
        /// leaving parsing to the client. Valid input is handled first, and the 400 for a missing
        /// connectionId or siteId comes last.
        /// </summary>
        [HttpGet]
        [Route("GetSiteModules")]
        public async Task<ActionResult> GetSiteModules(int connectionId = -1, string siteId = "") {
            if (!string.IsNullOrWhiteSpace(siteId) && connectionId > 0) {
                var connection = await _lanverelRepo.GetConnectionById(connectionId);
                if (connection == null)
                    return NotFound(new { success = false, message = "Connection not found" });
                var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
                var rawResult = caller.GetLanverelModulesForSite(siteId);
                rawResult = LanverelSchemaLoader.EnsurePagesModuleInSiteConfigJson(rawResult);

                // The parse here only feeds the schema log: a failure is logged as an exception,
                // and the raw text is still returned with success true.
                try {
                    var siteModules = JObject.Parse(rawResult);
                    // Both key casings are accepted; with neither present, an empty array is
                    // logged as zero modules.
                    var arr = siteModules["DataSources"] as JArray ?? siteModules["dataSources"] as JArray ?? new JArray();
                    var rows = ParseSiteModuleLogRows(arr);
                    _schemaLogger.LogModules("get-site-modules", connectionId, siteId, rows);
                    var cachedTypes = _contentTypesCache.GetAllForConnection(connectionId) ?? new List<object>();
                    _schemaLogger.LogContentTypes("get-site-modules-cached-types", connectionId, cachedTypes, "siteId=" + siteId + " import-wizard");
                }
                catch (Exception logEx) {
                    _schemaLogger.LogException("get-site-modules-parse-failed", logEx, $"connectionId={connectionId} siteId={siteId}");
                }
                return Ok(new { result = rawResult, success = true, modulesFetchedFresh = true, schemaLogFile = _schemaLogger.LogFilePath });
            }
            return BadRequest(new { success = false, message = "connectionId and siteId are required" });
        }

        /// <summary>
        /// Lists the items of one OData entity set on one site as id and title pairs for choosing a
        /// parent item; the GetBlogs route reaches the same method, and entitySet defaults to
        /// blogs.
        /// </summary>
        [HttpGet]
        [Route("GetParentList")]
        [Route("GetBlogs")]
        public async Task<ActionResult> GetParentList(
            int connectionId = -1,
            string siteId = "",
            string providerName = "",
            string entitySet = "") {
            if (connectionId <= 0 || string.IsNullOrWhiteSpace(siteId))
                return BadRequest(new { success = false, message = "connectionId and siteId are required" });
            string segment = string.IsNullOrWhiteSpace(entitySet) ? "blogs" : entitySet.Trim();
            // Only names that start with a letter and continue with letters, digits or underscores
            // are placed in the URL path, so "blog_posts" is accepted while "1blogs" or "blogs/x"
            // gets 400. Site and provider values go into the query escaped with
            // Uri.EscapeDataString instead.
            if (!System.Text.RegularExpressions.Regex.IsMatch(segment, "^[a-zA-Z][a-zA-Z0-9_]*$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant)) {
                return BadRequest(new { success = false, message = "entitySet must be a valid OData segment (letters, digits, underscore)." });
            }
            var connection = await _lanverelRepo.GetConnectionById(connectionId);
            if (connection == null)
                return NotFound(new { success = false, message = "Connection not found" });
            try {
                var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
                string api = EndpointConstants.ODataWebServiceUrlPathRelative;
                string query = $"$select=Id,Title&$orderby=Title&sf_site={Uri.EscapeDataString(siteId)}";
                if (!string.IsNullOrWhiteSpace(providerName))
                    query += $"&sf_provider={Uri.EscapeDataString(providerName)}";
                // Example: entitySet "Blogs", siteId "s 1" and no provider give
                // "<api>/blogs?$select=Id,Title&$orderby=Title&sf_site=s%201"; the segment is
                // lower-cased before use.
                string url = $"{api}/{segment.ToLowerInvariant()}?{query}";
                var objResult = caller.GetGlobalJson<JObject>(url);
                // A null result from GetGlobalJson is answered as an empty list with success true.
                if (objResult == null)
                    return Ok(new { success = true, value = new List<object>() });
                var arr = objResult["value"] as JArray ?? new JArray();
                var items = new List<object>();
                // Non-object entries and entries without an id are skipped, and a missing title
                // falls back to the id. Example: {"id":"42"} yields id "42" and title "42".
                foreach (var token in arr) {
                    if (token is JObject o) {
                        var id = o["Id"]?.ToString() ?? o["id"]?.ToString();
                        if (string.IsNullOrWhiteSpace(id)) continue;
                        var title = o["Title"]?.ToString() ?? o["title"]?.ToString() ?? id;
                        items.Add(new { id, title });
                    }
                }
                return Ok(new { success = true, value = items });
            }
            catch (Exception ex) {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Lists Media libraries / albums–documents–videos connections for the migration wizard (from site modules JSON).
        /// </summary>
        [HttpGet]
        [Route("GetLibraryProviderSources")]
        public async Task<ActionResult> GetLibraryProviderSources(int connectionId = -1, string siteId = "") {
            // Loads the site's module configuration live, without the pages-module step
            // GetSiteModules applies, and filters it with ExtractLibrarySourcesFromDataSources. An
            // empty response or JSON without DataSources gives an empty list.
            if (connectionId <= 0 || string.IsNullOrWhiteSpace(siteId))
                return BadRequest(new { success = false, message = "connectionId and siteId are required" });
            var connection = await _lanverelRepo.GetConnectionById(connectionId);
            if (connection == null)
                return NotFound(new { success = false, message = "Connection not found" });
            try {
                var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
                var raw = caller.GetLanverelModulesForSite(siteId);
                if (string.IsNullOrWhiteSpace(raw))
                    return Ok(new { success = true, value = new List<object>() });
                var root = JObject.Parse(raw);
                var dataSources = root["DataSources"] as JArray ?? root["dataSources"] as JArray;
                var list = dataSources == null ? new List<object>() : ExtractLibrarySourcesFromDataSources(dataSources);
                return Ok(new { success = true, value = list });
            }
            catch (Exception ex) {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Decides from three names, compared in lower case, whether a link belongs to media
        /// libraries: a module title containing "libraries", a data source name equal to images,
        /// documents or videos, or a provider name containing "library". Any one rule is enough.
        /// Example: title "Blogs", data source "blogs" and provider "SecondLibrary" passes on the
        /// provider rule alone.
        /// </summary>
        private static bool LooksLikeLibraryMediaSource(string moduleTitle, string dataSourceName, string providerName) {
            string title = (moduleTitle ?? "").ToLowerInvariant();
            string ds = (dataSourceName ?? "").ToLowerInvariant();
            string prov = (providerName ?? "").ToLowerInvariant();
            if (title.Contains("libraries"))
                return true;
            if (ds == "images" || ds == "documents" || ds == "videos")
                return true;
            if (prov.Contains("library"))
                return true;
            return false;
        }

        /// <summary>
        /// Turns the DataSources array into one entry per qualifying provider link, so a module
        /// with three library providers yields three entries sharing its title. Entries that are
        /// not objects, modules without links and links without a ProviderName are skipped; each
        /// key is read in Pascal case first, then camel case.
        /// </summary>
        private static List<object> ExtractLibrarySourcesFromDataSources(JArray dataSources) {
            var result = new List<object>();
            foreach (var dsTok in dataSources) {
                if (dsTok is not JObject ds)
                    continue;
                string title = ds["Title"]?.ToString() ?? ds["title"]?.ToString() ?? ds["Name"]?.ToString() ?? ds["name"]?.ToString() ?? "";
                var links = ds["Links"] as JArray ?? ds["links"] as JArray;
                if (links == null)
                    continue;
                foreach (var linkTok in links) {
                    if (linkTok is not JObject link)
                        continue;
                    string prov = link["ProviderName"]?.ToString() ?? link["providerName"]?.ToString();
                    if (string.IsNullOrWhiteSpace(prov))
                        continue;
                    string provTitle = link["ProviderTitle"]?.ToString() ?? link["providerTitle"]?.ToString() ?? prov;
                    string dsn = link["DataSourceName"]?.ToString() ?? link["dataSourceName"]?.ToString() ?? "";
                    if (!LooksLikeLibraryMediaSource(title, dsn, prov))
                        continue;
                    // The media kind follows from the link's data source name: a name containing
                    // "document" gives documents, else one containing "video" gives videos, and
                    // everything else, including an empty name on a module matched only by its
                    // title, stays images. Every branch leaves publishingMode at albums. Example:
                    // "Documents" lower-cases to "documents" and gives libraryMediaKind documents.
                    string kind = dsn.ToLowerInvariant();
                    string media = "images";
                    string pub = "albums";
                    if (kind.Contains("document") || kind == "documents") {
                        media = "documents";
                        pub = "albums";
                    }
                    else if (kind.Contains("video") || kind == "videos") {
                        media = "videos";
                        pub = "albums";
                    }
                    else if (kind.Contains("image") || kind == "images") {
                        media = "images";
                    }
                    result.Add(new {
                        providerName = prov,
                        providerTitle = provTitle,
                        dataSourceName = dsn,
                        moduleTitle = title,
                        libraryMediaKind = media,
                        publishingMode = pub
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the details of one module: the baseline comes live from GetSiteModuleDetails for
        /// the given type, and EnrichSiteModuleDetailsFromCache then fills gaps from the schema
        /// cache, keyed by dataSourceName when given and by type otherwise. Initialization is
        /// awaited after the live call and before the cache is read.
        /// </summary>
        [HttpGet]
        [Route("GetSiteModuleDetails")]
        public async Task<ActionResult> GetSiteModuleDetails(int connectionId = -1, string type = "", string dataSourceName = "") {
            if (connectionId <= 0)
                return BadRequest(new { success = false, message = "connectionId is required" });
            var connection = await _lanverelRepo.GetConnectionById(connectionId);
            if (connection == null)
                return NotFound(new { success = false, message = "Connection not found" });
            var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
            var baseline = caller.GetSiteModuleDetails(type);
            await _initState.EnsureInitializedAsync(connectionId);
            var (moduleDetails, contentTypes) = EnrichSiteModuleDetailsFromCache(connectionId, type, dataSourceName, baseline);
            return Ok(new { result = new { moduleDetails, contentTypes }, success = true });
        }

        [HttpGet]
        [Route("GetTypeDetails")]
        /// <summary>Returns content type details including fields. Prefers the schema cache; otherwise resolves the fields from Lanverel.</summary>
        /// <param name="forceApi">When true, re-fetch from Lanverel ignoring cache.</param>
		/// <param name="dataSourceName">Lanverel OData datasource name (e.g. blogs, images) used to scope cache lookups. Falls back to the whole connection cache when not provided.</param>
		public async Task<ActionResult> GetTypeDetails(int connectionId = -1, string moduleId = "", string typeId = "", string dataSourceName = "", bool forceApi = false) {
            // Unlike most schema endpoints there is no separate connectionId check here; the
            // repository lookup alone decides whether the request gets 404.
            var connection = await _lanverelRepo.GetConnectionById(connectionId);
            if (connection == null)
                return NotFound(new { success = false, message = "Connection not found" });
            var callHelper = new BaseODataImporter(connection.Url, connection.AccessKey);
			LanverelContentTypeDetailsModel result = null;
            // A cache hit counts only when it carries at least one field;
            // BuildTypeDetailsFromCachedContentTypes returns null for entries without usable
            // fields, and the checks below treat null and an empty list alike.
            if (!forceApi) {
                // Prefer cache: module-scoped first, then the whole connection.
                await _initState.EnsureInitializedAsync(connectionId);
				if (!string.IsNullOrWhiteSpace(dataSourceName)) {
					var moduleScoped = _contentTypesCache.GetByModuleCaseInsensitive(connectionId, dataSourceName);
					result = BuildTypeDetailsFromCachedContentTypes(moduleScoped, typeId);
				}
				// Reached when no dataSourceName was given or the module-scoped list produced no
				// fields.
				if (result == null || result.Fields == null || result.Fields.Count == 0) {
					var flatCache = _contentTypesCache.GetAllForConnection(connectionId);
					result = BuildTypeDetailsFromCachedContentTypes(flatCache, typeId);
				}
            }
            // With forceApi, or after a cache miss, the field list comes from the resolver router.
            // Its context is assembled from cached hints found by type id, the raw typeId, and the
            // moduleId parameter, as each step below shows.
            if (forceApi || result == null || result.Fields == null || result.Fields.Count == 0) {
                await _initState.EnsureInitializedAsync(connectionId); // refresh cache, then use full name
                var hints = ResolveContentTypeHintsFromAssessmentCache(connectionId, dataSourceName, typeId, _contentTypesCache);
                var fullTypeName = hints.FullTypeName;
                // When the cache gives no full type name, typeId is used as one only if
                // CanUseModuleEditorFallback accepts it.
                if (string.IsNullOrWhiteSpace(fullTypeName) && BaseODataImporter.CanUseModuleEditorFallback(typeId))
                    fullTypeName = typeId.Trim();
                // An explicit moduleId parameter wins over the module id stored with the matching
                // cached type.
                var resolvedModuleId = !string.IsNullOrWhiteSpace(moduleId) ? moduleId.Trim() : hints.ModuleId;
                var contentTypeIdHint = hints.ContentTypeId;
                // A typeId that parses as a GUID or consists only of digits becomes the content
                // type id when the cache gave none. Example: " 12 " trims to "12", which is all
                // digits, so ContentTypeId becomes "12"; "BlogPost" is neither and leaves it null.
                if (string.IsNullOrWhiteSpace(contentTypeIdHint) && !string.IsNullOrWhiteSpace(typeId)) {
                    var tid = typeId.Trim();
                    if (Guid.TryParse(tid, out _) || tid.All(char.IsDigit))
                        contentTypeIdHint = tid;
                }
                var fieldCtx = new ChameleonRenderer.Services.LanverelModuleFields.LanverelModuleFieldContext {
                    ModuleId = resolvedModuleId,
                    ContentTypeId = contentTypeIdHint,
                    FullTypeName = fullTypeName
                };
                result = ChameleonRenderer.Services.LanverelModuleFields.LanverelModuleFieldResolverRouter.Resolve(
                    callHelper, fieldCtx, _schemaLogger);
            }
            else {
                await _initState.EnsureInitializedAsync(connectionId);
            }
            // A result without a field list gets an empty one, so the steps below and the client
            // always see a list.
            if (result.Fields == null)
                result.Fields = new List<LanverelContentTypeField>();
            // EnsureUrlNameField runs on cached and resolved fields alike, so both paths return
            // the same adjustment.
            ChameleonRenderer.Services.LanverelModuleFields.LanverelFieldOverviewMapper.EnsureUrlNameField(result.Fields);
            // The log entry records each field's name with TypeUIName when set and TypeName
            // otherwise, under the requested typeId, dataSourceName and moduleId.
            var fieldsForLog = result.Fields.Select(f => new { name = f.Name, typeName = f.TypeUIName ?? f.TypeName }).ToList();
            _schemaLogger.LogContentTypes("get-type-details", connectionId, new List<object> {
                new {
                    typeKey = typeId,
                    recordId = typeId,
                    moduleKey = dataSourceName,
                    moduleRecordId = moduleId,
                    fields = fieldsForLog
                }
            }, $"moduleId={moduleId} typeId={typeId} dataSourceName={dataSourceName}");
            return Ok(new { result = new { typeDetails = result }, success = true });
        }

        /// <summary>
        /// Builds one schema-log row per module entry. Index is the entry's position in the array,
        /// so skipped non-object entries leave gaps: for [object, "x", object] the rows get indices
        /// 0 and 2. The data source name is taken from the first link only, and ProviderNames is
        /// always empty.
        /// </summary>
        private static List<ChameleonRenderer.Services.LanverelSchemaLogger.ModuleLogRow> ParseSiteModuleLogRows(JArray dataSources) {
            var rows = new List<ChameleonRenderer.Services.LanverelSchemaLogger.ModuleLogRow>();
            for (int i = 0; i < dataSources.Count; i++) {
                if (dataSources[i] is not JObject ds) continue;
                string title = ds["Title"]?.ToString() ?? ds["title"]?.ToString() ?? ds["Name"]?.ToString() ?? "";
                var links = ds["Links"] as JArray ?? ds["links"] as JArray;
                string dataSourceName = "";
                if (links != null && links.Count > 0 && links[0] is JObject firstLink) {
                    dataSourceName = firstLink["DataSourceName"]?.ToString() ?? firstLink["dataSourceName"]?.ToString() ?? "";
                }
                rows.Add(new ChameleonRenderer.Services.LanverelSchemaLogger.ModuleLogRow {
                    Index = i,
                    Title = title,
                    DataSourceName = dataSourceName,
                    ProviderNames = Array.Empty<string>()
                });
            }
            return rows;
        }
        #region Import Mapping

		/// <summary>Load Import wizard state for editing (same shape as SaveMapping steps 1–2).</summary>
		[HttpGet]
		[Route("GetImportMappingForEdit")]
		public async Task<ActionResult> GetImportMappingForEdit(int mappingId = -1, int sourceConnectionId = -1) {
			if (mappingId <= 0)
				return BadRequest(new { success = false, message = "mappingId is required" });
			ChameleonMapping mapping = await _lanverelRepo.GetMappingByIdAsync(mappingId);
			if (mapping == null)
				return NotFound(new { success = false, message = "Mapping not found" });
			if (sourceConnectionId > 0 && mapping.ConnectionId != sourceConnectionId)
				return BadRequest(new { success = false, message = "Mapping does not belong to this source connection" });
			if (ImportRepository.IsTemplatePlan(mapping)) {
				var templates = await _lanverelRepo.GetImportMappingTemplatesAsync(mapping.ConnectionId);
				return Ok(new { success = true, isTemplatePlan = true, mapping = mapping, templates = templates });
			}
			return await BuildClassicImportMappingEditResponseAsync(mapping);
		}

		[HttpGet]
		[Route("GetImportMappingTemplateForEdit")]
		public async Task<ActionResult> GetImportMappingTemplateForEdit(int templateId = -1, int sourceConnectionId = -1) {
			if (templateId <= 0)
				return BadRequest(new { success = false, message = "templateId is required" });
			var template = await _lanverelRepo.GetImportMappingTemplateByIdAsync(templateId);
			if (template == null)
				return NotFound(new { success = false, message = "Template not found" });
			if (sourceConnectionId > 0 && template.ConnectionId != sourceConnectionId)
				return BadRequest(new { success = false, message = "Template does not belong to this source connection" });
			return await BuildClassicImportMappingEditResponseAsync(MapTemplateToEditMapping(template));
		}

		/// <summary>
		/// Copies a template onto a mapping with Id 0, which
		/// BuildClassicImportMappingEditResponseAsync treats as unsaved. NodeId is fixed to an
		/// empty string and ChildrenSelection to Immediate, a null OData becomes an empty string,
		/// and every other listed value is copied as is.
		/// </summary>
		private static ChameleonMapping MapTemplateToEditMapping(ImportMappingTemplate t) => new ChameleonMapping {
			Id = 0,
			ConnectionId = t.ConnectionId,
			NodeId = "",
			Name = t.Name,
			Description = t.Description,
			MappingsJSON = t.MappingsJSON,
			TargetServerConnectionId = t.TargetServerConnectionId,
			SiteId = t.SiteId,
			ModuleId = t.ModuleId,
			OData = t.OData ?? "",
			TypeId = t.TypeId,
			ProviderName = t.ProviderName,
			ParentId = t.ParentId,
			LibraryMediaKind = t.LibraryMediaKind,
			PlatformType = t.PlatformType,
			ChildrenSelection = "Immediate",
			Culture = t.Culture,
			HtmlInlineImagesLibraryProviderName = t.HtmlInlineImagesLibraryProviderName,
			HtmlInlineImagesLibraryDataSourceName = t.HtmlInlineImagesLibraryDataSourceName,
			HtmlInlineImagesParentAlbumId = t.HtmlInlineImagesParentAlbumId,
			HtmlInlineImagesParentAlbumTitle = t.HtmlInlineImagesParentAlbumTitle,
			HtmlInlineImagesParentEntitySet = t.HtmlInlineImagesParentEntitySet,
		};

		/// <summary>
		/// Rebuilds everything the import wizard needs to edit a mapping; TargetServerConnectionId,
		/// not ConnectionId, selects the Lanverel server. The steps run in order: initialize, read
		/// cached content types, fetch site modules, find the module row, load module details,
		/// resolve module and type ids, then load fields. Each return after Begin is preceded by
		/// Fail or Complete, so each of those returns closes the registry entry. The body bundles
		/// the shapes GetSiteModuleDetails and GetTypeDetails return, plus the raw site schema and
		/// library sources.
		/// </summary>
		private async Task<ActionResult> BuildClassicImportMappingEditResponseAsync(ChameleonMapping mapping) {
			// A saved mapping is keyed by its own id; an unsaved template has Id 0 and is keyed by
			// its negated target connection id instead. Example: Id 0 with target connection 7
			// passes -7, a value the saved-mapping branch with its positive ids never passes.
			string editOpId = mapping.Id > 0
				? LongRunningOperationIds.MappingEdit(mapping.Id)
				: LongRunningOperationIds.MappingEdit(mapping.TargetServerConnectionId * -1);
			_longRunningOps.Begin(editOpId, "MappingEdit", "Loading mapping…", mapping.Name, new Dictionary<string, object> {
				["mappingId"] = mapping.Id,
				["connectionId"] = mapping.TargetServerConnectionId
			});
			var connection = await _lanverelRepo.GetConnectionById(mapping.TargetServerConnectionId);
			if (connection == null) {
				_longRunningOps.Fail(editOpId, "Target connection not found");
				return NotFound(new { success = false, message = "Target Lanverel connection not found" });
			}
			_longRunningOps.Update(editOpId, "Initializing Lanverel target…", connection.Name);
			LanverelInitState.InitResult init;
			try {
				// An exception from initialization and an unsuccessful result are reported with
				// different messages, but both fail the operation and return 500.
				init = await _initState.EnsureInitializedAsync(connection.Id);
			}
			catch (Exception ex) {
				_longRunningOps.Fail(editOpId, "Initialization failed", ex.Message);
				return StatusCode(500, new { success = false, message = "Could not initialize target Lanverel connection: " + ex.Message });
			}
			if (!init.Success) {
				_longRunningOps.Fail(editOpId, "Initialization failed", init.Message);
				return StatusCode(500, new { success = false, message = "Target Lanverel initialization failed: " + init.Message });
			}
			_longRunningOps.Update(editOpId, "Loading content types…");
			// Read after a successful initialization; besides being returned, this list is the
			// fallback source for finding the module index below.
			List<object> contentTypes = _contentTypesCache.GetAllForConnection(connection.Id) ?? new List<object>();
			string resultJson;
			try {
				_longRunningOps.Update(editOpId, "Loading site modules…", mapping.SiteId);
				var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
				resultJson = caller.GetLanverelModulesForSite(mapping.SiteId);
			}
			catch (Exception ex) {
				_longRunningOps.Fail(editOpId, "Could not load site modules", ex.Message);
				return StatusCode(500, new { success = false, message = "Could not load site modules: " + ex.Message });
			}
			JObject fullSite;
			try {
				fullSite = JObject.Parse(resultJson);
			}
			catch (Exception ex) {
				_longRunningOps.Fail(editOpId, "Invalid modules response", ex.Message);
				return StatusCode(500, new { success = false, message = "Could not parse site modules JSON: " + ex.Message });
			}
			var dataSources = fullSite["DataSources"] as JArray ?? fullSite["dataSources"] as JArray;
			if (dataSources == null || dataSources.Count == 0) {
				_longRunningOps.Fail(editOpId, "No modules found");
				return BadRequest(new { success = false, message = "Site modules response has no DataSources" });
			}
			// Library sources come from the whole DataSources array and do not depend on which
			// module matches below.
			List<object> librarySources = ExtractLibrarySourcesFromDataSources(dataSources);
			// The direct matcher uses only the mapping's own values; when it finds nothing, the
			// assessment matcher looks the TypeId up in the cached content types to learn its
			// module names. Both return -1 for no match.
			int index = ResolveImportEditModuleIndex(dataSources, mapping);
			if (index < 0) {
				index = ResolveImportEditModuleIndexFromAssessment(contentTypes, dataSources, mapping);
			}
			if (index < 0) {
				_longRunningOps.Fail(editOpId, "Module not found");
				return BadRequest(new { success = false, message = "Could not match saved ModuleId / OData to a module in Lanverel" });
			}
			var dsToken = dataSources[index] as JObject;
			// Both matchers return only indices of object entries, except the single-entry
			// fallback, which returns 0 without checking the entry's type; this test covers that
			// case.
			if (dsToken == null) {
				_longRunningOps.Fail(editOpId, "Invalid module entry");
				return BadRequest(new { success = false, message = "Invalid module entry at resolved index" });
			}
			// Name is tried before Title here, the reverse of the Title-before-Name fallback in
			// ResolveDataSourceNameFromModuleJObject; this value goes to GetSiteModuleDetails as
			// the module name and to the cache enrichment as the display name.
			string moduleName = dsToken["Name"]?.ToString() ?? dsToken["Title"]?.ToString() ?? "";
			if (string.IsNullOrWhiteSpace(moduleName)) {
				_longRunningOps.Fail(editOpId, "Module has no name");
				return BadRequest(new { success = false, message = "Resolved module has no Name/Title" });
			}
			// Declared dynamic because the anonymous object is created inside the try and its
			// members are read after it, and an anonymous type cannot be named in a declaration
			// outside.
			dynamic moduleDetailsOut;
			try {
				_longRunningOps.Update(editOpId, "Loading module details…", moduleName);
				var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
				var moduleDetailsRaw = caller.GetSiteModuleDetails(moduleName);
				// The cache hint is the first link's data source name, or the row's title or name
				// when the link has none.
				string dsName = ResolveDataSourceNameFromModuleJObject(dsToken);
				var enriched = EnrichSiteModuleDetailsFromCache(connection.Id, moduleName, dsName, moduleDetailsRaw);
				moduleDetailsOut = new { ModuleDetails = enriched.moduleDetails, ContentTypes = enriched.contentTypes };
			}
			catch (Exception ex) {
				_longRunningOps.Fail(editOpId, "Could not load module details", ex.Message);
				return StatusCode(500, new { success = false, message = "Could not load module details: " + ex.Message });
			}
			// Fails when either id stays empty; TryResolveModuleAndTypeIdsForImportEdit decides
			// when a library row replaces the saved TypeId and where the module id comes from.
			if (!TryResolveModuleAndTypeIdsForImportEdit(mapping, dsToken, out string moduleIdOut, out string typeIdOut)
			    || string.IsNullOrWhiteSpace(moduleIdOut) || string.IsNullOrWhiteSpace(typeIdOut)) {
				_longRunningOps.Fail(editOpId, "Could not resolve content type");
				return BadRequest(new { success = false, message = "Could not resolve moduleId / typeId for field list (check TypeId and LibraryMediaKind)" });
			}
			LanverelContentTypeDetailsModel typeDetails;
			try {
				_longRunningOps.Update(editOpId, "Loading field definitions…");
				var caller = new BaseODataImporter(connection.Url, connection.AccessKey);
				// Hints are looked up with the saved OData as module key and the resolved type id,
				// which may be a canonical library type; when they give no full type name, the
				// saved TypeId is sent instead.
				var hints = ResolveContentTypeHintsFromAssessmentCache(connection.Id, mapping.OData, typeIdOut, _contentTypesCache);
				var fieldCtx = new ChameleonRenderer.Services.LanverelModuleFields.LanverelModuleFieldContext {
					ModuleId = moduleIdOut,
					ContentTypeId = typeIdOut,
					FullTypeName = hints.FullTypeName ?? mapping.TypeId
				};
				typeDetails = ChameleonRenderer.Services.LanverelModuleFields.LanverelModuleFieldResolverRouter.Resolve(caller, fieldCtx, _schemaLogger);
			}
			catch (Exception ex) {
				_longRunningOps.Fail(editOpId, "Could not load fields", ex.Message);
				return StatusCode(500, new { success = false, message = "Could not load content type fields: " + ex.Message });
			}
			// Same normalization as in GetTypeDetails: a missing field list becomes empty before
			// EnsureUrlNameField runs.
			if (typeDetails.Fields == null)
				typeDetails.Fields = new List<LanverelContentTypeField>();
			ChameleonRenderer.Services.LanverelModuleFields.LanverelFieldOverviewMapper.EnsureUrlNameField(typeDetails.Fields);
			var payload = new {
				success = true,
				mapping = mapping,
				schema = fullSite,
				contentTypes = contentTypes,
				librarySources = librarySources,
				moduleIndex = index,
				siteModule = new { result = new { ModuleDetails = moduleDetailsOut.ModuleDetails, ContentTypes = moduleDetailsOut.ContentTypes }, success = true },
				typeDetails = new { result = new { typeDetails = typeDetails }, success = true }
			};
			// Serialized by hand so every anonymous wrapper and model is written with camel-case
			// names and explicit nulls; the JObject schema keeps its own key casing, since the
			// contract resolver renames CLR properties, not JObject keys.
			var json = JsonConvert.SerializeObject(payload, new JsonSerializerSettings {
				ContractResolver = new CamelCasePropertyNamesContractResolver(),
				NullValueHandling = NullValueHandling.Include
			});
			// Complete runs only after serialization succeeded, so the registry reports the
			// mapping as ready only once the body exists.
			_longRunningOps.Complete(editOpId, "Mapping ready");
			return Content(json, "application/json", Encoding.UTF8);
		}

		/// <summary>
		/// Picks the key used to look a module up in the content-types cache: the first link's
		/// DataSourceName, trimmed, when not blank, else the first present of Title, title, Name
		/// and name, trimmed, else "". Example: Title "Blogs" with a first link of " blogs " gives
		/// "blogs"; without links it gives "Blogs". A present but empty Title still wins over Name,
		/// because the chain tests for the token, not its text.
		/// </summary>
		private static string ResolveDataSourceNameFromModuleJObject(JObject dsToken) {
			JArray links = dsToken["Links"] as JArray ?? dsToken["links"] as JArray;
			JObject firstLink = null;
			if (links != null && links.Count > 0)
				firstLink = links[0] as JObject;
			string fromLink = firstLink?["DataSourceName"]?.ToString() ?? firstLink?["dataSourceName"]?.ToString();
			if (!string.IsNullOrWhiteSpace(fromLink))
				return fromLink.Trim();
			return (dsToken["Title"] ?? dsToken["title"] ?? dsToken["Name"] ?? dsToken["name"])?.ToString()?.Trim() ?? "";
		}

		/// <summary>
		/// Up to three values learned from a matching cached content type; each is null when the
		/// match lacked it, and all three are null when nothing matched.
		/// </summary>
		private sealed class AssessmentContentTypeHints {
			public string? FullTypeName { get; init; }
			public string? ContentTypeId { get; init; }
			public string? ModuleId { get; init; }
		}

		/// <summary>
		/// Resolves the assessment cache entry whose full type name, contentTypeId, contentTypeItemName, name or entitySet
		/// matches the type id. Module-scoped cache first, then the whole connection. Returns empty hints when nothing
		/// matches so the caller can fall back to Lanverel.
		/// </summary>
		private static AssessmentContentTypeHints ResolveContentTypeHintsFromAssessmentCache(int connectionId, string dataSourceName,
			string typeId, LanverelContentTypesCache contentTypesCache) {
			// A blank typeId or a null cache yields empty hints without any lookup.
			if (string.IsNullOrWhiteSpace(typeId) || contentTypesCache == null)
				return new AssessmentContentTypeHints();
			string requestedTypeId = typeId.Trim();
			IReadOnlyList<object> cached = null;
			if (!string.IsNullOrWhiteSpace(dataSourceName))
				cached = contentTypesCache.GetByModuleCaseInsensitive(connectionId, dataSourceName);
			// The flat list is consulted only when the module-scoped list is missing or empty; a
			// non-empty module list without a match returns empty hints and never reaches the flat
			// list.
			if (cached == null || cached.Count == 0)
				cached = contentTypesCache.GetAllForConnection(connectionId);
			if (cached == null || cached.Count == 0)
				return new AssessmentContentTypeHints();
			// Each entry goes through JObject.FromObject so anonymous objects, model classes and
			// JObjects are read alike, with camel-case keys tried before Pascal case. The first
			// entry in cache order that matches on any of the five names, ignoring case, wins; a
			// missing value never matches, since string.Equals of null and a non-null string is
			// false. Example: typeId "blogpost" matches an entry named "BlogPost".
			foreach (var item in cached) {
				var ct = JObject.FromObject(item);
				string fullTypeName = ct["fullTypeName"]?.ToString() ?? ct["FullTypeName"]?.ToString();
				string ctId = ct["contentTypeId"]?.ToString() ?? ct["ContentTypeId"]?.ToString();
				string ctItemName = ct["contentTypeItemName"]?.ToString() ?? ct["ContentTypeItemName"]?.ToString();
				string name = ct["name"]?.ToString() ?? ct["Name"]?.ToString();
				string entitySet = ct["entitySet"]?.ToString() ?? ct["EntitySet"]?.ToString();
				string ctModuleId = ct["moduleId"]?.ToString() ?? ct["ModuleId"]?.ToString();
				bool match = string.Equals(fullTypeName, requestedTypeId, StringComparison.OrdinalIgnoreCase)
				             || string.Equals(ctId, requestedTypeId, StringComparison.OrdinalIgnoreCase)
				             || string.Equals(ctItemName, requestedTypeId, StringComparison.OrdinalIgnoreCase)
				             || string.Equals(name, requestedTypeId, StringComparison.OrdinalIgnoreCase)
				             || string.Equals(entitySet, requestedTypeId, StringComparison.OrdinalIgnoreCase);
				if (!match)
					continue;
				// Blank values come back as null and others trimmed, so callers can chain them
				// with ?? as well as test them with IsNullOrWhiteSpace.
				return new AssessmentContentTypeHints {
					FullTypeName = string.IsNullOrWhiteSpace(fullTypeName) ? null : fullTypeName.Trim(),
					ContentTypeId = string.IsNullOrWhiteSpace(ctId) ? null : ctId.Trim(),
					ModuleId = string.IsNullOrWhiteSpace(ctModuleId) ? null : ctModuleId.Trim()
				};
			}
			return new AssessmentContentTypeHints();
		}

		/// <summary>
		/// Returns only FullTypeName from the same lookup: null when nothing matches or when the
		/// matching entry has a blank full type name.
		/// </summary>
		private static string ResolveFullTypeNameFromAssessmentCache(int connectionId, string dataSourceName,
			string typeId, LanverelContentTypesCache contentTypesCache) =>
			ResolveContentTypeHintsFromAssessmentCache(connectionId, dataSourceName, typeId, contentTypesCache).FullTypeName;

		/// <summary>
		/// Merges two field lists by name (case-insensitive); entries from the second list replace those of the first.
		/// </summary>
		private static List<LanverelContentTypeField> MergeLanverelContentTypeFieldsForApi(
			List<LanverelContentTypeField> primary,
			List<LanverelContentTypeField> moduleEditor) {
			// Keys ignore case, so "Title" and "title" count as one field. Example: primary
			// [Title, Body] and moduleEditor [title] give two fields, moduleEditor's title entry
			// and primary's Body. Fields with a blank name are dropped from both lists.
			var merged = new Dictionary<string, LanverelContentTypeField>(StringComparer.OrdinalIgnoreCase);
			foreach (var f in primary) {
				if (!string.IsNullOrWhiteSpace(f.Name))
					merged[f.Name] = f;
			}
			foreach (var f in moduleEditor) {
				if (!string.IsNullOrWhiteSpace(f.Name))
					merged[f.Name] = f;
			}
			return merged.Values.ToList();
		}

		/// <summary>
		/// Turns the first usable cached content type into a details model holding only Fields.
		/// Matching uses the same five names as ResolveContentTypeHintsFromAssessmentCache, but a
		/// matching entry without a field array, with an empty one or with no named field is passed
		/// over and the search continues with later entries. null means no usable entry was found.
		/// </summary>
		private static LanverelContentTypeDetailsModel BuildTypeDetailsFromCachedContentTypes(
			IReadOnlyList<object> cachedContentTypes,
			string typeId) {
			if (cachedContentTypes == null || cachedContentTypes.Count == 0 || string.IsNullOrWhiteSpace(typeId))
				return null;
			string requestedTypeId = typeId.Trim();
			foreach (var item in cachedContentTypes) {
				var ct = JObject.FromObject(item);
				string fullTypeName = ct["fullTypeName"]?.ToString() ?? ct["FullTypeName"]?.ToString();
				string ctId = ct["contentTypeId"]?.ToString() ?? ct["ContentTypeId"]?.ToString();
				string ctItemName = ct["contentTypeItemName"]?.ToString() ?? ct["ContentTypeItemName"]?.ToString();
				string name = ct["name"]?.ToString() ?? ct["Name"]?.ToString();
				string entitySet = ct["entitySet"]?.ToString() ?? ct["EntitySet"]?.ToString();
				bool match = string.Equals(fullTypeName, requestedTypeId, StringComparison.OrdinalIgnoreCase)
				             || string.Equals(ctId, requestedTypeId, StringComparison.OrdinalIgnoreCase)
				             || string.Equals(ctItemName, requestedTypeId, StringComparison.OrdinalIgnoreCase)
				             || string.Equals(name, requestedTypeId, StringComparison.OrdinalIgnoreCase)
				             || string.Equals(entitySet, requestedTypeId, StringComparison.OrdinalIgnoreCase);
				if (!match)
					continue;
				JToken fieldsToken = ct["fields"] ?? ct["Fields"];
				if (fieldsToken is not JArray arr || arr.Count == 0)
					continue;
				var fields = new List<LanverelContentTypeField>();
				foreach (var fToken in arr) {
					if (fToken is not JObject fo)
						continue;
					// Fields without a name are skipped; Title falls back to the name, and each
					// flag is false when absent or null under both its Pascal and camel key.
					string fName = fo["Name"]?.ToString() ?? fo["name"]?.ToString();
					if (string.IsNullOrWhiteSpace(fName))
						continue;
					string title = fo["Title"]?.ToString() ?? fo["title"]?.ToString() ?? fName;
					string typeName = fo["TypeName"]?.ToString() ?? fo["typeName"]?.ToString();
					string dbType = fo["DBType"]?.ToString() ?? fo["dBType"]?.ToString();
					bool allowNulls = fo["AllowNulls"]?.Value<bool?>() ?? fo["allowNulls"]?.Value<bool?>() ?? false;
					fields.Add(new LanverelContentTypeField {
						Name = fName,
						Title = title,
						TypeName = typeName,
						TypeUIName = fo["TypeUIName"]?.ToString() ?? fo["typeUIName"]?.ToString(),
						DBType = dbType,
						AllowNulls = allowNulls,
						AllowMultipleImages = fo["AllowMultipleImages"]?.Value<bool?>() ?? fo["allowMultipleImages"]?.Value<bool?>() ?? false,
						AllowMultipleVideos = fo["AllowMultipleVideos"]?.Value<bool?>() ?? fo["allowMultipleVideos"]?.Value<bool?>() ?? false,
						AllowMultipleFiles = fo["AllowMultipleFiles"]?.Value<bool?>() ?? fo["allowMultipleFiles"]?.Value<bool?>() ?? false
					});
				}
				if (fields.Count == 0)
					continue;
				return new LanverelContentTypeDetailsModel { Fields = fields };
			}
			return null;
		}

		/// <summary>Lanverel sometimes returns Items:[]; callers then fall back to the cached content types.</summary>
		private static bool LanverelWcfResponseHasItems(object? contentTypesObj) {
			// true only when the object converts to a JSON object with a non-empty Items or items
			// array; null input, a missing or non-array Items, or any failure while converting
			// gives false, which EnrichSiteModuleDetailsFromCache takes as its cue to use the
			// cache.
			if (contentTypesObj == null)
				return false;
			try {
				var r = JObject.FromObject(contentTypesObj);
				var items = r["Items"] as JArray ?? r["items"] as JArray;
				return items != null && items.Count > 0;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Rebuilds the server's content-type list shape, TotalCount plus Items, from cached
		/// entries so it can stand in for an empty server answer. Each item gets its GUID content
		/// type id, or Guid.Empty when the cached id is missing or not a GUID, such as "12";
		/// description and main short text field name are always empty. TotalCount equals the
		/// number of cached entries.
		/// </summary>
		private static JObject BuildContentTypesJObjectFromAssessmentCache(List<object> cached) {
			var outArr = new JArray();
			foreach (var item in cached) {
				var ct = JObject.FromObject(item);
				string ctIdStr = ct["contentTypeId"]?.ToString() ?? ct["ContentTypeId"]?.ToString();
				Guid ctIdGuid = Guid.Empty;
				if (!string.IsNullOrWhiteSpace(ctIdStr) && Guid.TryParse(ctIdStr, out var g))
					ctIdGuid = g;
				outArr.Add(new JObject {
					["ContentTypeId"] = ctIdGuid,
					["ContentTypeName"] = ct["fullTypeName"]?.ToString() ?? ct["FullTypeName"] ?? "",
					["ContentTypeItemName"] = ct["contentTypeItemName"]?.ToString() ?? ct["ContentTypeItemName"] ?? "",
					["ContentTypeTitle"] = ct["name"]?.ToString() ?? ct["Name"] ?? "",
					["ContentTypeDescription"] = "",
					["MainShortTextFieldName"] = ""
				});
			}
			return new JObject { ["TotalCount"] = outArr.Count, ["Items"] = outArr };
		}

		/// <summary>
		/// Makes sure the module catalog lists a row for the display name and returns the same,
		/// possibly changed, object. A row counts as present when its ContentTypeName or
		/// ContentTypeTitle equals the name, ignoring case. Otherwise one row is appended with the
		/// module id of the first cached entry; if that id is missing or not a GUID the object is
		/// returned unchanged. The caller must pass a non-empty cached list, since cached[0] is
		/// read.
		/// </summary>
		private static JObject EnsureModuleCatalogRowForModuleDisplayName(JObject moduleDetails, string moduleDisplayName, List<object> cached) {
			var items = moduleDetails["Items"] as JArray ?? moduleDetails["items"] as JArray;
			if (items == null) {
				// Without an Items array a new one is attached under the Pascal key, so the row
				// added below has a place; an existing camel-case items array is used as it is.
				items = new JArray();
				moduleDetails["Items"] = items;
			}
			string want = moduleDisplayName.Trim();
			bool exists = items.Cast<JObject>().Any(x =>
				string.Equals(x["ContentTypeName"]?.ToString(), want, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(x["ContentTypeTitle"]?.ToString(), want, StringComparison.OrdinalIgnoreCase));
			if (exists)
				return moduleDetails;
			var first = JObject.FromObject(cached[0]);
			string midStr = first["moduleId"]?.ToString() ?? first["ModuleId"]?.ToString();
			if (string.IsNullOrWhiteSpace(midStr) || !Guid.TryParse(midStr, out var moduleGuid))
				return moduleDetails;
			items.Add(new JObject {
				["ContentTypeName"] = want,
				["ContentTypeTitle"] = want,
				["ModuleId"] = moduleGuid
			});
			// TotalCount is rewritten only when a row was added, always under the Pascal key
			// whichever casing items used.
			moduleDetails["TotalCount"] = items.Count;
			return moduleDetails;
		}

		/// <summary>Returns a plain tuple so the value can flow through anonymous objects (no local-type in declaring method).</summary>
		private (object moduleDetails, object contentTypes) EnrichSiteModuleDetailsFromCache(int connectionId, string typeDisplayName, string dataSourceNameHint, Dictionary<string, object> baseline) {
			// The cache key is dataSourceNameHint when given, else typeDisplayName. Example:
			// GetSiteModuleDetails with type "Blogs" and no dataSourceName looks up "Blogs".
			// baseline must hold both ModuleDetails and ContentTypes, since the dictionary indexer
			// throws KeyNotFoundException for a missing key.
			string lookupKey = !string.IsNullOrWhiteSpace(dataSourceNameHint)
				? dataSourceNameHint.Trim()
				: (typeDisplayName ?? "").Trim();
			List<object> cached = null;
			if (!string.IsNullOrWhiteSpace(lookupKey))
				cached = _contentTypesCache.GetByModuleCaseInsensitive(connectionId, lookupKey);

			object moduleDetails = baseline["ModuleDetails"];
			var contentTypes = baseline["ContentTypes"];
			// The server's content types are replaced only when they carry no items and the cache
			// has entries; a non-empty server answer is kept as it came.
			if (!LanverelWcfResponseHasItems(contentTypes) && cached != null && cached.Count > 0)
				contentTypes = BuildContentTypesJObjectFromAssessmentCache(cached);

			string displayName = (typeDisplayName ?? "").Trim();
			// The module details are converted to a JObject and given a catalog row only when
			// there is a display name and cached entries; otherwise the baseline object is
			// returned untouched.
			if (!string.IsNullOrWhiteSpace(displayName) && cached != null && cached.Count > 0) {
				var moduleJ = moduleDetails == null
					? new JObject()
					: JObject.FromObject(moduleDetails);
				moduleDetails = EnsureModuleCatalogRowForModuleDisplayName(moduleJ, displayName, cached);
			}

			return (moduleDetails, contentTypes);
		}

		/// <summary>Maps saved Chameleon mapping to Lanverel DataSources index (values JSON order).</summary>
		private static int ResolveImportEditModuleIndex(JArray dataSources, ChameleonMapping mapping) {
			// Finds the module row for a saved mapping by trying, in order: an exact ModuleId,
			// ModuleId and then OData as normalized name tokens, segments of TypeId, a scan by
			// type family and library kind, and finally the only row when there is just one. The
			// first strategy that hits decides; -1 means none applied.
			string mid = mapping.ModuleId?.Trim();
			string odata = mapping.OData?.Trim();
			string dsOdataNorm = NormalizeImportEditModuleToken(odata);
			string dsModuleNorm = NormalizeImportEditModuleToken(mid);
			string typeNorm = NormalizeImportEditModuleToken(mapping.TypeId?.Trim());
			string kind = NormalizeImportEditModuleToken(mapping.LibraryMediaKind?.Trim());
			// Compared trimmed and ignoring case against each row's moduleId or ModuleId; the
			// first equal row wins.
			if (!string.IsNullOrEmpty(mid)) {
				for (int i = 0; i < dataSources.Count; i++) {
					if (dataSources[i] is not JObject ds)
						continue;
					string dsModuleId = ds["moduleId"]?.ToString() ?? ds["ModuleId"]?.ToString();
					if (!string.IsNullOrEmpty(dsModuleId) && string.Equals(dsModuleId.Trim(), mid, StringComparison.OrdinalIgnoreCase))
						return i;
				}
			}
			// The same ModuleId is also tried after normalization against names, titles and link
			// data source names, and OData after it in the same way.
			if (!string.IsNullOrEmpty(dsModuleNorm)) {
				int byName = TryMatchDataSourceByToken(dataSources, dsModuleNorm);
				if (byName >= 0)
					return byName;
			}
			if (!string.IsNullOrEmpty(dsOdataNorm)) {
				int byOdata = TryMatchDataSourceByToken(dataSources, dsOdataNorm);
				if (byOdata >= 0)
					return byOdata;
			}
			// Full .NET type ids (e.g. Telerik.Lanverel.Model.BlogPost) — OData on the row is often empty; first module is not a safe default.
			if (!string.IsNullOrWhiteSpace(mapping.TypeId)) {
				// Example: a TypeId "Foo.Model.BlogPost" yields the tokens "foo" and "blogpost",
				// tried in that order.
				foreach (var token in ExtractTypeIdModuleMatchTokens(mapping.TypeId)) {
					int byType = TryMatchDataSourceByToken(dataSources, token);
					if (byType >= 0)
						return byType;
				}
			}
			// Last resort: rows are scanned in order and the first row that fits any rule wins.
			// Type rules look for a family word in the normalized TypeId, with the namespace
			// prefix already stripped, and accept a row whose link names, name or title point to
			// the same family; for instance a TypeId containing "blog" matches a row whose title
			// normalizes to "blogs".
			for (int i = 0; i < dataSources.Count; i++) {
				if (dataSources[i] is not JObject item)
					continue;
				string nameNorm = NormalizeImportEditModuleToken(item["Name"]?.ToString()?.Trim() ?? item["name"]?.ToString()?.Trim());
				string titleNorm = NormalizeImportEditModuleToken(item["Title"]?.ToString()?.Trim() ?? item["title"]?.ToString()?.Trim());
				JArray itemLinks = item["Links"] as JArray ?? item["links"] as JArray;
				var dsKeys = new List<string>();
				if (itemLinks != null)
					foreach (var linkTok in itemLinks)
						if (linkTok is JObject li) {
							string n = NormalizeImportEditModuleToken(li["DataSourceName"]?.ToString()?.Trim() ?? li["dataSourceName"]?.ToString()?.Trim());
							if (!string.IsNullOrWhiteSpace(n))
								dsKeys.Add(n);
						}
				if (!string.IsNullOrWhiteSpace(typeNorm)) {
					if (typeNorm.Contains("libraries.model.image")) {
						if (dsKeys.Contains("images") || nameNorm.Contains("libraries") || titleNorm.Contains("libraries"))
							return i;
					}
					if (typeNorm.Contains("libraries.model.document")) {
						if (dsKeys.Contains("documents") || nameNorm.Contains("libraries") || titleNorm.Contains("libraries"))
							return i;
					}
					if (typeNorm.Contains("libraries.model.video")) {
						if (dsKeys.Contains("videos") || nameNorm.Contains("libraries") || titleNorm.Contains("libraries"))
							return i;
					}
					if (typeNorm.Contains("blog") || typeNorm.Contains("blogs")) {
						if (dsKeys.Contains("blogs") || nameNorm.Contains("blog") || titleNorm.Contains("blog"))
							return i;
					}
					if (typeNorm.Contains("news") || typeNorm.Contains("newsitem")) {
						if (dsKeys.Contains("news") || nameNorm.Contains("news") || titleNorm.Contains("news"))
							return i;
					}
					if (typeNorm.Contains("event") || typeNorm.Contains("events")) {
						if (dsKeys.Contains("events") || nameNorm.Contains("event") || titleNorm.Contains("event"))
							return i;
					}
				}
				// With a LibraryMediaKind, a row matches when its links contain the data source of
				// that kind, or when its name or title contains "libraries" whatever its links; &&
				// binds tighter than ||, so the first condition is three separate kind and key
				// pairs.
				if (!string.IsNullOrWhiteSpace(kind)) {
					if (kind == "images" && dsKeys.Contains("images") || kind == "documents" && dsKeys.Contains("documents") ||
					    kind == "videos" && dsKeys.Contains("videos")) {
						return i;
					}
					if (nameNorm.Contains("libraries") || titleNorm.Contains("libraries"))
						return i;
				}
			}
			// A site with a single module uses it when nothing else matched, whatever that module
			// contains.
			if (dataSources.Count == 1)
				return 0;
			return -1;
		}

		/// <summary>
		/// Picks the module using the schema-cache content type whose full type/id/name/entity set matches the saved import
		/// TypeId, then matches its module name/title against datasource <c>Name</c> / <c>Title</c> / <c>Links.DataSourceName</c>.
		/// </summary>
		private static int ResolveImportEditModuleIndexFromAssessment(IReadOnlyList<object> cachedContentTypes, JArray dataSources,
			ChameleonMapping mapping) {
			// Uses the schema cache to learn which module the saved TypeId belongs to. An empty
			// cache, no data sources or a blank TypeId give -1 straight away.
			if (cachedContentTypes == null || cachedContentTypes.Count == 0 || dataSources.Count == 0)
				return -1;
			string wantType = mapping.TypeId?.Trim();
			if (string.IsNullOrWhiteSpace(wantType))
				return -1;
			string moduleName = null;
			string moduleTitle = null;
			string matchedEntitySet = null;
			// The first cache entry whose full type name, id, item name, name or entity set equals
			// TypeId, ignoring case, supplies the module name, module title and entity set; later
			// entries are not examined.
			foreach (var item in cachedContentTypes) {
				var ct = JObject.FromObject(item);
				string fullTypeName = ct["fullTypeName"]?.ToString() ?? ct["FullTypeName"]?.ToString();
				string ctId = ct["contentTypeId"]?.ToString() ?? ct["ContentTypeId"]?.ToString();
				string ctItemName = ct["contentTypeItemName"]?.ToString() ?? ct["ContentTypeItemName"]?.ToString();
				string entityName = ct["name"]?.ToString() ?? ct["Name"]?.ToString();
				string entitySet = ct["entitySet"]?.ToString() ?? ct["EntitySet"]?.ToString();
				bool typeMatch = string.Equals(fullTypeName, wantType, StringComparison.OrdinalIgnoreCase)
				                 || string.Equals(ctId, wantType, StringComparison.OrdinalIgnoreCase)
				                 || string.Equals(ctItemName, wantType, StringComparison.OrdinalIgnoreCase)
				                 || string.Equals(entityName, wantType, StringComparison.OrdinalIgnoreCase)
				                 || string.Equals(entitySet, wantType, StringComparison.OrdinalIgnoreCase);
				if (!typeMatch)
					continue;
				moduleName = ct["moduleName"]?.ToString() ?? ct["ModuleName"]?.ToString();
				moduleTitle = ct["moduleTitle"]?.ToString() ?? ct["ModuleTitle"]?.ToString();
				matchedEntitySet = entitySet;
				break;
			}
			// Match by cache module name/title and entity set, then saved OData / ModuleId, then type id segments.
			var tokenCandidates = new List<string>();
			// Blank values are skipped and the rest normalized; without a cache match only OData
			// and ModuleId remain, and they are still tried before the TypeId segments.
			foreach (string raw in new[] { moduleName, moduleTitle, matchedEntitySet, mapping.OData, mapping.ModuleId }) {
				if (string.IsNullOrWhiteSpace(raw))
					continue;
				string n = NormalizeImportEditModuleToken(raw);
				if (!string.IsNullOrEmpty(n))
					tokenCandidates.Add(n);
			}
			foreach (string cand in tokenCandidates) {
				int rowIdx = TryMatchDataSourceByToken(dataSources, cand);
				if (rowIdx >= 0)
					return rowIdx;
			}
			if (!string.IsNullOrWhiteSpace(wantType)) {
				foreach (string seg in ExtractTypeIdModuleMatchTokens(wantType)) {
					int hit = TryMatchDataSourceByToken(dataSources, seg);
					if (hit >= 0)
						return hit;
				}
			}
			return -1;
		}

		/// <summary>First datasource whose normalized Name, Title or any Links.DataSourceName equals the token.</summary>
		private static int TryMatchDataSourceByToken(JArray dataSources, string normalizedToken) {
			// A row matches when its normalized Name or Title, or any link's normalized
			// DataSourceName, equals the token; rows are scanned in order, so an earlier row
			// matching through a link beats a later row matching by name. Example: token
			// "blogposts" matches a row titled "Blog-Posts". An empty token never matches.
			if (string.IsNullOrEmpty(normalizedToken))
				return -1;
			for (int i = 0; i < dataSources.Count; i++) {
				if (dataSources[i] is not JObject ds)
					continue;
				string nameNorm = NormalizeImportEditModuleToken((ds["Name"] ?? ds["name"])?.ToString()?.Trim());
				string titleNorm = NormalizeImportEditModuleToken((ds["Title"] ?? ds["title"])?.ToString()?.Trim());
				if (nameNorm == normalizedToken || titleNorm == normalizedToken)
					return i;
				var links = ds["Links"] as JArray ?? ds["links"] as JArray;
				if (links == null)
					continue;
				foreach (var linkTok in links) {
					if (linkTok is not JObject link)
						continue;
					string dsnNorm = NormalizeImportEditModuleToken((link["DataSourceName"] ?? link["dataSourceName"])?.ToString()?.Trim());
					if (!string.IsNullOrEmpty(dsnNorm) && dsnNorm == normalizedToken)
						return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Splits a dotted type name into module tokens, dropping empty parts, parts shorter than
		/// three characters and the fixed namespace words listed here, ignoring case. Each kept
		/// part is normalized and yielded lazily. Example: "Ab.Model.NewsItems" drops "Ab" and
		/// "Model" and yields "news", because normalization cuts the trailing "items".
		/// </summary>
		private static IEnumerable<string> ExtractTypeIdModuleMatchTokens(string typeId) {
			var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
				"telerik", "lanverel", "dynamictypes", "model", "libraries", "content", "items"
			};
			foreach (string part in typeId.Split('.', StringSplitOptions.RemoveEmptyEntries)) {
				string segment = part.Trim();
				if (segment.Length < 3 || skip.Contains(segment))
					continue;
				string token = NormalizeImportEditModuleToken(segment);
				if (!string.IsNullOrEmpty(token))
					yield return token;
			}
		}

		/// <summary>
		/// Reduces a name to a comparable token: trimmed and lower-cased, a trailing "[]" removed,
		/// the namespace prefix dropped when the text contains a dot, a trailing "items" cut, then
		/// spaces, hyphens and underscores removed. Example: " Blog_Posts[] " becomes "blogposts";
		/// "news_items" becomes "news" because "items" is cut before the underscore goes; "items"
		/// alone becomes "". Blank input gives "".
		/// </summary>
		private static string NormalizeImportEditModuleToken(string raw) {
			if (string.IsNullOrWhiteSpace(raw))
				return "";
			string s = raw.Trim().ToLowerInvariant();
			if (s.EndsWith("[]", StringComparison.Ordinal))
				s = s.Substring(0, s.Length - 2);
			if (s.Contains('.'))
				s = s.Replace("telerik.lanverel.", "", StringComparison.OrdinalIgnoreCase);
			if (s.EndsWith("items", StringComparison.Ordinal))
				s = s.Substring(0, s.Length - "items".Length);
			s = s.Replace(" ", "").Replace("-", "").Replace("_", "");
			return s.Trim();
		}

		/// <summary>
		/// true when the first present of Title, title, Name and name contains "libraries",
		/// ignoring case; a present but empty Title hides Name.
		/// </summary>
		private static bool IsLibrariesDataSource(JObject ds) {
			string title = (ds["Title"] ?? ds["title"] ?? ds["Name"] ?? ds["name"])?.ToString() ?? "";
			return title.IndexOf("libraries", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Maps the media kinds images, documents and videos, trimmed and ignoring case, to fixed
		/// library model type names; any other or blank kind gives "", which the caller treats as
		/// no replacement.
		/// </summary>
		private static string CanonicalLibraryTypeId(string kind) {
			if (string.IsNullOrWhiteSpace(kind))
				return "";
			switch (kind.Trim().ToLowerInvariant()) {
				case "images": return "Telerik.Lanverel.Libraries.Model.Image";
				case "documents": return "Telerik.Lanverel.Libraries.Model.Document";
				case "videos": return "Telerik.Lanverel.Libraries.Model.Video";
				default: return "";
			}
		}

		/// <summary>
		/// Derives moduleId and typeId for field APIs:
		/// 1) Use saved moduleId when present on the mapping.
		/// 2) Else take the moduleId of the matched site-module row, or "Libraries" for library media rows.
		/// Library media kinds replace the typeId with the canonical library type.
		/// </summary>
		private static bool TryResolveModuleAndTypeIdsForImportEdit(ChameleonMapping mapping, JObject datasourceToken,
			out string moduleIdOut, out string typeIdOut) {
			moduleIdOut = "";
			typeIdOut = "";
			string typeTrim = mapping.TypeId?.Trim() ?? "";
			// The canonical library type replaces the saved TypeId only on a libraries row with a
			// kind CanonicalLibraryTypeId knows; other kinds keep the saved value.
			bool isLibraries = IsLibrariesDataSource(datasourceToken);
			if (isLibraries && !string.IsNullOrWhiteSpace(mapping.LibraryMediaKind)) {
				string canonicalTypeId = CanonicalLibraryTypeId(mapping.LibraryMediaKind);
				if (!string.IsNullOrEmpty(canonicalTypeId))
					typeTrim = canonicalTypeId;
			}
			// Module id precedence: the mapping's ModuleId, then the row's moduleId or ModuleId,
			// then the literal "Libraries" for a libraries row with a media kind. Example: a
			// mapping with no TypeId or ModuleId and kind "videos", on a row titled "Libraries"
			// without a moduleId, gets the video library type and "Libraries", and the method
			// returns true.
			string modTrim = mapping.ModuleId?.Trim() ?? "";
			if (string.IsNullOrEmpty(modTrim)) {
				modTrim = datasourceToken["moduleId"]?.ToString() ?? datasourceToken["ModuleId"]?.ToString() ?? "";
			}
			if (isLibraries && !string.IsNullOrWhiteSpace(mapping.LibraryMediaKind) && string.IsNullOrWhiteSpace(modTrim)) {
				modTrim = "Libraries";
			}
			moduleIdOut = modTrim ?? "";
			typeIdOut = typeTrim ?? "";
			// true only when both values are non-blank; the outs are set either way.
			return !string.IsNullOrWhiteSpace(moduleIdOut) && !string.IsNullOrWhiteSpace(typeIdOut);
		}

		#endregion

		[HttpPost]
		[Route("SaveMapping")]
		public async Task<ActionResult> SaveMapping([FromBody] ChameleonMappingSavePayload mapping) {
			bool result = await _lanverelRepo.SaveMapping(mapping);
			if (!result)
				return BadRequest(new {
					success = false,
					saved = false,
					message = "Could not save mapping. Check name, connection, node, and template assignments."
				});
			return Ok(new {
				success = true,
				saved = true
			});
		}

		[HttpGet]
		[Route("GetImportMappingTemplates")]
		public async Task<ActionResult> GetImportMappingTemplates(int connectionId) {
			if (connectionId <= 0)
				return BadRequest(new { success = false, message = "connectionId is required" });
			var list = await _lanverelRepo.GetImportMappingTemplatesAsync(connectionId);
			return Ok(new { success = true, value = list });
		}

		[HttpPost]
		[Route("SaveImportMappingTemplate")]
		public async Task<ActionResult> SaveImportMappingTemplate([FromBody] ImportMappingTemplate template) {
			if (template == null)
				return BadRequest(new { success = false, message = "Body required" });
			try {
				var id = await _lanverelRepo.SaveImportMappingTemplateAsync(template);
				return Ok(new { success = true, id = id });
			}
			catch (Exception ex) {
				return BadRequest(new { success = false, message = ex.Message });
			}
		}

		[HttpGet]
		[Route("GetDistinctImportSourceTypes")]
		public async Task<ActionResult> GetDistinctImportSourceTypes(int connectionId, string nodeId, string childrenSelection = "Immediate") {
			if (connectionId <= 0 || string.IsNullOrWhiteSpace(nodeId))
				return BadRequest(new { success = false, message = "connectionId and nodeId are required" });
			var entry = await _connectionRepository.GetConnectionById(connectionId);
			if (entry == null)
				return NotFound(new { success = false, message = "Source connection not found" });
			var sourceRepo = await _connectionRepository.GetRepositoryFromConnection(entry);
			var platform = entry.PlatformType ?? "";
			var list = _importRepository.DiscoverDistinctSourceTypesUnderNode(nodeId, childrenSelection, platform, sourceRepo);
			return Ok(new { success = true, value = list });
		}

		[HttpGet]
		[Route("GetMappings")]
		public async Task<ActionResult> GetMappings(int connectionId = -1, string nodeId = null) {
			var result = await _lanverelRepo.GetMappings(connectionId, nodeId);
			return Ok(new { success = true, value = result });
		}

		[HttpGet]
		[Route("DeleteMapping")]
		public async Task<ActionResult> DeleteMapping(int mappingId) {
			bool result = await _lanverelRepo.DeleteMapping(mappingId);
			return Ok(new { success = result });
		}
	}
}
