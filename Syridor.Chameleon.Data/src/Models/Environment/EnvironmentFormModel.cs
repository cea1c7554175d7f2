/*
 * Carries environment form input as plain strings, including Id and SiteId, which the view model
 * holds as Guids.
 */
using System;

namespace Syridor.Chameleon.Data.Models.Environment
{
    public class EnvironmentFormModel
    {
        public string Id { get; set; }
        public string SiteName { get; set; }
        public string LanverelAddress { get; set; }
        public string SiteId { get; set; }
        public string AccessKey { get; set; }
    }
}
