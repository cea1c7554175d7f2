/*
 * Tests the Umbraco data access against a throwaway SQLite file. The constructor makes a unique
 * temp directory and creates a slim copy of the Umbraco tables through UmbracoDbAccess. It fills
 * them with a site, a home page with an old and a current version, five data types and
 * language-specific title values. Dispose clears SQLite's pools and deletes the directory. The
 * tests cover choosing a provider from the connection string, rewriting NVARCHAR(MAX) for SQLite
 * and loading results into DataTables. They also cover mapping rows through
 * BaseModel.FromDatabaseRecords, FieldModel equality, and how RawFieldDataRecord.Value picks a
 * column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Umbraco;
using Syridor.Chameleon.Umbraco.Model;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// xUnit creates an instance per test, so every test gets its own freshly seeded database file.
    /// </summary>
    public class UmbracoTests : IDisposable
    {
        // Field values of the current version of one item, named after RawFieldDataRecord.
        private const string FieldQuery =
            "SELECT pt.id AS FieldId, ct.alias AS TemplateName, dt.propertyEditorAlias AS FieldTypeAlias, "
            + "dt.dbType AS DBType, dt.config AS ConfigJSON, pd.dateValue AS DateVal, pd.decimalValue AS DecimalVal, "
            + "pd.intValue AS IntVal, pd.textValue AS TextVal, pd.varcharValue AS VarCharVal, "
            + "pt.Description AS PropertyDescription, pt.Alias AS FieldName, pt.Name AS FieldDescription, n.id AS ItemId "
            + "FROM umbracoPropertyData pd "
            + "JOIN umbracoContentVersion cv ON cv.id = pd.versionId AND cv.[current] = 1 "
            + "JOIN umbracoNode n ON n.id = cv.nodeId "
            + "JOIN umbracoContent c ON c.nodeId = n.id "
            + "JOIN cmsContentType ct ON ct.nodeId = c.contentTypeId "
            + "JOIN cmsPropertyType pt ON pt.id = pd.propertyTypeId "
            + "JOIN umbracoDataType dt ON dt.nodeId = pt.dataTypeId "
            + "WHERE n.id = 1001 AND pd.languageId IS NULL ORDER BY pt.id";

        private readonly string _dir;
        private readonly string _cs;

        public UmbracoTests()
        {
            // A GUID in the directory name keeps concurrent runs from sharing a file.
            _dir = Path.Combine(Path.GetTempPath(), "umbraco-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // A "Data Source=" string naming a .db file is what UmbracoDbAccess.IsSqlite takes as
            // SQLite, so every call on _cs goes through the SQLite provider.
            _cs = "Data Source=" + Path.Combine(_dir, "umbraco.db");

            // The schema goes through the access class, so its NVARCHAR(MAX) columns must be rewritten.
            UmbracoDbAccess.ExecuteScalar(_cs,
                "CREATE TABLE umbracoNode (id INTEGER PRIMARY KEY, parentId INTEGER, text NVARCHAR(255));"
                + "CREATE TABLE cmsContentType (nodeId INTEGER PRIMARY KEY, alias NVARCHAR(255));"
                + "CREATE TABLE umbracoContent (nodeId INTEGER PRIMARY KEY, contentTypeId INTEGER);"
                + "CREATE TABLE umbracoContentVersion (id INTEGER PRIMARY KEY, nodeId INTEGER, [current] BIT);"
                + "CREATE TABLE umbracoDataType (nodeId INTEGER PRIMARY KEY, propertyEditorAlias NVARCHAR(255), dbType NVARCHAR(50), config NVARCHAR(MAX));"
                + "CREATE TABLE cmsPropertyType (id INTEGER PRIMARY KEY, dataTypeId INTEGER, Alias NVARCHAR(255), Name NVARCHAR(255), Description NVARCHAR(2000));"
                + "CREATE TABLE umbracoLanguage (id INTEGER PRIMARY KEY, languageISOCode NVARCHAR(14) NOT NULL);"
                + "CREATE TABLE umbracoPropertyData (id INTEGER PRIMARY KEY, versionId INTEGER, propertyTypeId INTEGER, languageId INTEGER, "
                + "intValue INTEGER, decimalValue DECIMAL(38,6), dateValue DATETIME, varcharValue NVARCHAR(512), textValue nvarchar ( max ));");

            // Each call fills rows by parameter count. Here 6 values over 3 parameters give nodes
            // 1000 (Site) and 1001 (Home).
            Insert("INSERT INTO umbracoNode VALUES (@a, @b, @c)", 1000, -1, "Site", 1001, 1000, "Home");
            Insert("INSERT INTO cmsContentType VALUES (@a, @b)", 50, "homePage");
            Insert("INSERT INTO umbracoContent VALUES (@a, @b)", 1000, 50, 1001, 50);
            // Node 1001 has two versions, and only version 2 is current.
            Insert("INSERT INTO umbracoContentVersion VALUES (@a, @b, @c)", 1, 1001, 0, 2, 1001, 1);
            Insert("INSERT INTO umbracoDataType VALUES (@a, @b, @c, @d)",
                -88, "Umbraco.TextBox", "Nvarchar", "{\"maxChars\":80}", -87, "Umbraco.RichText", "Ntext", null,
                -36, "Umbraco.DateTime", "Date", null, -51, "Umbraco.Integer", "Integer", null,
                -90, "Umbraco.Decimal", "Decimal", null);
            Insert("INSERT INTO cmsPropertyType VALUES (@a, @b, @c, @d, @e)",
                10, -88, "title", "Title", "Page title", 11, -87, "bodyText", "Body", null,
                12, -36, "publishDate", "Published", null, 13, -51, "count", "Count", null,
                14, -90, "price", "Price", null);
            Insert("INSERT INTO umbracoLanguage VALUES (@a, @b)", 1, "en-US", 2, "de-DE");
            // Row 100 belongs to the old version. Rows 101 to 105 are current, language-neutral
            // values, each in a different value column. Row 104 stores 0 to show that zero counts
            // as set. Rows 106 and 107 are the title for languages 1 and 2.
            Insert("INSERT INTO umbracoPropertyData VALUES (@a, @b, @c, @d, @e, @f, @g, @h, @i)",
                100, 1, 10, null, null, null, null, "Old title", null,
                101, 2, 10, null, null, null, null, "Welcome", null,
                102, 2, 11, null, null, null, null, null, "<p>Hello</p>",
                103, 2, 12, null, null, null, "2020-03-05 14:07:09", null, null,
                104, 2, 13, null, 0, null, null, null, null,
                105, 2, 14, null, null, 12.5, null, null, null,
                106, 2, 10, 1, null, null, null, "Welcome (en)", null,
                107, 2, 10, 2, null, null, null, "Willkommen", null);
        }

        public void Dispose()
        {
            // Pooled SQLite connections keep the file open, so the pools are cleared before the
            // directory can be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        // Inserts rows of values as parameters @a, @b, ...; values fill the parameters row by row.
        private void Insert(string sql, params object[] values)
        {
            // The row width is the count of '@' in the SQL, so the SQL may hold no other '@'. The
            // value count must be a multiple of the width, or values[row + i] runs past the end.
            int width = sql.Count(c => c == '@');
            using (var connection = new SqliteConnection(_cs))
            {
                connection.Open();
                for (int row = 0; row < values.Length; row += width)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        for (int i = 0; i < width; i++)
                        {
                            // Parameters are named @a, @b and so on by position. A C# null is sent
                            // as DBNull.Value so the column gets SQL NULL.
                            command.Parameters.AddWithValue("@" + (char)('a' + i), values[row + i] ?? DBNull.Value);
                        }
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        [Fact]
        public void ReadsTheCurrentFieldValuesOfAnItemIntoRecords()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Values are turned into strings with the current culture, so the invariant culture
            // pins 12.5 as "12.5". The finally block restores the caller's culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                List<RawFieldDataRecord> records = BaseModel.FromDatabaseRecords<RawFieldDataRecord>(
                    UmbracoDbAccess.ExecuteQuery(_cs, FieldQuery));

                Assert.Equal(new[] { "title", "bodyText", "publishDate", "count", "price" }, records.Select(r => r.FieldName));
                // Each Value comes from whichever column the row filled. The date is written as
                // yyyy-MM-dd HH:mm:ss and the integer 0 as "0".
                Assert.Equal(new[] { "Welcome", "<p>Hello</p>", "2020-03-05 14:07:09", "0", "12.5" }, records.Select(r => r.Value));
                RawFieldDataRecord title = records[0];
                Assert.Equal(10, title.FieldId);
                Assert.Equal(1001, title.ItemId);
                Assert.Equal("homePage", title.TemplateName);
                Assert.Equal("Umbraco.TextBox", title.FieldTypeAlias);
                Assert.Equal("{\"maxChars\":80}", title.ConfigJSON);
                Assert.Equal("Page title", title.PropertyDescription);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ProviderIsChosenFromTheConnectionStringWithoutOpeningIt()
        {
            // SQLite: a value ending in .db, the Data Source of a string with other keys, memory, DataDirectory.
            Assert.True(UmbracoDbAccess.IsSqlite(" /data/Umbraco.DB "));
            Assert.True(UmbracoDbAccess.IsSqlite("Data Source=/data/umbraco.db;Cache=Shared"));
            Assert.True(UmbracoDbAccess.IsSqlite("Data Source=:memory:"));
            Assert.True(UmbracoDbAccess.IsSqlite("Data Source=|DataDirectory|/Umbraco.sqlite.db;Pooling=False"));

            // SQL Server: server names, catalogs, or a Data Source that names no SQLite file.
            Assert.False(UmbracoDbAccess.IsSqlite("Server=sql01;Database=umbraco;User Id=u;Password=p"));
            Assert.False(UmbracoDbAccess.IsSqlite("Data Source=sql01;Initial Catalog=umbraco;Integrated Security=true"));
            Assert.False(UmbracoDbAccess.IsSqlite("Data Source=sql01\\SQLEXPRESS;Encrypt=False"));
            // Initial Catalog marks SQL Server even when Data Source names a .db file.
            Assert.False(UmbracoDbAccess.IsSqlite("Data Source=umbraco.db;Initial Catalog=umbraco;Encrypt=False"));
            // Blank and null strings give false rather than an exception.
            Assert.False(UmbracoDbAccess.IsSqlite("  "));
            Assert.False(UmbracoDbAccess.IsSqlite(null));

            using (IDbConnection sqlite = UmbracoDbAccess.CreateConnection(_cs))
            using (IDbConnection sqlServer = UmbracoDbAccess.CreateConnection("Server=sql01;Database=umbraco;Encrypt=False"))
            {
                Assert.IsType<SqliteConnection>(sqlite);
                Assert.IsType<SqlConnection>(sqlServer);
                // The SQL Server connection stays Closed, so no server is contacted when choosing
                // the provider.
                Assert.Equal(ConnectionState.Closed, sqlServer.State);
            }
        }

        [Fact]
        public void SqliteQueriesAreRewrittenAndLoadedWithoutConstraints()
        {
            // NVARCHAR(MAX) in any case and spacing becomes TEXT; SQLite rejects it otherwise.
            Assert.Equal("1001", UmbracoDbAccess.ExecuteScalar(_cs, "SELECT CAST(id AS nvarchar ( Max )) FROM umbracoNode WHERE id = 1001"));
            Assert.Equal("Home", UmbracoDbAccess.ExecuteScalar(_cs, "SELECT CAST(text AS VARCHAR(MAX)) FROM umbracoNode WHERE id = 1001"));
            // The same cast sent straight to SqliteConnection fails, so the rewrite in
            // UmbracoDbAccess is what makes the queries above work.
            Assert.Throws<SqliteException>(() =>
            {
                using (var connection = new SqliteConnection(_cs))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = "SELECT CAST(id AS NVARCHAR(MAX)) FROM umbracoNode";
                    command.ExecuteScalar();
                }
            });

            // A LEFT JOIN gives nulls in a NOT NULL column; the rows still load.
            DataTable languages = UmbracoDbAccess.ExecuteQuery(_cs,
                "SELECT pd.id, l.languageISOCode FROM umbracoPropertyData pd "
                + "LEFT JOIN umbracoLanguage l ON l.id = pd.languageId WHERE pd.propertyTypeId = 10 ORDER BY pd.id");
            // Rows 100 and 101 have no language, so the LEFT JOIN yields DBNull for them, followed
            // by en-US and de-DE for 106 and 107.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, "en-US", "de-DE" },
                languages.Rows.Cast<DataRow>().Select(r => r["languageISOCode"]));

            // No rows still gives the columns; bad SQL fails at execution, null SQL reaches it unchanged.
            DataTable empty = UmbracoDbAccess.ExecuteQuery(_cs, "SELECT id, text FROM umbracoNode WHERE id = -5");
            Assert.Equal(0, empty.Rows.Count);
            Assert.Equal(new[] { "id", "text" }, empty.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // With no row, ExecuteScalar returns null, not DBNull.
            Assert.Null(UmbracoDbAccess.ExecuteScalar(_cs, "SELECT id FROM umbracoNode WHERE id = -5"));
            // A bad column surfaces as SqliteException, unwrapped.
            Assert.Throws<SqliteException>(() => UmbracoDbAccess.ExecuteQuery(_cs, "SELECT nope FROM umbracoNode"));
            Assert.Null(UmbracoDbAccess.ExecuteScalar(_cs, null));
        }

        [Fact]
        public void LanguageRowsMapToFieldsThatAreEqualByNameAndLanguage()
        {
            // Neutral rows get a null Language through the LEFT JOIN. Without a current-version
            // filter, row 100 from the old version is included.
            List<FieldModel<int>> fields = BaseModel.FromDatabaseRecords<FieldModel<int>>(UmbracoDbAccess.ExecuteQuery(_cs,
                "SELECT pd.id AS Id, cv.nodeId AS ItemId, pt.Alias AS FieldName, l.languageISOCode AS Language, pd.varcharValue AS Value "
                + "FROM umbracoPropertyData pd JOIN umbracoContentVersion cv ON cv.id = pd.versionId "
                + "JOIN cmsPropertyType pt ON pt.id = pd.propertyTypeId LEFT JOIN umbracoLanguage l ON l.id = pd.languageId "
                + "WHERE pt.Alias = 'title' ORDER BY pd.id"));

            Assert.Equal(new[] { 100, 101, 106, 107 }, fields.Select(f => f.Id));
            Assert.All(fields, f => Assert.Equal(1001, f.ItemId));
            Assert.Equal(new[] { true, true, false, false }, fields.Select(f => f.IsNeutral));
            // A whitespace-only language also counts as neutral.
            Assert.True(new FieldModel<int> { FieldName = "title", Language = " " }.IsNeutral);

            // Id, ItemId and Value are ignored: the two neutral versions collapse into one entry.
            var distinct = new HashSet<FieldModel<int>>(fields);
            // Rows 100 and 101 are both title with no language, so four fields make three entries.
            // HashSet keeps the first one added, row 100, hence "Old title".
            Assert.Equal(3, distinct.Count);
            Assert.Equal("Old title", distinct.Single(f => f.Language == null).Value);
            Assert.Contains(new FieldModel<int> { FieldName = "title", Language = "de-DE", Id = 9 }, distinct);
            // The field name is compared with case, so "Title" does not match "title".
            Assert.DoesNotContain(new FieldModel<int> { FieldName = "Title", Language = "de-DE" }, distinct);
            // An empty language is not equal to the null language, although both are neutral.
            Assert.DoesNotContain(new FieldModel<int> { FieldName = "title", Language = "" }, distinct);
        }

        [Fact]
        public void RecordValueTakesTheFirstSetColumnInTypeOrder()
        {
            var date = new DateTime(2021, 12, 31, 23, 5, 0);
            Assert.Null(new RawFieldDataRecord().Value);
            // DateVal comes first, so the integer and text are ignored, and the date is written as
            // yyyy-MM-dd HH:mm:ss.
            Assert.Equal(date.ToString("yyyy-MM-dd HH:mm:ss"),
                new RawFieldDataRecord { DateVal = date, IntVal = 3, TextVal = "t" }.Value);
            // An IntVal of 0 still counts as set and wins over the decimal.
            Assert.Equal("0", new RawFieldDataRecord { IntVal = 0, DecimalVal = 1.5m, TextVal = "t" }.Value);
            // The decimal is formatted with the current culture, which is why the expected value
            // uses 1.5m.ToString().
            Assert.Equal(1.5m.ToString(), new RawFieldDataRecord { DecimalVal = 1.5m, TextVal = "t", VarCharVal = "v" }.Value);
            Assert.Equal("t", new RawFieldDataRecord { TextVal = "t", VarCharVal = "v" }.Value);
            // Whitespace-only text is skipped, so VarCharVal is used.
            Assert.Equal("v", new RawFieldDataRecord { TextVal = " \n", VarCharVal = "v" }.Value);
            // When every value is empty or blank, Value is null.
            Assert.Null(new RawFieldDataRecord { TextVal = "", VarCharVal = "  " }.Value);
        }
    }
}
