/*
 * Runs a SQL table import as a background task for each import action, and keeps its progress in a
 * shared log that requests can poll. EnsureImport starts a run only when no run for that action id
 * is marked running. The run clears the action's log folder, looks up the table named by
 * HandleItemId, and sends every row's mapped columns through ImportSQLItem, step by step. Each log
 * entry is added in memory and also written to its own JSON file under
 * App_Data/Imports/ImportResults/<action id>, which GetImportStats lists back. IsRunning on the
 * shared log is cleared in a finally block when the run ends.
 */
using Syridor.Chameleon.Data;
using Syridor.Chameleon.SQL.SQL.Models;
using Syridor.Chameleon.SQL.SQL.Models.ServerClientContracts;
using Syridor.Odata.Importers.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Syridor.Chameleon.SQL;
using Syridor.Chameleon.Shared.Models;
using Telerik.Lanverel.Abstractions;

namespace Syridor.Odata.Importers.Sql
{
    public class SqlDataImporter : BaseODataImporter
    {
        public static Dictionary<string, Microsoft.CodeAnalysis.Scripting.Script> ScriptingEngine = new Dictionary<string, Microsoft.CodeAnalysis.Scripting.Script>();
        /// <summary>
        /// Keyed by ImportAction.Id. An entry stays after its run ends so its log can be polled; it
        /// is replaced only when a new run starts. Requests and background runs share it, so it is
        /// a concurrent dictionary, and EnsureImport checks and replaces an entry under its lock.
        /// </summary>
        public static ConcurrentDictionary<string, ImportActionLog> _runningSqlImportActions = new ConcurrentDictionary<string, ImportActionLog>();

        /// <summary>
        /// Captured in the constructor because the background run maps its log folders through it,
        /// and HttpContext.Current belongs to the request thread, not to the Task.Run thread.
        /// Outside a request it stays null, and mapping a log path then throws.
        /// </summary>
        public HttpContext CurrentContext { get; set; }

        public SqlDataImporter(string baseUrl, string accessKey) : base(baseUrl, accessKey)
        {
            if (HttpContext.Current != null)
            {
                this.CurrentContext = HttpContext.Current;
            }
        }

        /// <summary>
        /// Returns the action's shared log whether it started a new run or found one already
        /// running, so callers can poll it for progress. The check and the replacement happen under
        /// one lock, so two concurrent requests cannot both start a run for the same id. A finished
        /// run's log is replaced with a fresh one marked running before the task starts, so pollers
        /// never see the old run as still going.
        /// </summary>
        public ImportActionLog EnsureImport(ImportAction actionToExecute, bool startIfNotRunning = false,
            bool isDryRun = false)
        {
            lock (_runningSqlImportActions)
            {
                ScriptingEngine.Clear();
                if(!_runningSqlImportActions.ContainsKey(actionToExecute.Id) || !_runningSqlImportActions[actionToExecute.Id].IsRunning)
                {
                    if (_runningSqlImportActions.ContainsKey(actionToExecute.Id))
                    {
                        _runningSqlImportActions.TryRemove(actionToExecute.Id, out _);
                    }
                    _runningSqlImportActions.TryAdd(actionToExecute.Id, new ImportActionLog
                    {
                        HandleItemId = actionToExecute.HandleItemId,
                        IsRunning = true
                    });
                    // Queues the task and returns at once, so the import proceeds after the lock
                    // is released.
                    RunImportTask(actionToExecute, isDryRun);
                }
                return _runningSqlImportActions[actionToExecute.Id];
            }
        }

        /// <summary>
        /// When removePreviousLogs is true, as it is by default, the action's earlier log files are
        /// deleted before anything is imported.
        /// </summary>
        private void RunImportTask(ImportAction actionToExecute, bool isDryRun,
        int maxImportItems = Int32.MaxValue, bool removePreviousLogs = true)
        {
            Task.Run((() =>
            {
                _runningSqlImportActions[actionToExecute.Id].IsRunning = true;
                try
                {
                    if (removePreviousLogs)
                    {
                        this.ClearImportActionsLog(actionToExecute.Id);
                    }
                    // HandleItemId is matched against the string form of the repository item Id. If
                    // nothing matches, table is null and ImportItem logs the resulting exception.
                    var table = SQLRepository.AllItems.FirstOrDefault(itm => itm.Id.ToString() == actionToExecute.HandleItemId);
                    ImportItem(table, actionToExecute, isDryRun);
                    FlushImportActions(actionToExecute.Id);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
                try
                {
                    // Writes any entries still unsaved if the block above threw before its own
                    // flush. Entries already marked Saved are skipped, so a normal run writes
                    // nothing twice.
                    FlushImportActions(actionToExecute.Id);
                }
                finally
                {
                    // The run ends even when the log folder cannot be written, so it can start again.
                    _runningSqlImportActions[actionToExecute.Id].IsRunning = false;
                }
                System.Threading.Thread.Sleep(1500);
            }));
        }

        /// <summary>
        /// Deletes only the action's files on disk; entries held in memory are left in place.
        /// </summary>
        public void ClearImportActionsLog(string actionId)
        {
            var dir = GetImportActionLogPath(actionId, CurrentContext);
            try
            {
                // A file that cannot be deleted is skipped. If resolving or listing the folder
                // fails, an Error entry goes into the run's log instead of ending the run.
                dir.GetFiles().ToList().ForEach((f) => { try { f.Delete(); } catch { } });
            }
            catch
            {
                _runningSqlImportActions[actionId].AddLogAction(new ImportActionLogItem()
                {
                    DisplayName = "Error removing old log entries",
                    OccurredOn = DateTime.Now,
                    ResultType = "Error"
                });
            }

        }

        /// <summary>
        /// Writes each entry not yet marked Saved to its own indented JSON file and then marks it.
        /// Repeated flushes during a run therefore write only the new entries. The folder is
        /// created on first use.
        /// </summary>
        private void FlushImportActions(string actionId)
        {
            var dir = GetImportActionLogPath(actionId, CurrentContext);
            if (!dir.Exists)
            {
                dir.Create();
            }

            var nonFlushed = _runningSqlImportActions[actionId].LogActions.Where(a => !a.Saved).ToList();
            foreach (var action in nonFlushed)
            {
                // The item id, timestamp, tick count and a new GUID together keep each file name
                // distinct, even for two entries written in the same tick.
                var filename = Path.Combine(dir.FullName, action.ItemId + DateTime.Now.ToString("_yyyy-MM-dd-hh-mm-ss-SSS") + DateTime.Now.Ticks.ToString() + Guid.NewGuid().ToString() + ".json");
                var output = JsonConvert.SerializeObject(action, Formatting.Indented);
                File.WriteAllText(filename, output);
                action.Saved = true;
            }
        }

        /// <summary>
        /// Files come back newest first by creation time. An action that has no folder yet gives an
        /// empty list.
        /// </summary>
        public static List<FileInfo> GetImportStats(string actionId, HttpContext context)
        {
            var dir = GetImportActionLogPath(actionId, context);
            if (dir.Exists)
            {
                return dir.GetFiles().OrderByDescending(f => f.CreationTime).ToList();
            }

            return new List<FileInfo>();
        }

        public static DirectoryInfo GetImportActionLogPath(string actionId, HttpContext contextToUse)
        {
            var resultsFolder = GetImportResultsFolder(contextToUse).FullName
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var dir = new DirectoryInfo(contextToUse.Server.MapPath("~/App_Data/Imports/ImportResults") + "/" + actionId.ToString());
            var dirPath = dir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both paths end in one separator before they are compared, so the prefix match stops
            // at a folder boundary. Id 42 gives ...\ImportResults\42\ and is accepted. Id
            // ..\ImportResults2 resolves to ...\Imports\ImportResults2\, which does not start with
            // ...\ImportResults\, and is rejected. Id . resolves to the results folder itself and
            // fails the length check.
            if (!dirPath.StartsWith(resultsFolder, StringComparison.OrdinalIgnoreCase) ||
                dirPath.Length == resultsFolder.Length)
            {
                throw new ArgumentException("The import action id does not denote a folder inside the import results folder.", nameof(actionId));
            }

            return dir;
        }

        public static DirectoryInfo GetImportResultsFolder(HttpContext contextToUse)
        {
            return new DirectoryInfo(contextToUse.Server.MapPath("~/App_Data/Imports/ImportResults"));
        }

        /// <summary>
        /// Imports one table: steps run in list order, and within each step every key value of the
        /// table is fetched as one row and sent as one parameter set. CurrentItemIndex grows by one
        /// per call, that is per table, not per row. Any exception skips all remaining rows and
        /// steps and is recorded by the catch at the end.
        /// </summary>
        private void ImportItem(SQLModel table, ImportAction actionToExecute, bool isDryRun)
        {
            _runningSqlImportActions[actionToExecute.Id].CurrentItemIndex =
                _runningSqlImportActions[actionToExecute.Id].CurrentItemIndex + 1;
            try
            {

                foreach (ImportStep step in actionToExecute.ImportSteps)
                {
                    // Each step needs a mapping flagged IsKey. Without one, reading ColumnName
                    // throws and the step never starts.
                    var keyColumnName = step.FieldMappings.FirstOrDefault(m => m.IsKey).ColumnName;
                    var itemIds = SQLRepository.GetItemIds(keyColumnName, table.Name, table.SQLParentName);
                    var Data = new Data();
                    Data.SqlCommand = step.SqlCommand;
                    var importData = new SqlImportData()
                    {
                        SqlCommand = step.SqlCommand,
                        Parameters = new List<SqlImportData.SqlImportParameter>(),
                    };
                    var index = 0;
                    // The first column of each returned row is taken as that item's key value.
                    foreach (DataRow dr in itemIds.Tables[0].Rows)
                    {
                        index++;
                        var itemId = dr[0];
                        // The key value must be integer text, because int.Parse throws otherwise.
                        // Only the mapped columns are read, and row 0 of the result supplies every
                        // parameter value.
                        var itemData = SQLRepository.GetItemById(int.Parse(itemId.ToString()),
                            step.FieldMappings.Select(fm => fm.ColumnName).ToArray(), keyColumnName, table.Name, table.SQLParentName);
                        // importData is reused for every row, so its parameters are cleared before
                        // this row's values are added.
                        importData.Parameters.Clear();
                        foreach (var fieldMap in step.FieldMappings)
                        {
                            // SqlType must name a SqlDbType member with exact case: "NVarChar"
                            // gives SqlDbType.NVarChar, and any other text throws.
                            importData.Parameters.Add(new SqlImportData.SqlImportParameter()
                            {
                                Name = fieldMap.ColumnName,
                                SqlDbType = (SqlDbType)Enum.Parse(typeof(SqlDbType), fieldMap.SqlType),
                                Value = itemData.Tables[0].Rows[0][fieldMap.ColumnName]
                            });
                        }

                        // Binary and VarBinary parameters get a DisplayValue note for the log.
                        // Their Value is left as read and is still sent.
                        var binaryParamNames = importData.Parameters
                            .Where(p => p.SqlDbType == SqlDbType.VarBinary || p.SqlDbType == SqlDbType.Binary)
                            .Select(p => p.Name);
                        try
                        {
                            foreach (var paramName in binaryParamNames)
                            {
                                var param = importData.Parameters.FirstOrDefault(paramItem => paramItem.Name == paramName);
                                if (param != null)
                                {
                                    param.DisplayValue = "Paramater was too large to log.";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }

                        // Logged before sending, with the current entry count passed along, so a
                        // dry run still records every row it would have sent.
                        _runningSqlImportActions[actionToExecute.Id].AddLogAction(new ImportActionLogItem(JObject.FromObject(table), _runningSqlImportActions[actionToExecute.Id].LogActions.Count)
                        {
                            Explanation = $"{table.Name} {itemId} - Sending Item.",
                            DisplayName = $"{table.Name} {itemId} - Sending Item.",
                            OccurredOn = DateTime.Now,
                            JsonView = JObject.FromObject(importData),
                            ResultType = "Success"
                        });

                        // A dry run logs what would be sent and sends nothing.
                        if (isDryRun)
                            continue;
                        var result = ImportSQLItem(importData);

                        // The entry is marked Success only when the unwrapped reply has Success
                        // set to true. A reply without a value property gives Warning.
                        var odataResult = GetODataFromObject(result);
                        _runningSqlImportActions[actionToExecute.Id].AddLogAction(new ImportActionLogItem(JObject.FromObject(table), _runningSqlImportActions[actionToExecute.Id].LogActions.Count)
                        {
                            Explanation = $"{table.Name} {itemId} - Item Received.",
                            DisplayName = $"{table.Name} {itemId} - Item Received.",
                            OccurredOn = DateTime.Now,
                            ResultType = odataResult != null && odataResult.SelectToken("Success").Value<bool>() ? "Success" : "Warning"
                        });
                        Log.Write(
                            $"IMPORT - {itemId} FROM {table.Name} RETURNED: {result.ToString()}");
                        // Flushing after each row lets pollers read progress from disk while the
                        // run continues.
                        FlushImportActions(actionToExecute.Id);
                    }



                }



            }
            catch (Exception ex)
            {
                Log.Write(ex);
                // The failure is logged for the run too, so its log does not end on the last success.
                _runningSqlImportActions[actionToExecute.Id].AddLogAction(new ImportActionLogItem()
                {
                    DisplayName = "Import failed: " + ex.Message,
                    OccurredOn = DateTime.Now,
                    ResultType = "Error"
                });
            }



        }

        /// <summary>
        /// The reply's value property holds JSON text that is parsed again:
        /// {"value":"{\"Success\":true}"} becomes {"Success":true}. A null reply, or one without
        /// value, gives null.
        /// </summary>
        private JObject GetODataFromObject(JObject result)
        {
            if (result != null && result.SelectToken("value") != null)
            {
                return JsonConvert.DeserializeObject<JObject>(result["value"].Value<string>());
            }
            return null;
        }


        /// <summary>
        /// Sets Id from child on the given object and returns that same object.
        /// </summary>
        private JObject FillItemPropertiesFromMapping(SQLModel child, ImportStep step, JObject newObject, ImportAction action, bool isDryRun, string sourceCulture)
        {

            foreach (var fieldMapping in step.FieldMappings)
            {
            }
            newObject["Id"] = child.Id;
            return newObject;
        }
    }
}
