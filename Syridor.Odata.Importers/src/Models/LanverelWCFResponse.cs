/*
 * Generic response holding a list of items and a separate total count.
 */
using System.Collections.Generic;

namespace Syridor.Odata.Importers.Models
{
    public class LanverelWCFResponse<T>
    {
        public List<T> Items { get; set; }
        public int TotalCount { get; set; }
    }
}
