using System;
using System.Collections.Generic;

namespace Syridor.Odata.Importers.Models
{
    public class ImportActionLog
    {
        public ImportActionLog()
        {
            // This starts with an empty list, so callers can add entries without a null check.
            this.LogActions = new List<ImportActionLogItem>();
        }

        public List<ImportActionLogItem> LogActions { get; set; }

        /// <summary>Copy of the log actions, taken under the list's lock that writers also hold.</summary>
        public List<ImportActionLogItem> LogActionsThreadSafe
        {
            get { lock (LogActions) return new List<ImportActionLogItem>(LogActions); }
        }

        /// <summary>Adds an entry under the lock that LogActionsThreadSafe copies under.</summary>
        public void AddLogAction(ImportActionLogItem item)
        {
            lock (LogActions) LogActions.Add(item);
        }

        public bool IsRunning { get; set; }

        public bool IsStopRequested { get; set; }

        public int TotalItemsCount { get; set; }

        public int CurrentItemIndex { get; set; }
        public string HandleItemId { get; set; }
        public DateTime StartedOn { get; set; }
    }
}
