/*
 * Builds and caches an in-memory tree of everything on one SQL Server instance. The tree has a
 * root "-1", one node per database, one per table, and the rows of a table, which are added only
 * when a table is opened. All state is static. The first read of AllItems runs a schema query
 * across every database, keeps its column rows in _rawResults, and fills two maps: items by Id and
 * children by ParentId. OnDemmandAddTableRecords relies on those column rows, so AllItems must
 * load before it runs. Each query opens its own connection through WithNewConnection, using the
 * "SQLDb" app setting.
 */
using Syridor.Chameleon.SQL.SQL.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Syridor.Chameleon.SQL
{
    public class SQLRepository
    {
        /// <summary>
        /// Guards loading, reloading and row appends of the static lists and maps.
        /// </summary>
        private static object lockObj = new object();
        /// <summary>
        /// Null means not loaded yet; the AllItems getter loads it on first read.
        /// </summary>
        private static List<SQLModel> _allItems = null;
        /// <summary>
        /// Column rows kept from the schema query, used later to choose which columns a table's
        /// rows are read with.
        /// </summary>
        private static List<RawResultModel> _rawResults = null;
        public static Dictionary<string, SQLModel> _allItemsByKey = new Dictionary<string, SQLModel>();
        /// <summary>
        /// Maps a ParentId to its child items. A table's Id becomes a key only once its rows are
        /// loaded.
        /// </summary>
        private static Dictionary<string, List<SQLModel>> _allParentsByKey = new Dictionary<string, List<SQLModel>>();
        
        /// <summary>
        /// The maps are replaced with new, empty ones before Init. InitAllItems uses Add, which
        /// would throw on the Ids that are already present.
        /// </summary>
        public static void Reinit()
        {
            lock (lockObj)
            {
                _allItems = null;
                _allItemsByKey = new Dictionary<string, SQLModel>();
                _allParentsByKey = new Dictionary<string, List<SQLModel>>();
                _rawResults = null;
                Init();
            }
        }
        public static List<SQLModel> AllItems
        {
            get
            {
                lock (lockObj)
                {
                    // The first reader under lockObj loads the list and fills both key maps. Row
                    // loading replaces the list with a longer copy, so a list already handed out
                    // never changes.
                    if (_allItems == null)
                    {
                        // Monitor locks are reentrant, so taking lockObj again on the same thread
                        // does not block.
                        lock (lockObj)
                        {
                            _allItems = GetAllItems();
                            InitAllItems();
                        }
                    }
                    return _allItems;
                }
            }
        }
        /// <summary>
        /// Returns the current instance without locking. Reinit swaps in a new one, so a reference
        /// taken earlier keeps the old map.
        /// </summary>
        public static Dictionary<string, SQLModel> AllItemsByKey
        {
            get
            {
                return _allItemsByKey;
            }
        }
        public static Dictionary<string, List<SQLModel>> AllParentsByKey
        {
            get
            {
                return _allParentsByKey;
            }
        }
        /// <summary>
        /// Runs the schema query and turns its column rows into database, table and root items, and
        /// sets _rawResults as a side effect. For example, a column row with catalog Shop and table
        /// Orders yields a database item with Id "Shop" and ParentId "-1", and a table item with Id
        /// "Shop.Orders" and ParentId "Shop". Any failure is rethrown as InvalidOperationException
        /// "Cant load types.".
        /// </summary>
        private static List<SQLModel> GetAllItems()
        {
            List<SQLModel> result = new List<SQLModel>();

            object o = new object();
            lock (o)
            {
                if (_allItems == null || _allItems.Count == 0)
                {
                    lock (o)
                    {
                        try
                        {
                            List<SQLModel> items = new List<SQLModel>();
                            // sp_msforeachdb runs the inner SELECT once per database, replacing
                            // [?] with each database name. All column rows from
                            // INFORMATION_SCHEMA.COLUMNS are collected into @AllTables and
                            // returned ordered by catalog, table and column.
                            _rawResults = FromStringCommand<RawResultModel>(@"DECLARE 
                                                    @AllTables 
                                                    table (	CatalogName nvarchar(4000), 
		                                                    TableName nvarchar(4000), 
		                                                    ColumnName NVARCHAR(4000), 
		                                                    CompleteTableName nvarchar(4000), 
		                                                    CompleteFieldName nvarchar(4000),
		                                                    column_type nvarchar(400),
		                                                    IsNULLABLE NVARCHAR(400))

                                                    DECLARE @SQL nvarchar(MAX)
                                                    SET NOCOUNT OFF
                                                    SET @SQL='	USE [?] SELECT TABLE_CATALOG, 
			                                                    TABLE_NAME, COLUMN_NAME, 
			                                                    TABLE_CATALOG COLLATE SQL_Latin1_General_CP1_CI_AS + ''.'' + TABLE_NAME, 
			                                                    TABLE_CATALOG COLLATE SQL_Latin1_General_CP1_CI_AS + ''.'' + TABLE_NAME + ''.'' + COLUMN_NAME,
			                                                    DATA_TYPE,
			                                                    IS_NULLABLE
			                                                    FROM INFORMATION_SCHEMA.COLUMNS  '
                                                    INSERT INTO @AllTables 
                                                    EXEC sp_msforeachdb @SQL
                                                    SELECT * FROM @AllTables order by CatalogName, TableName, ColumnName");

                            var groupedByCatalogAndTable = _rawResults.GroupBy(g => new { Catalog = g.CatalogName, Table = g.TableName });
                            var groupedByQualifiedName = _rawResults.GroupBy(g => new { QualifiedName = g.CompleteTableName });
                            // One database item for each distinct catalog name.
                            var databases = groupedByCatalogAndTable.Select(Gs => Gs.Key.Catalog).Distinct()
                                .Select(db => new SQLModel { Id = db, Name = db, ParentId = "-1", TemplateName = "Database", SQLParentName = "SQL Server" });
                            items.AddRange(databases);

                            // Each group holds every column row of one "Catalog.Table" name. The
                            // table's Name and ParentId come from the group's first row.
                            var tables = groupedByQualifiedName.Distinct().Select(gs => new SQLModel
                            {
                                Id = gs.Key.QualifiedName,
                                ParentId = gs.FirstOrDefault()?.CatalogName,
                                Name = gs.FirstOrDefault()?.TableName,
                                SQLParentName = gs.FirstOrDefault()?.CatalogName,
                                TemplateName = "Table"
                            });
                            items.AddRange(tables);

                            // The root item has no ParentId, so InitAllItems keeps it out of the
                            // parent map.
                            items.Add(new SQLModel { Id = "-1", Name = "Databases", TemplateName = "SQL Server", SQLParentName = "N/A" });
                            return items;
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException("Cant load types.", ex);
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Opens a connection on dbName and selects the given columns of one row. Identifiers are
        /// bracket-quoted, and the integer id is formatted straight into the text. For example,
        /// columns {Id, Name}, table Orders, id column Id and id 5 give SELECT [Id],[Name] FROM
        /// [Orders] WHERE [Id] = 5. The timeout is set to int.MaxValue seconds.
        /// </summary>
        public static DataSet GetItemById(int id, string[] columns, string IdColName, string TableName, string dbName)
        {
            DataSet result = null;

            WithNewConnection(con =>
            {
                string sql = string.Format(@"SELECT {0} FROM {1} WHERE {2} = {3}",
                    string.Join(",", columns.Select(col => QuoteIdentifier(col))),
                    QuoteIdentifier(TableName),
                    QuoteIdentifier(IdColName),
                    id);
                SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandTimeout = int.MaxValue;
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adapter.Fill(ds);

                result = ds;
            }, dbName);

            return result;
        }
        /// <summary>
        /// Reads one id column of every row in a table, on a connection to dbName, with the default
        /// command timeout.
        /// </summary>
        public static DataSet GetItemIds(string idColName, string tableName, string dbName)
        {
            DataSet result = null;

            WithNewConnection(con =>
            {
                SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = "SELECT " + QuoteIdentifier(idColName) + " FROM " + QuoteIdentifier(tableName);
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adapter.Fill(ds);

                result = ds;
            }, dbName);
            return result;
        }
        /// <summary>
        /// Returns a new, empty list on every call.
        /// </summary>
        public List<FieldModel> LoadItemFields(string itemId)
        {
            return new List<FieldModel>();

        }
        /// <summary>
        /// Adds each item to the Id map and, if it has a ParentId, to that parent's child list. A
        /// duplicate Id makes Add throw, and the exception is rethrown with that item's Id in the
        /// message.
        /// </summary>
        private static void InitAllItems()
        {
            foreach (var item in _allItems)
            {
                try
                {
                    AllItemsByKey.Add(item.Id, item);
                    if (item.ParentId == null)
                    {
                        continue;
                    }
                    if (!_allParentsByKey.ContainsKey(item.ParentId))
                    {
                        _allParentsByKey.Add(item.ParentId, new List<SQLModel>());
                    }
                    _allParentsByKey[item.ParentId].Add(item);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error in initializing all items for ID: " + item?.Id, ex);
                }
            }
        }
        /// <summary>
        /// The "SQLDb" app setting holds the connection string; without it there is none to use.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                string result = string.Empty;
                var customConnectionString = System.Web.Configuration.WebConfigurationManager.AppSettings["SQLDb"];
                if(!string.IsNullOrWhiteSpace(customConnectionString))
                {
                    result = customConnectionString;
                }
                else
                {
                    // Failing here stops every connection attempt before a connection is opened.
                    throw new InvalidOperationException("The SQLDb app setting holds no connection string.");
                }
                return result;
            }
        }
        /// <summary>
        /// A new builder is made on each read, so changes to it do not change ConnectionString.
        /// </summary>
        public static SqlConnectionStringBuilder ConnectionStringObj
        {
            get
            {
                return new SqlConnectionStringBuilder(ConnectionString);
            }
        }
        /// <summary>
        /// Reading AllItems forces the load; the value is discarded.
        /// </summary>
        public static void Init()
        {
            List<SQLModel> loaded = AllItems;
        }

        /// <summary>
        /// Expects a table Id of the form "Catalog.Table". Only columns whose IS_NULLABLE is "no"
        /// (in any case) are selected, plus ParentId and TemplateName passed as parameters. Each
        /// result row becomes an item whose Id is its first column's value. For example, row 7 of
        /// "Shop.Orders" becomes Id "7", Name "#7", ParentId "Shop.Orders" and TemplateName
        /// "Orders".
        /// </summary>
        public static void OnDemmandAddTableRecords(SQLModel tableModel)
        {
            var parts = tableModel.Id.Split('.');
            var catalogName = parts[0];
            var tableName = parts[1];
            
            IEnumerable <RawResultModel> relevantResults = _rawResults.Where(itm => itm.CatalogName == catalogName && itm.TableName == tableName).Where(c => c.IsNULLABLE?.ToLower() == "no");
            // USE switches to the table's catalog, because the connection opens on the connection
            // string's default catalog.
            var data = FromStringCommand("USE " + QuoteIdentifier(catalogName) + " SELECT " + string.Join(",", relevantResults.Select(column => QuoteIdentifier(column.ColumnName))) + ", @ParentId AS ParentId, @TemplateName As TemplateName FROM " + QuoteIdentifier(tableModel.Name),
                    new SqlParameter("@ParentId", (object)tableModel.Id ?? DBNull.Value),
                    new SqlParameter("@TemplateName", (object)tableName ?? DBNull.Value))
                .Tables[0].Rows;
            var rows = new List<SQLModel>();
            foreach (DataRow row in data)
            {
                rows.Add(new SQLModel()
                {
                    Id = row[0]?.ToString(),
                    Name = "#" + row[0]?.ToString(),
                    ParentId = row["ParentId"]?.ToString(),
                    TemplateName = row["TemplateName"]?.ToString()
                });
            }
            // Rows are listed under their table in AllParentsByKey, which marks the table as
            // loaded. Row ids repeat across tables, so AllItemsByKey does not hold them.
            lock (lockObj)
            {
                // If another call already loaded this table, the rows just queried are dropped and
                // the existing ones stay.
                if (AllParentsByKey.ContainsKey(tableModel.Id))
                    return;
                AllParentsByKey.Add(tableModel.Id, rows);
                // Builds a new list instead of appending, so a list already returned by AllItems
                // stays unchanged.
                _allItems = AllItems.Concat(rows).ToList();
            }
        }
        /// <summary>
        /// Doubles every closing bracket and wraps the result in brackets. For example, "a]b"
        /// becomes "[a]]b]", and null becomes "[]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }
        /// <summary>
        /// Fills the DataSet with every result set the command returns, on the default catalog.
        /// </summary>
        private static DataSet FromStringCommand(string command, params SqlParameter[] parameters)
        {
            DataSet result = new DataSet();
            WithNewConnection(con =>
            {
                SqlCommand cmd = con.CreateCommand();
                parameters.ToList().ForEach(p => cmd.Parameters.Add(p));
                cmd.CommandText = command;

                SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd);
                dataAdapter.Fill(result);
            });
            return result;
        }

        /// <summary>
        /// Only the first result table is converted into a list of T.
        /// </summary>
        private static List<T> FromStringCommand<T>(string command, params SqlParameter[] parameters)
        {
            List<T> result = new List<T>();
            WithNewConnection(con =>
            {
                SqlCommand cmd = con.CreateCommand();
                parameters.ToList().ForEach(p => cmd.Parameters.Add(p));
                cmd.CommandText = command;

                SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                dataAdapter.Fill(ds);

                result = Syridor.Chameleon.Shared.Models.BaseModel.FromDatabaseRecords<T>(ds.Tables[0]);
            });
            return result;
        }
        /// <summary>
        /// Opens a new connection for each call, replacing Initial Catalog when a catalog name is
        /// given. Errors from opening or from the action are rethrown as InvalidOperationException
        /// "Error executing SQL", and the connection is closed in every case. A missing app setting
        /// throws before the try block, so that error is not wrapped.
        /// </summary>
        private static void WithNewConnection(Action<SqlConnection> command, string catalogName = "")
        {
            SqlConnection connection = new SqlConnection();
            connection.ConnectionString = ConnectionString;
            if(!string.IsNullOrWhiteSpace(catalogName))
            {
                SqlConnectionStringBuilder connStrObj = new SqlConnectionStringBuilder(connection.ConnectionString);
                connStrObj.InitialCatalog = catalogName;
                connection.ConnectionString = connStrObj.ConnectionString;
            }
            try
            {
                connection.Open();
                command(connection);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error executing SQL", ex);
            }
            finally
            {
                connection.Close();
            }
        }
    }
}
