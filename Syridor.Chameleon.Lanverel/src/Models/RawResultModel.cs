namespace Syridor.Chameleon.Lanverel.Models
{
    /// <summary>
    /// To read tables, views and columns from information_schema
    /// </summary>
    public class RawResultModel
    {
        /// <summary>
        /// Each property holds one information_schema column value as text, including nullability.
        /// </summary>
        public string CatalogName { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        /// <summary>
        /// For Linq
        /// </summary>
        public string CompleteTableName { get; set; }
        /// <summary>
        /// For Linq
        /// </summary>
        public string CompleteFieldName { get; set; }
        public string column_type { get; set; }
        public string IsNULLABLE { get; set; }
    }
}
