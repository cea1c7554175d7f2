/*
 * Carries SQL command text with named parameters, each holding a value, its SqlDbType and a
 * separate value for display.
 */
using System.Collections.Generic;
using System.Data;

namespace Syridor.Chameleon.SQL.SQL.Models.ServerClientContracts
{
    public class SqlImportData
    {
        public string SqlCommand { get; set; }
        public List<SqlImportParameter> Parameters { get; set; }
        public class SqlImportParameter
        {
            public string Name { get; set; }
            public object Value { get; set; }
            public SqlDbType SqlDbType { get; set; }
            public object DisplayValue { get; set; }
        }
    }
}
