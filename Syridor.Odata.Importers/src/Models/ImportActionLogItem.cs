/*
 * Records one logged import action. The parameterless constructor sets a fresh GUID and a local
 * timestamp, and both other constructors chain to it before copying identity fields from either a
 * BaseModel or a JObject. The JObject path reads only the Id, Name and TemplateName tokens and no
 * breadcrumb, so BreadcrumbJSON stays null there. JsonViewString re-serializes JsonView as
 * indented JSON on every read, or returns null when it is unset.
 */
using Syridor.Chameleon.Shared;
using Syridor.Chameleon.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SqlClient;

namespace Syridor.Odata.Importers.Models
{
    public class ImportActionLogItem
    {
        public ImportActionLogItem()
        {
            this.UniqueID = Guid.NewGuid();
            // DateTime.Now is local machine time, not UTC.
            this.OccurredOn = DateTime.Now;
        }

        public ImportActionLogItem(BaseModel model, int originalIndex = -1) : this()
        {
            if (model != null)
            {
                this.SitecoreId = model.Id.ToString();
                this.SitecoreName = model.Name;
                this.SitecoreTemplate = model.TemplateName;
                // The breadcrumb is stored as a JSON string; a null FullBreadCrumb serializes to
                // the text "null".
                this.BreadcrumbJSON = JsonConvert.SerializeObject(model.FullBreadCrumb);
            }
            // The default of -1 means no index was given; it is assigned even when model is null.
            this.IndexInOriginalCollection = originalIndex;
        }

        public ImportActionLogItem(JObject item, int originalIndex = -1) : this()
        {
            if (item != null)
            {
                // SelectToken returns null for a missing property, so this ToString call throws if
                // Id, Name or TemplateName is absent.
                this.SitecoreId = item.SelectToken("Id").ToString();
                this.SitecoreName = item.SelectToken("Name").ToString();
                this.SitecoreTemplate = item.SelectToken("TemplateName").ToString();
            }
            this.IndexInOriginalCollection = originalIndex;
        }

        public Guid UniqueID { get; set; }
        public string ItemId { get; set; }
        public DateTime OccurredOn { get; set; }
        public string Explanation { get; set; }
        public string ResultType { get; set; }

        public JObject JsonView { get; set; }
        public string JsonViewString
        {
            get
            {
                if (null != this.JsonView)
                {
                    return JsonConvert.SerializeObject(this.JsonView, Formatting.Indented);
                }

                return null;
            }
            
        }
        public string DisplayName { get; set; }
        public string RemoteDeepLink { get; set; }
        public bool Saved { get; set; }

        public string SitecoreId { get; set; }
        public string SitecoreName { get; set; }
        public string SitecoreTemplate { get; set; }

        public int IndexInOriginalCollection { get; set; }

        public string BreadcrumbJSON { get; set; }
    }
}
